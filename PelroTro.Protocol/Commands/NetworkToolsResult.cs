namespace PelroTro.Protocol.Commands;

public sealed record NetworkToolsResult
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Defaults to the shared result kind, so senders need not set it.
    /// </summary>
    public string Kind { get; init; } = NetworkToolsWire.ResultKind;
    public string Operation { get; init; } = "";
    public DateTimeOffset CapturedAtUtc { get; init; }
    /// <summary>
    /// Defaults to true, so a result that never sets this reports the run as finished.
    /// </summary>
    public bool Completed { get; init; } = true;
    public string? Error { get; init; }
    public int TotalHostCount { get; init; }
    public int CheckedHostCount { get; init; }
    /// <summary>
    /// Starts empty rather than null when unset.
    /// </summary>
    public IReadOnlyList<NetworkToolsHostResult> Hosts { get; init; } = [];
    /// <summary>Identifies the monitor session; empty for one-off diagnostics.</summary>
    public string? MonitorId { get; init; }
    /// <summary>One-based sample counter, or zero for cancellation acknowledgements.</summary>
    public long Sequence { get; init; }
    /// <summary>Gap-free samples, numbered from one.</summary>
    public IReadOnlyList<NetworkToolsSample> Samples { get; init; } = [];
}
