/*
 * Holds one gateway site's reported status: online state, routes, services, LAN probe results,
 * network errors, adapter selection and access-password settings, for JSON serialization. Build
 * and run identifiers have no fields of their own and are read from prefixed capability entries.
 */
using System.Text.Json.Serialization;

namespace PelroTro.Protocol.Control;

public sealed record SiteStatusDto(
    Guid SiteId,
    string GatewayId,
    string DisplayId,
    string ObjectName,
    bool IsOnline,
    IReadOnlyList<PublishedRouteDto> PublishedRoutes,
    DateTimeOffset LastSeenUtc,
    LanProbeStatus LanStatus,
    TransportMode TransportStatus,
    string? LanProbeTarget = null,
    DateTimeOffset? LanProbeCheckedAtUtc = null,
    long? LanProbeLatencyMs = null,
    string? LanProbeError = null,
    IReadOnlyList<PublishedServiceDto>? PublishedServices = null,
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
    string? AgentVersion = "",
    IReadOnlyList<string>? Capabilities = null,
    Guid? CurrentSessionId = null,
    bool RequiresAccessPassword = false,
    string? AccessPasswordSalt = null,
    int AccessPasswordIterations = 0)
{
    /// <summary>
    /// Turns a null routes argument into an empty array, so readers can enumerate without checking
    /// for null.
    /// </summary>
    public IReadOnlyList<PublishedRouteDto> PublishedRoutes { get; init; } = PublishedRoutes ?? Array.Empty<PublishedRouteDto>();

    /// <summary>
    /// Excluded from JSON because it is rebuilt from Capabilities when read.
    /// </summary>
    [JsonIgnore]
    public string? AgentBuild =>
        ReadCapabilityValue("build:");

    [JsonIgnore]
    public string? AgentRunId =>
        ReadCapabilityValue("run:");

    /// <summary>
    /// Takes the first entry starting with the prefix, compared ordinally, and returns the text
    /// after it: "build:42" gives "42". Returns null when Capabilities is null, nothing matches, or
    /// that first match is only the prefix.
    /// </summary>
    private string? ReadCapabilityValue(string prefix)
    {
        var capability = Capabilities?.FirstOrDefault(value =>
            value?.StartsWith(prefix, StringComparison.Ordinal) == true);
        return capability is not null && capability.Length > prefix.Length
            ? capability[prefix.Length..]
            : null;
    }
}
