/*
 * Runs a background loop that delivers queued diagnostics bundles one per pass. Each pass waits on
 * a single-slot semaphore until the clamped poll interval elapses or the queue raises
 * ImmediateUploadQueued. In the gateway role, with a bundle service present, it first collects the
 * next pending session and then attempts one delivery. When either step did work, the slot is
 * released so the next pass starts at once and the queue drains without waiting. Failures set the
 * status store to Blocked and are logged by error type and HResult only.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Transport.Diagnostics;

public sealed partial class DiagnosticBundleUploadWorker(
    IDiagnosticBundleUploadQueue queue,
    IDiagnosticBundleClient client,
    Runtime.ISystemIdleMonitor idleMonitor,
    IDiagnosticTransferStatusStore statusStore,
    IOptions<DiagnosticsOptions> options,
    ILogger<DiagnosticBundleUploadWorker> logger,
    TimeProvider? clock = null,
    IOptions<RuntimePathsOptions>? runtime = null,
    IDiagnosticsBundleService? bundles = null) : BackgroundService
{
    /// <summary>
    /// Falls back to the system clock when none is injected.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Starts with the slot free, so the first pass runs immediately; a maximum of 1 merges
        // repeated signals into one pending wake-up.
        using var ready = new SemaphoreSlim(1, 1);
        // SemaphoreFullException means a wake-up is already pending; ObjectDisposedException
        // covers a signal arriving after the loop has ended. Both are ignored.
        void Release() { try { ready.Release(); } catch (SemaphoreFullException) { } catch (ObjectDisposedException) { } }
        queue.ImmediateUploadQueued += Release;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The poll interval is clamped to 10–300 seconds, e.g. 5 becomes 10. Cancellation
                // here throws outside the inner try, which ends the loop through the finally.
                await ready.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(options.Value.BundleUploadPollSeconds, 10, 300)), stoppingToken);
                try
                {
                    var collected = false;
                    if (runtime?.Value.DiagnosticRole == "gateway" && bundles is not null)
                    {
                        // A collection failure is only logged, and the delivery attempt below
                        // still runs.
                        try { collected = await queue.CollectNextGatewaySessionAsync(bundles, stoppingToken); }
                        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                        { logger.LogWarning(ex, "Pending session diagnostics could not be collected."); }
                    }
                    if (await DeliverNextAsync(stoppingToken) || collected) Release();
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // The pending count is reported as 0 because the queue could not be read.
                    statusStore.Set(DiagnosticTransferStage.Blocked,
                        "Очередь диагностики недоступна; сохраните пакет поддержки локально", 0);
                    logger.LogWarning("Diagnostics outbox unavailable. ErrorType={ErrorType}; HResult={HResult}", ex.GetType().FullName, ex.HResult);
                }
            }
        }
        finally { queue.ImmediateUploadQueued -= Release; }
    }

    /// <summary>
    /// Runs one queue delivery cycle.
    /// </summary>
    public Task RunOnceAsync(CancellationToken stoppingToken = default) => DeliverNextAsync(stoppingToken);

    /// <summary>
    /// For None it returns false and changes nothing. Otherwise it records a trace event and
    /// status, reporting the pending count minus this bundle floored at 0, e.g. 1 pending gives 0.
    /// </summary>
    private bool ReportTerminalOutcome(DiagnosticBundleQueueOutcome outcome, OperationTrace trace, int pendingCount)
    {
        if (outcome == DiagnosticBundleQueueOutcome.None) return false;

        // Every outcome other than None and AlreadyStored is treated as unknown and shown as
        // SavedLocally rather than SavedOnServer.
        var alreadyStored = outcome == DiagnosticBundleQueueOutcome.AlreadyStored;
        trace.Event(
            alreadyStored ? "delivery.already-stored" : "delivery.terminal-unknown",
            extra: new { delivery = alreadyStored ? "verified_saved_receipt" : "unknown", result = "unknown" });
        statusStore.Set(
            alreadyStored ? DiagnosticTransferStage.SavedOnServer : DiagnosticTransferStage.SavedLocally,
            alreadyStored
                ? "Пакет уже сохранён; проверена ранее записанная квитанция"
                : "Пакет больше не ожидает отправки; подтверждение сохранения недоступно, результат неизвестен",
            Math.Max(0, pendingCount - 1));
        return true;
    }
}
