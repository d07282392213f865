/*
 * Immutable records for device commands: a list of pending commands, a report of one command's
 * outcome, an update outcome, and a LAN adapter snapshot that tells whether changing the adapter
 * could affect internet access.
 */
using PelroTro.Core.Models;

namespace PelroTro.Protocol.Commands;

/// <summary>
/// Arguments defaults to null, so readers must handle a missing dictionary as well as an empty one.
/// </summary>
public sealed record DeviceCommandDto(
    string CommandId,
    string TargetDeviceId,
    DeviceCommandType Type,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyDictionary<string, string>? Arguments = null);

public sealed record CommandPollResponse(
    IReadOnlyList<DeviceCommandDto> Commands);

public sealed record CommandResultRequest(
    string CommandId,
    string DeviceId,
    DeviceCommandResult Result,
    DateTimeOffset CompletedAtUtc,
    string? Message);

public sealed record ClientUpdateCommandResultDto(
    string Status,
    string? CurrentVersion,
    string? AvailableVersion,
    string? Message,
    bool RestartScheduled);

public sealed record ClientLanAdapterDto(
    string Id,
    int InterfaceIndex,
    string Name,
    string Description,
    string Status,
    string Type,
    bool IsLikelyVirtual,
    IReadOnlyList<string> Ipv4Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    bool DhcpEnabled = false,
    bool HasDefaultRoute = false)
{
    public string DisplayName => $"{Name} — {Description} (ifIndex {InterfaceIndex})";

    /// <summary>
    /// True if either signal is present; an adapter without a default route but with one gateway
    /// still returns true.
    /// </summary>
    public bool RequiresInternetDisruptionConfirmation =>
        HasDefaultRoute || Gateways.Count > 0;

    public override string ToString() => DisplayName;
}
