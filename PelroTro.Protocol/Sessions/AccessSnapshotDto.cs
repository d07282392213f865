using System.Text.Json.Serialization;

namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Timer snapshot for access lifecycle.
/// </summary>
public sealed record AccessSnapshotDto(
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("remainingSeconds")] long RemainingSeconds,
    [property: JsonPropertyName("serverNow")] DateTimeOffset ServerNow,
    [property: JsonPropertyName("graceDeadline")] DateTimeOffset? GraceDeadline = null,
    [property: JsonPropertyName("cooldownUntil")] DateTimeOffset? CooldownUntil = null,
    [property: JsonPropertyName("sessionId")] string? SessionId = null,
    [property: JsonPropertyName("sessionState")] string? SessionState = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("leaseUntil")] DateTimeOffset? LeaseUntil = null,
    [property: JsonPropertyName("cycle")] long Cycle = 1,
    [property: JsonPropertyName("eventNotifications")] bool EventNotifications = true,
    [property: JsonPropertyName("testUpdates")] bool TestUpdates = false,
    [property: JsonPropertyName("maxEquipmentIps")] int MaxEquipmentIps = 0);
