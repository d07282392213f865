/*
 * Background loop that moves diagnostic events from the local queue to the server. Each round asks
 * the policy for a decision, waits its interval, then uploads one batch chosen by priority and
 * age, and reports the outcome back to the policy. Confirmed events are removed and rejected ones
 * quarantined. A batch-level rejection halves a private batch limit until the failing event is
 * sent alone and quarantined; later successful rounds double the limit again. Other failures leave
 * events queued and are logged through a throttle.
 */
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Protocol.Diagnostics;
using PelroTro.Transport.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Diagnostics;

public sealed class DiagnosticUploadWorker : BackgroundService
{
    private readonly ILocalDiagnosticQueue queue;
    private readonly IDiagnosticEventClient client;
    private readonly IDiagnosticUploadPolicy uploadPolicy;
    private readonly IOptions<DiagnosticsOptions> options;
    private readonly ILogger<DiagnosticUploadWorker> logger;
    /// <summary>
    /// Here it only decides when a failure warning is logged and reports recovery; its delays are
    /// not used by this class.
    /// </summary>
    private readonly FailureBackoffState _failureLogging = new(
        minimumDelay: TimeSpan.FromSeconds(1),
        maximumDelay: TimeSpan.FromSeconds(1),
        logInterval: TimeSpan.FromMinutes(5));
    /// <summary>
    /// Starts unlimited so the policy's MaxBatchSize governs; shrinks after batch rejections and
    /// grows back on success.
    /// </summary>
    private int _batchLimit = int.MaxValue;

    public DiagnosticUploadWorker(ILocalDiagnosticQueue queue,
        IDiagnosticEventClient client,
        IDiagnosticUploadPolicy uploadPolicy,
        IOptions<DiagnosticsOptions> options,
        ILogger<DiagnosticUploadWorker> logger)
    {
        this.queue = queue;
        this.client = client;
        this.uploadPolicy = uploadPolicy;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The decision taken before the wait also shapes the upload after it.
            var decision = uploadPolicy.Evaluate();
            // Cancellation during the wait throws and ends the loop.
            await Task.Delay(decision.Interval, stoppingToken);
            try
            {
                await UploadNextAsync(decision, stoppingToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only local queue read or access errors reach here; the loop then continues with
                // the next round.
                logger.LogWarning(ex, "Could not read pending diagnostic events from local queue.");
            }
        }
    }

