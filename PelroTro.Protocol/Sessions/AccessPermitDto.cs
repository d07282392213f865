using System.Text.Json.Serialization;

namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Access permit payload.
/// </summary>
public sealed record AccessPermitDto(
    [property: JsonPropertyName("contractVersion")] int ContractVersion,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("engineerDeviceId")] string EngineerDeviceId,
    [property: JsonPropertyName("gatewayId")] string GatewayId,
    [property: JsonPropertyName("serverNow")] DateTimeOffset ServerNow,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("graceDeadline")] DateTimeOffset? GraceDeadline,
    [property: JsonPropertyName("maxEquipmentIps")] int MaxEquipmentIps,
    [property: JsonPropertyName("equipmentIps")] string[] EquipmentIps,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("revision")] long Revision = 0,
    [property: JsonPropertyName("working")] bool Working = false);
