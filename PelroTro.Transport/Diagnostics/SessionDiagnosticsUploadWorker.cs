using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroTro.Core.Sessions;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Sessions;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Moves the recorder's pending observations to the disk store, then delivers stored batches
/// oldest first. A batch leaves the store only when the server accepted or refused it for good.
/// Beside that it samples the current session about once a second.
/// </summary>
public sealed class SessionDiagnosticsUploadWorker(
    SessionDiagnosticsRecorder recorder,
    SessionDiagnosticsStore store,
    SessionDiagnosticsHttpClient client,
    ISessionManager sessions,
    UdpPacketTunnelTransport transport,
    ILogger<SessionDiagnosticsUploadWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With the recorder disabled nothing is sampled or uploaded, and the service ends at once.
        if (!recorder.Enabled) return;
        // Sampling runs beside the delivery loop and stops with the same token.
        _ = ObserveAsync(stoppingToken);
        var delay = Interval;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation during the wait throws out of ExecuteAsync and ends the service.
            await Task.Delay(delay, stoppingToken);
            // Resetting the delay makes a backoff returned by a pass apply to one wait only.
            delay = Interval;
            try
            {
                Persist();
                delay = await UploadAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                recorder.SetDeliveryStatus("retry");
                logger.LogWarning("Session diagnostics delivery failed. ErrorType={ErrorType}", ex.GetType().FullName);
                delay = TimeSpan.FromSeconds(30);
            }
        }
    }

    /// <summary>An active session is sampled with its transport counters; none writes the recorder's "disconnected" sample.</summary>
    private async Task ObserveAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The do/while takes the first sample immediately rather than after one tick.
        do
        {
            // Only an Active session is reported; any other state counts as no session.
            var id = sessions.CurrentSession is { State: SessionState.Active } session ? session.Id : (Guid?)null;
            recorder.Observe(id, id is { } active ? transport.GetDiagnosticSnapshot(active) : null);
        }
        while (await timer.WaitForNextTickAsync(token));
    }

    private void Persist()
    {
        // The recorder keeps at most a few hundred items; bound the loop in case a batch is not removed.
        for (var i = 0; i < 64 && recorder.PeekPending() is { } pending; i++)
        {
            // The batch is saved before the recorder releases it, so a crash between the two steps
            // duplicates it rather than losing it.
            store.Save(pending);
            recorder.Persisted(pending);
        }
    }

    private async Task<TimeSpan> UploadAsync(CancellationToken token)
    {
        // The first batch that is not taken ends the pass, so later batches never overtake it.
        while (store.PeekOldest() is { } stored)
        {
            var result = await client.UploadAsync(stored.Batch, token);
            switch (result)
            {
                case SessionDiagnosticsUploadResult.Accepted:
                    store.Remove(stored.Id);
                    recorder.SetDeliveryStatus("delivered");
                    continue;
                case SessionDiagnosticsUploadResult.Rejected:
                    // Rejection is final, so the batch is dropped like an accepted one.
                    store.Remove(stored.Id);
                    recorder.SetDeliveryStatus("rejected");
                    logger.LogWarning("Session diagnostics batch rejected by the server. SessionId={SessionId}", stored.Batch.SessionId);
                    continue;
                case SessionDiagnosticsUploadResult.Unsupported:
                    recorder.SetDeliveryStatus("unsupported");
                    // Unsupported and unauthorized batches stay stored and are retried after a
                    // longer wait.
                    return TimeSpan.FromMinutes(10);
                case SessionDiagnosticsUploadResult.Unauthorized:
                    recorder.SetDeliveryStatus("unauthorized");
                    return TimeSpan.FromMinutes(1);
                default:
                    recorder.SetDeliveryStatus("retry");
                    return TimeSpan.FromSeconds(30);
            }
        }
        // An empty store means the normal interval.
        return Interval;
    }
}
