/*
 * Carries one gateway session as an immutable record: identifiers, state, chosen transport and
 * creation time are required, while master details, UDP credentials, permit and engineer signal
 * age default to null.
 */
using PelroTro.Core.Models;
using PelroTro.Core.Sessions;

namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Record equality compares all fourteen positional values, so two sessions differing only in
/// optional details are unequal.
/// </summary>
public sealed record GatewaySessionDto(
    Guid SessionId,
    string SiteId,
    SessionState State,
    TransportMode SelectedTransport,
    DateTimeOffset CreatedAt,
    string GatewayId,
    string? MasterDeviceId = null,
    string? MasterDisplayId = null,
    string? MasterName = null,
    UdpDataPlaneCredentialsDto? UdpDataPlane = null,
    string? MasterVersion = null,
    AccessPermitDto? AccessPermit = null,
    string? MasterAccessLevel = null,
    int? EngineerSignalAgeSeconds = null);
