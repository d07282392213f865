/*
 * Immutable request record for creating a session: a site Guid and a preferred transport mode are
 * required, and every other member is optional, defaulting to null.
 */
using System;
using System.Text.Json.Serialization;
using PelroTro.Core.Models;

namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Only the last three members carry JsonIgnore WhenWritingNull, so they disappear from written
/// JSON when null, while other null members follow the serializer's own options.
/// </summary>
public sealed record CreateSessionRequest
(
    Guid SiteId,
    TransportMode PreferredTransport,
    string? GatewayId = null,
    string? MasterDeviceId = null,
    string? MasterDisplayId = null,
    string? MasterName = null,
    string? MasterLogin = null,
    string? MasterVersion = null,
    string? AccessPasswordProof = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? AccessProtocol = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AccessAttemptId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ResumeSessionId = null
);
