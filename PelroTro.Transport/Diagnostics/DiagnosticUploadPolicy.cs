/*
 * Decides how often, and how much, diagnostic data may be uploaded. It bases this on overlay
 * transport counters, whether a work session is active, and how earlier uploads went. Evaluate
 * reads a snapshot and updates an adaptive latency baseline. It then compares cumulative failure
 * counters with the values seen on its previous call and picks, in this order: recent upload
 * failure, a penalty window while a session is active, a busy channel, or healthy. ReportUpload
 * feeds upload results back by moving the failure and penalty deadlines that Evaluate checks. All
 * state changes happen under one lock, so both methods can be called from different threads.
 */
using PelroTro.Core.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Runtime;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Result of one evaluation: the mode, the wait before the next upload, the largest batch allowed,
/// whether normal-priority items may be sent, and a reason text.
/// </summary>
public sealed record DiagnosticUploadDecision(
    DiagnosticUploadMode Mode,
    TimeSpan Interval,
    int MaxBatchSize,
    bool IncludeNormalPriority,
    string Reason);

public sealed class DiagnosticUploadPolicy : IDiagnosticUploadPolicy
{
    private readonly IOverlayDiagnostics diagnostics;
    private readonly IApplicationActivityState activityState;
    private readonly IOptions<DiagnosticsOptions> options;
    /// <summary>
    /// Guards every mutable field below; both public methods lock it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Smoothed latency; 0 means no positive sample has arrived yet, which disables the latency
    /// check.
    /// </summary>
    private double _baselineLatencyMs;
    /// <summary>
    /// Counter values seen on the previous Evaluate. A rise in any of them counts as a new failure.
    /// Since they start at 0, any non-zero counter on the first call also counts.
    /// </summary>
    private long _lastDrops;
    private long _lastRetransmits;
    private long _lastReconnects;
    /// <summary>
    /// Deadlines start at their default minimum value, so neither window is in effect until one is
    /// set.
    /// </summary>
    private DateTimeOffset _penaltyUntilUtc;
    private DateTimeOffset _uploadFailureUntilUtc;

    public DiagnosticUploadPolicy(
        IOverlayDiagnostics diagnostics,
        IApplicationActivityState activityState,
        IOptions<DiagnosticsOptions> options)
    {
        this.diagnostics = diagnostics;
        this.activityState = activityState;
        this.options = options;
    }

