/*
 * Declares immutable records for a network-tools request and its results, nesting per-probe
 * outcomes inside per-host results inside a numbered, timestamped sample.
 */
namespace PelroTro.Protocol.Commands;

public sealed record NetworkToolsRequest
{
    /// <summary>
    /// Any property an initializer leaves out keeps its default here, such as the "tcp" operation,
    /// a 1000 ms timeout and an empty port list.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string InterfaceId { get; init; } = "";
    public string Operation { get; init; } = "tcp";
    public string Target { get; init; } = "";
    public IReadOnlyList<int> Ports { get; init; } = Array.Empty<int>();
    public int TimeoutMilliseconds { get; init; } = 1000;
    public bool ResolveNames { get; init; }
    public string MonitorId { get; init; } = "";
    public string MonitorProtocol { get; init; } = "icmp";
    /// <summary>
    /// The interval is in milliseconds but the duration is in seconds, so the defaults mean a
    /// five-second interval over ten minutes.
    /// </summary>
    public int IntervalMilliseconds { get; init; } = 5000;
    public int DurationSeconds { get; init; } = 600;
    public NetworkToolType Tool { get; init; }
    public NetworkToolsExecutionMode Mode { get; init; }
    public DateTimeOffset TimeoutAt { get; init; }
}

public sealed record NetworkToolsProbeResult(
    string Protocol,
    int? Port,
    string Status,
    long ElapsedMilliseconds);

public sealed record NetworkToolsHostResult(
    string Address,
    bool Responded,
    string HostName,
    IReadOnlyList<NetworkToolsProbeResult> Probes);

public sealed record NetworkToolsSample(
    long Sequence,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<NetworkToolsHostResult> Hosts);
