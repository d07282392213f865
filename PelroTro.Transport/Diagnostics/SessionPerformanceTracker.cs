/*
 * Measures transport activity for one session as the difference between the live overlay
 * diagnostics snapshot and a snapshot taken when the session started. Start records that baseline.
 * CurrentReport and CaptureAsync build live "active" reports from it. Complete builds a final
 * report, keeps it and clears the baseline. While no baseline exists, every read returns the last
 * completed report, or null if none exists. All access to the baseline and the last report goes
 * through one lock, so a report never mixes two sessions.
 */
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Overlay;
using System.Text.Json;

namespace PelroTro.Transport.Diagnostics;

public sealed class SessionPerformanceTracker : ISessionPerformanceTracker, IDiagnosticsSnapshotProvider
{
    private readonly IOverlayDiagnostics _diagnostics;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Non-null only between Start and Complete, and its presence is what makes reports live rather
    /// than stored.
    /// </summary>
    private Baseline? _baseline;
    /// <summary>
    /// The last report produced by Complete, served as the fallback once the session has ended.
    /// </summary>
    private SessionPerformanceReport? _lastReport;

    public SessionPerformanceTracker(IOverlayDiagnostics diagnostics)
    {
        _diagnostics = diagnostics;
    }

    public string Name => "session-performance";

    public SessionPerformanceReport? CurrentReport
    {
        get
        {
            lock (_syncRoot)
            {
                // When a session is running, the fallback is ignored and a fresh report is built.
                // Otherwise the stored completed report comes back unchanged, with its own state
                // and reason.
                return BuildReport(_baseline is null ? _lastReport : null, "active", null);
            }
        }
    }

    public void Start(string sessionId, string gatewayId)
    {
        lock (_syncRoot)
        {
            // Replaces any running baseline outright, so counts from an earlier uncompleted
            // session are discarded without a report.
            _baseline = new Baseline(
                sessionId,
                gatewayId,
                DateTimeOffset.UtcNow,
                _diagnostics.Snapshot);
        }
    }

    public SessionPerformanceReport? Complete(string reason)
    {
        lock (_syncRoot)
        {
            // Completing twice returns the same stored report rather than building a new one.
            if (_baseline is null)
            {
                return _lastReport;
            }

            _lastReport = BuildReport(null, reason, DateTimeOffset.UtcNow);
            _baseline = null;
            return _lastReport;
        }
    }

    public Task<string> CaptureAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked up front, and nothing after this point observes the token.
        cancellationToken.ThrowIfCancellationRequested();

        SessionPerformanceReport? report;
        lock (_syncRoot)
        {
            report = BuildReport(_baseline is null ? _lastReport : null, "active", null);
        }

        // Both anonymous shapes have the same member names and types, which lets the conditional
        // compile. State is "no-session" without any report, otherwise the report's own "active"
        // or "completed".
        var payload = report is null
            ? new { Timestamp = DateTimeOffset.UtcNow, State = "no-session", Report = (SessionPerformanceReport?)null }
            : new { Timestamp = DateTimeOffset.UtcNow, report.State, Report = (SessionPerformanceReport?)report };
        return Task.FromResult(JsonSerializer.Serialize(payload, JsonOptions));
    }

    private SessionPerformanceReport? BuildReport(
        SessionPerformanceReport? fallback,
        string reason,
        DateTimeOffset? endedAtUtc)
    {
        if (_baseline is null)
        {
            return fallback;
        }

        // Counters become deltas against the baseline, while the latency averages and last warning
        // or drop reason are current values taken as they stand.
        var stats = _diagnostics.Snapshot;
        var baseline = _baseline.Snapshot;
        return new SessionPerformanceReport(
            _baseline.SessionId,
            _baseline.GatewayId,
            _baseline.StartedAtUtc,
            DateTimeOffset.UtcNow,
            endedAtUtc,
            endedAtUtc is null ? "active" : "completed",
            reason,
            Delta(stats.MasterSentPackets, baseline.MasterSentPackets),
            Delta(stats.MasterReceivedPackets, baseline.MasterReceivedPackets),
            Delta(stats.MasterDroppedPackets, baseline.MasterDroppedPackets),
            Delta(stats.MasterSentBytes, baseline.MasterSentBytes),
            Delta(stats.MasterReceivedBytes, baseline.MasterReceivedBytes),
            Delta(stats.TcpClientBytes, baseline.TcpClientBytes),
            Delta(stats.TcpLanBytes, baseline.TcpLanBytes),
            Delta(stats.TcpRetransmits, baseline.TcpRetransmits),
            Delta(stats.TcpDroppedResponses, baseline.TcpDroppedResponses),
            Delta(stats.TcpUnknownFlows, baseline.TcpUnknownFlows),
            Delta(stats.TransportReconnects, baseline.TransportReconnects),
            stats.AverageMasterToGatewayLatencyMs,
            stats.AverageGatewayToMasterLatencyMs,
            stats.LastWarning,
            stats.LastDropReason,
            Delta(stats.MasterFilteredPackets, baseline.MasterFilteredPackets));
    }

    /// <summary>
    /// Clamps at zero, so if a counter restarts (current 40, baseline 100), the report shows 0
    /// instead of -60.
    /// </summary>
    private static long Delta(long current, long baseline) => Math.Max(0, current - baseline);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed record Baseline(
        string SessionId,
        string GatewayId,
        DateTimeOffset StartedAtUtc,
        OverlayDiagnosticsSnapshot Snapshot);
}
