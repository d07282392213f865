namespace PelroTro.Protocol.Control;

using System.Text.Json.Serialization;

/// <param name="NodeId">Идентификатор отправителя.</param>
/// <param name="Role">Роль отправителя.</param>
/// <param name="TimestampUtc">Текущее время в UTC.</param>
/// <param name="CurrentSessionId">Текущая сессия, если есть.</param>
/// <param name="Status">Статус узла.</param>
public sealed record HeartbeatRequest(
    string NodeId,
    NodeRole Role,
    DateTimeOffset TimestampUtc,
    Guid? CurrentSessionId,
    NodeConnectionStatus Status,
    LanProbeStatus LanStatus = LanProbeStatus.Unknown,
    string? LanProbeTarget = null,
    DateTimeOffset? LanProbeCheckedAtUtc = null,
    long? LanProbeLatencyMs = null,
    string? LanProbeError = null,
    string NetworkStatus = "Idle",
    string? NetworkErrorCode = null,
    string? NetworkErrorStage = null,
    string? NetworkErrorMessage = null,
    string? NetworkErrorDetails = null,
    DateTimeOffset? NetworkErrorAtUtc = null,
    bool NetworkFallbackActive = false,
    bool NetworkRequiresRestart = false,
    bool NetworkRequiresReboot = false,
    int LanAdapterCount = 0,
    int LanMatchingAdapterCount = 0,
    bool LanAdapterSelectionRequired = false,
    string? LanAdapterWarning = null,
    string? SelectedLanInterfaceId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? AccessProtocol = null);