    public DiagnosticUploadDecision Evaluate()
    {
        lock (_gate)
        {
            var value = options.Value;
            var snapshot = diagnostics.Snapshot;
            var active = activityState.HasActiveSession;
            var latency = CurrentLatency(snapshot);
            UpdateBaseline(latency);
            // Filtered packets are taken out of master drops, floored at zero, and TCP drops are
            // added; e.g. 10 dropped, 4 filtered, 2 TCP gives 8.
            var drops = Math.Max(0, snapshot.MasterDroppedPackets - snapshot.MasterFilteredPackets)
                        + snapshot.TcpDroppedResponses;
            var newFailure = drops > _lastDrops
                             || snapshot.TcpRetransmits > _lastRetransmits
                             || snapshot.TransportReconnects > _lastReconnects;
            _lastDrops = drops;
            _lastRetransmits = snapshot.TcpRetransmits;
            _lastReconnects = snapshot.TransportReconnects;
            // Allowed latency is baseline plus the larger of a fixed and a percentage margin; e.g.
            // baseline 100, 20 ms, 30% gives max(20, 30) = 130, while baseline 40 gives max(20,
            // 12) = 60.
            var dynamicLimit = _baselineLatencyMs <= 0
                ? double.MaxValue
                : _baselineLatencyMs + Math.Max(
                    Math.Clamp(value.StreamingMaxLatencyIncreaseMs, 5, 1000),
                    _baselineLatencyMs * Math.Clamp(value.StreamingMaxLatencyIncreasePercent, 5, 500) / 100);
            var highLatency = active && latency > 0 && latency > dynamicLimit;
            var transportWarning = active
                && !string.IsNullOrWhiteSpace(snapshot.LastWarning)
                && !snapshot.LastWarning.Equals("нет", StringComparison.OrdinalIgnoreCase);
            // Every bad reading pushes the penalty deadline forward, so the window counts from the
            // latest one.
            if (newFailure || highLatency || transportWarning)
            {
                _penaltyUntilUtc = DateTimeOffset.UtcNow.AddSeconds(
                    Math.Clamp(value.StreamingPoorFlushSeconds, 10, 300));
            }

            // Checked before the session test, so a failed upload slows uploads even with no
            // active session, though normal-priority items still go.
            if (DateTimeOffset.UtcNow < _uploadFailureUntilUtc)
            {
                return new DiagnosticUploadDecision(
                    DiagnosticUploadMode.Poor,
                    TimeSpan.FromSeconds(Math.Clamp(value.StreamingPoorFlushSeconds, 10, 300)),
                    Math.Clamp(value.StreamingCriticalBatchSize, 1, 100),
                    true,
                    "Сервер телеметрии временно не подтвердил предыдущую отправку");
            }

            // The penalty window only matters while a session is active; the reason names the
            // first signal seen on this call, or recovery if none fired now.
            if (active && DateTimeOffset.UtcNow < _penaltyUntilUtc)
            {
                return new DiagnosticUploadDecision(
                    DiagnosticUploadMode.Poor,
                    TimeSpan.FromSeconds(Math.Clamp(value.StreamingPoorFlushSeconds, 10, 300)),
                    Math.Clamp(value.StreamingCriticalBatchSize, 1, 100),
                    false,
                    newFailure
                        ? "Обнаружены потери или повторные передачи"
                        : highLatency
                            ? "Задержка рабочего канала выросла"
                            : transportWarning
                                ? "Рабочий транспорт сообщает предупреждение"
                                : "Канал восстанавливается после ухудшения");
            }

            var bytesPerSecond = snapshot.MasterSendBytesPerSecond
                                 + snapshot.MasterReceiveBytesPerSecond
                                 + snapshot.TcpClientBytesPerSecond
                                 + snapshot.TcpLanBytesPerSecond;
            // The busy threshold never drops below 65,536 bytes per second, whatever is
            // configured.
            if (active && bytesPerSecond >= Math.Max(65_536, value.StreamingBusyBytesPerSecond))
            {
                return new DiagnosticUploadDecision(
                    DiagnosticUploadMode.Constrained,
                    TimeSpan.FromSeconds(Math.Clamp(value.StreamingConstrainedFlushSeconds, 5, 120)),
                    Math.Clamp(value.MaxBatchSize / 4, 10, 100),
                    false,
                    "Рабочая сессия активно использует канал");
            }

            return new DiagnosticUploadDecision(
                DiagnosticUploadMode.Healthy,
                TimeSpan.FromSeconds(Math.Clamp(value.StreamingHealthyFlushSeconds, 2, 30)),
                Math.Clamp(value.MaxBatchSize, 1, 1000),
                true,
                active ? "Рабочий канал стабилен" : "Активной сессии нет");
        }
    }

    /// <summary>
    /// Called after each upload attempt; the worker passes TimeSpan.Zero with failures.
    /// </summary>
    public void ReportUpload(TimeSpan duration, bool succeeded)
    {
        lock (_gate)
        {
            if (!succeeded)
            {
                _uploadFailureUntilUtc = DateTimeOffset.UtcNow.AddSeconds(
                    Math.Clamp(options.Value.StreamingPoorFlushSeconds, 10, 300));
                return;
            }

            // A success ends the failure window at once.
            _uploadFailureUntilUtc = DateTimeOffset.MinValue;
            // A success slower than three seconds during a session is treated like a degradation
            // and opens the penalty window.
            if (activityState.HasActiveSession && duration > TimeSpan.FromSeconds(3))
            {
                _penaltyUntilUtc = DateTimeOffset.UtcNow.AddSeconds(
                    Math.Clamp(options.Value.StreamingPoorFlushSeconds, 10, 300));
            }
        }
    }

    /// <summary>
    /// The baseline falls quickly and rises slowly: baseline 100 with a 50 ms sample becomes 90,
    /// with a 200 ms sample only 100.5. Non-positive samples are ignored.
    /// </summary>
    private void UpdateBaseline(double latencyMs)
    {
        if (latencyMs <= 0)
        {
            return;
        }

        if (_baselineLatencyMs <= 0)
        {
            _baselineLatencyMs = latencyMs;
            return;
        }

        _baselineLatencyMs = latencyMs < _baselineLatencyMs
            ? _baselineLatencyMs * 0.8 + latencyMs * 0.2
            : _baselineLatencyMs * 0.995 + latencyMs * 0.005;
    }

    /// <summary>
    /// Takes the worse of the two directions.
    /// </summary>
    private static double CurrentLatency(OverlayDiagnosticsSnapshot snapshot)
        => Math.Max(snapshot.LastMasterToGatewayLatencyMs, snapshot.LastGatewayToMasterLatencyMs);
}