    internal async Task UploadNextAsync(DiagnosticUploadDecision decision,
        CancellationToken stoppingToken = default)
    {
        // When diagnostics or uploads are switched off, the queue is not even read.
        if (!options.Value.Enabled || !options.Value.UploadEnabled)
        {
            return;
        }

        // Peeks four times the batch size, capped at 1..4,000, so enough candidates remain after
        // filtering; e.g. 250 gives 1000.
        var pending = queue.PeekForUpload(Math.Clamp(options.Value.MaxBatchSize * 4, 1, 4_000));
        // Without normal priority only high and critical pass; critical comes first, then oldest,
        // and at most the smaller of the decision's size and _batchLimit is taken.
        var batch = pending
            .Where(item => decision.IncludeNormalPriority
                           || PriorityRank(item.Priority) >= PriorityRank("high"))
            .OrderByDescending(item => PriorityRank(item.Priority))
            .ThenBy(item => item.TimestampUtc)
            .Take(Math.Min(decision.MaxBatchSize, _batchLimit))
            .ToArray();
        if (batch.Length == 0)
        {
            return;
        }

        try
        {
            // Only the server call is timed; a slow success opens the policy's penalty window.
            var started = DateTimeOffset.UtcNow;
            var response = await client.UploadAsync(batch, stoppingToken);
            uploadPolicy.ReportUpload(DateTimeOffset.UtcNow - started, true);
            // Both lists keep only IDs that were actually in this batch.
            var confirmedIds = ConfirmedEventIds(response, batch);
            var rejectedIds = BatchEventIds(response.RejectedEventIds ?? [], batch);
            if (rejectedIds.Count > 0)
            {
                queue.QuarantineRejected(rejectedIds, "server-rejected-event");
            }

            // Events neither confirmed nor rejected stay queued for a later round.
            queue.RemoveUploaded(confirmedIds);
            // Grows only when the server settled at least one event; e.g. a limit of 3 with
            // decision 50 goes 6, 12, 24, 48, then 50.
            if (_batchLimit < decision.MaxBatchSize && confirmedIds.Count + rejectedIds.Count > 0)
            {
                _batchLimit = Math.Min(decision.MaxBatchSize, _batchLimit * 2);
            }

            // Recovery is logged once, on the first success after failures.
            if (_failureLogging.RecordSuccess() is { } recovery)
            {
                logger.LogInformation(
                    "Diagnostic event delivery recovered. Failures={Failures}; Suppressed={Suppressed}",
                    recovery.ConsecutiveFailures,
                    recovery.SuppressedFailures);
            }

            logger.LogDebug(
                "Diagnostic events uploaded. Accepted={Accepted}; Duplicate={Duplicate}; Rejected={Rejected}; Confirmed={Confirmed}",
                response.Accepted,
                response.DuplicateEventIds?.Count ?? 0,
                response.Rejected,
                confirmedIds.Count);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // With several items the culprit is unknown, so the next round sends half this batch
            // from the same ordering (5 gives 2) until the front item goes alone.
            if ((ex is DiagnosticEventBatchRejectedException
                 || (ex is InvalidDataException
                     && ex.Message == "Diagnostics belong to a different device; original evidence is retained."))
                && batch.Length > 1)
            {
                // A bad item must not poison the deterministic FIFO prefix.
                _batchLimit = Math.Max(1, batch.Length / 2);
                return;
            }

            // A single-item batch pins the problem to that event; the reason carries the status (0
            // if none) and code, e.g. server-rejected-400-x.
            if (ex is DiagnosticEventBatchRejectedException
                or InvalidDataException
                   { Message: "Diagnostics belong to a different device; original evidence is retained." })
            {
                var reason = ex is DiagnosticEventBatchRejectedException rejected
                    ? $"server-rejected-{(int)rejected.StatusCode.GetValueOrDefault()}-{rejected.Code}"
                    : "different-device";
                try
                {
                    queue.QuarantineRejected(new[] { batch[0].EventId }, reason);
                    logger.LogWarning(
                        "Diagnostic event quarantined. EventId={EventId}; Reason={Reason}",
                        batch[0].EventId,
                        reason);
                }
                catch (Exception quarantineException) when (
                    quarantineException is IOException or UnauthorizedAccessException)
                {
                    // A quarantine write failure is reported as an upload failure, so the policy
                    // slows uploads.
                    uploadPolicy.ReportUpload(TimeSpan.Zero, false);
                    logger.LogWarning(
                        quarantineException,
                        "Could not quarantine diagnostic event. EventId={EventId}",
                        batch[0].EventId);
                }
                return;
            }

            // Any other failure keeps the batch queued and opens the policy's failure window.
            uploadPolicy.ReportUpload(TimeSpan.Zero, false);
            var failureDecision = _failureLogging.RecordFailure(DateTimeOffset.UtcNow);
            if (failureDecision.ShouldLog)
            {
                logger.LogWarning(
                    ex,
                    "Diagnostic event upload failed; events remain in local queue. ConsecutiveFailures={Failures}; SuppressedSincePreviousLog={Suppressed}",
                    failureDecision.ConsecutiveFailures,
                    failureDecision.SuppressedFailures);
            }
        }
    }

    /// <summary>
    /// Case-insensitive; null or unknown values rank 0, below normal, so they sort last and are
    /// dropped when normal priority is excluded.
    /// </summary>
    private static int PriorityRank(string? priority)
        => priority?.ToLowerInvariant() switch
        {
            "critical" => 3,
            "high" => 2,
            "normal" => 1,
            _ => 0
        };

    /// <summary>
    /// If the server sent any per-ID list, confirmed means accepted plus duplicates minus rejected.
    /// Otherwise it falls back to counts: a 5-item batch with Accepted 5 and Rejected 0 confirms
    /// all five, while Accepted 4 confirms none.
    /// </summary>
    internal static IReadOnlyList<string> ConfirmedEventIds(
        DiagnosticEventBatchResponse response,
        IReadOnlyList<DiagnosticEventDto> batch)
    {
        if (response.AcceptedEventIds is { Count: > 0 }
            || response.DuplicateEventIds is { Count: > 0 }
            || response.RejectedEventIds is { Count: > 0 })
        {
            return BatchEventIds((response.AcceptedEventIds ?? [])
                .Concat(response.DuplicateEventIds ?? [])
                .Except(response.RejectedEventIds ?? [], StringComparer.OrdinalIgnoreCase), batch);
        }

        return response.Accepted == batch.Count && response.Rejected == 0
            ? batch.Select(item => item.EventId).ToArray()
            : [];
    }

    /// <summary>
    /// Drops blank IDs and IDs not in the batch, comparing case-insensitively; Intersect also
    /// removes repeats and keeps the server's spelling.
    /// </summary>
    private static IReadOnlyList<string> BatchEventIds(
        IEnumerable<string> eventIds,
        IReadOnlyList<DiagnosticEventDto> batch)
        => eventIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Intersect(batch.Select(item => item.EventId), StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
