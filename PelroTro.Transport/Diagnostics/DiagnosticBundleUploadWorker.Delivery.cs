using System.Net;
using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Transport.Diagnostics;

public sealed partial class DiagnosticBundleUploadWorker
{
    /// <summary>
    /// Sends at most one queued bundle. Returns true when the queue changed and the next
    /// bundle may be tried at once.
    /// </summary>
    private async Task<bool> DeliverNextAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value;
        var pending = queue.GetPending();
        if (pending.Count == 0)
        {
            statusStore.Set(DiagnosticTransferStage.Idle, "Архивы сессий пока не ожидают отправки", 0);
            return false;
        }
        if (!settings.Enabled || !settings.UploadEnabled || !settings.BundleUploadEnabled)
        {
            statusStore.Set(DiagnosticTransferStage.Blocked,
                "Отправка диагностики отключена настройками; пакеты сохранены локально", pending.Count);
            return false;
        }

        var now = _clock.GetUtcNow();
        // Only bundles whose retry time has passed are eligible. SendImmediately bundles go first,
        // then the oldest queued.
        var next = pending
            .Where(bundle => bundle.NextAttemptAtUtc is null || bundle.NextAttemptAtUtc <= now)
            .OrderByDescending(bundle => bundle.SendImmediately)
            .ThenBy(bundle => bundle.QueuedAtUtc)
            .FirstOrDefault();
        // Everything pending is still waiting for its retry time.
        if (next is null)
        {
            statusStore.Set(DiagnosticTransferStage.RetryScheduled,
                "Повторная отправка диагностики запланирована", pending.Count);
            return false;
        }
        // Bundles not marked for immediate sending wait until the machine is idle.
        if (!next.SendImmediately && !idleMonitor.Sample().IsIdle)
        {
            statusStore.Set(DiagnosticTransferStage.WaitingForIdle,
                "Архив будет отправлен, когда компьютер не занят", pending.Count);
            return false;
        }

        using var trace = new OperationTrace(logger, "diagnostic-bundle", next.DeliveryId ?? Path.GetFileName(next.BundlePath));
        var attemptId = Guid.NewGuid().ToString("N");
        // The attempt is recorded before uploading. A Deferred outcome stops here and returns
        // false, so the loop does not retry at once.
        var outcome = queue.RecordAttempt(next, attemptId);
        if (outcome == DiagnosticBundleQueueOutcome.Deferred)
        {
            statusStore.Set(DiagnosticTransferStage.RetryScheduled,
                "Сервер попросил подождать; отправка диагностики отложена", pending.Count);
            return false;
        }
        // Pending is passed on as None so that it falls through to the upload. Any other outcome
        // may end the attempt here, and a true result skips the upload.
        if (ReportTerminalOutcome(outcome == DiagnosticBundleQueueOutcome.Pending ? DiagnosticBundleQueueOutcome.None : outcome,
                trace, pending.Count))
            return true;

        statusStore.Set(DiagnosticTransferStage.Uploading, "Отправляем архив диагностики на сервер", pending.Count);
        trace.Stage("upload");
        try
        {
            var receipt = await client.UploadAsync(next.BundlePath, stoppingToken);
            // AttemptCount is raised only on the copy handed to the queue; next itself keeps its
            // old value.
            var stored = queue.MarkUploaded(next with { AttemptCount = next.AttemptCount + 1 }, receipt);
            // Only AlreadyStored counts as a verified delivery. Every other outcome is reported as
            // terminal.
            if (stored != DiagnosticBundleQueueOutcome.AlreadyStored)
                return ReportTerminalOutcome(stored, trace, pending.Count);
            trace.Event("delivery.stored", extra: new { delivery = "verified_storage_receipt" });
            statusStore.Set(DiagnosticTransferStage.Delivered,
                "Архив диагностики сохранён на сервере; квитанция проверена", pending.Count - 1);
            return true;
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation during shutdown is not caught here, so it is never recorded as a failed
            // attempt.
            trace.Fail(ex);
            DateTimeOffset? retryAfter = null;
            string code;
            switch (ex)
            {
                case DiagnosticBundleThrottledException throttled:
                    code = "throttled";
                    // An absolute Retry-After date wins. Otherwise the delta is added to now, for
                    // example 30 s gives now + 30 s. With no header the wait is one minute.
                    retryAfter = throttled.RetryAfter?.Date
                        ?? _clock.GetUtcNow().Add(throttled.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
                    break;
                case HttpRequestException { StatusCode: { } status }:
                    // For example, 503 becomes "http-503", formatted with the invariant culture.
                    code = "http-" + ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case HttpRequestException:
                    code = "network";
                    break;
                case InvalidDataException:
                    code = "invalid-bundle-or-receipt";
                    break;
                default:
                    code = ex.GetType().Name;
                    break;
            }
            queue.RecordFailure(next with { AttemptCount = next.AttemptCount + 1 }, code, attemptId, retryAfter);
            statusStore.Set(DiagnosticTransferStage.RetryScheduled,
                retryAfter is null
                    ? "Архив диагностики не отправлен; повторим позже"
                    : "Сервер попросил подождать; отправка диагностики отложена",
                pending.Count);
            logger.LogWarning("Diagnostics bundle upload failed. Code={Code}; ErrorType={ErrorType}; Status={Status}",
                code, ex.GetType().FullName, (ex as HttpRequestException)?.StatusCode ?? (HttpStatusCode?)null);
            return false;
        }
    }
}
