/*
 * Stores diagnostic events in a JSON-lines file through a memory buffer. Enqueue only serializes
 * and buffers, and one background task at a time, guarded by _scheduled, appends buffered lines
 * under _gate. Peek and the delivery methods take _gate and drain the buffer first. Uploaded
 * events are removed. Rejected ones are wrapped in a deliveryRejection record that Peek still
 * returns but PeekForUpload skips. Size caps and I/O errors drop events, which are counted and
 * logged as one gap warning per drain.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Protocol.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PelroTro.Diagnostics.Diagnostics;

public sealed class LocalDiagnosticQueue : ILocalDiagnosticQueue
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<LocalDiagnosticQueue> _logger;
    private readonly object _gate = new();
    private readonly ConcurrentQueue<string> _pending = new();
    private readonly string _queuePath;
    private readonly TimeSpan _retention;
    /// <summary>
    /// 1 while a background drain is scheduled or running, else 0.
    /// </summary>
    private int _scheduled;
    /// <summary>
    /// Estimated memory held by buffered events, at two bytes per UTF-16 char.
    /// </summary>
    private long _pendingBytes;
    private long _dropped;
    private const long MaxPendingBytes = 4L * 1024 * 1024;
    private const long MaxQueueFileBytes = 32L * 1024 * 1024;
    private DateTime _lastMaintenanceUtc = DateTime.MinValue;

    public LocalDiagnosticQueue(
        RuntimePathBuilder pathBuilder,
        IOptions<RuntimePathsOptions> runtimeOptions,
        IOptions<DiagnosticsOptions> diagnosticsOptions,
        ILogger<LocalDiagnosticQueue> logger)
    {
        _logger = logger;
        var paths = pathBuilder.EnsureCreated(runtimeOptions.Value);
        Directory.CreateDirectory(string.IsNullOrWhiteSpace(diagnosticsOptions.Value.RootPath)
            ? paths.DiagnosticDirectory
            : RuntimePathBuilder.ScopeDirectory(RuntimePathBuilder.ExpandPath(diagnosticsOptions.Value.RootPath), runtimeOptions.Value.DiagnosticRole));
        var queuePath = paths.DiagnosticQueueDirectory;
        Directory.CreateDirectory(queuePath);
        _queuePath = Path.Combine(queuePath, "events.jsonl");
        // Clamped to 1..365 days: 0 gives 1 day, 1000 gives 365.
        _retention = TimeSpan.FromDays(Math.Clamp(diagnosticsOptions.Value.RetentionDays, 1, 365));
        lock (_gate)
        {
            CleanupExpiredEventsLocked();
        }
    }

    public void Enqueue(DiagnosticEventDto diagnosticEvent)
    {
        var encoded = JsonSerializer.Serialize(diagnosticEvent, JsonOptions);
        // Example: a 40,000-char record charges 80,000, over the 65,536 single-event limit, so it
        // is dropped without touching the backlog. A 10,000 charge on a 4,190,000 backlog reaches
        // 4,200,000, above 4,194,304, so it is added, taken back out and counted as dropped.
        var charge = encoded.Length * 2L;

        // Diagnostic tracking must never stall shared exchange, frame or credential
        // work. The event goes into a memory queue; all file maintenance and disk
        // retention happen off that hot path.
        // If a caller supplies an exceptionally large message/metadata value, or
        // the memory backlog is already full, retain an explicit gap without
        // another full serializer pass on the caller's hot path.
        if (charge > 65536 || Interlocked.Add(ref _pendingBytes, charge) > MaxPendingBytes)
        {
            if (charge <= 65536) Interlocked.Add(ref _pendingBytes, -charge);
            Interlocked.Increment(ref _dropped);
            // Scheduled even for a drop, so that the gap warning gets logged.
            ScheduleDrain();
            return;
        }

        _pending.Enqueue(encoded);
        ScheduleDrain();
    }

    private void ScheduleDrain()
    {
        // Only the caller that flips the flag from 0 to 1 starts a task; the others rely on that
        // task.
        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0) return;
        _ = Task.Run(() =>
        {
            try
            {
                lock (_gate)
                {
                    DrainPendingLocked();
                }
            }
            finally
            {
                Volatile.Write(ref _scheduled, 0);
                // Callers that arrived while the flag was still 1 started no task, so the
                // finishing task reschedules for their items or drops.
                if (!_pending.IsEmpty || Interlocked.Read(ref _dropped) > 0) ScheduleDrain();
            }
        });
    }

    private void DrainPendingLocked()
    {
        while (_pending.TryDequeue(out var encoded))
        {
            // Caller holds _gate. The backlog estimate is released as soon as an item leaves
            // memory, whether or not it reaches the file.
            Interlocked.Add(ref _pendingBytes, -(long)encoded.Length * 2);
            try
            {
                RunMaintenanceIfDueLocked();
                // Counts UTF-8 bytes plus the newline. An append that would push the file past 32
                // MiB is dropped; older lines are not trimmed to make room.
                var bytes = Encoding.UTF8.GetByteCount(encoded) + Environment.NewLine.Length;
                if (File.Exists(_queuePath) && new FileInfo(_queuePath).Length + bytes > MaxQueueFileBytes)
                {
                    Interlocked.Increment(ref _dropped);
                    continue;
                }
                File.AppendAllText(_queuePath, encoded + Environment.NewLine);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Interlocked.Increment(ref _dropped);
            }
        }

        var dropped = Interlocked.Exchange(ref _dropped, 0);
        if (dropped > 0)
        {
            // One warning per drain with the total count, not one per lost event.
            _logger.LogWarning("diagnostics.gap source=event-upload-queue dropped={Dropped}; Release file log is separate retained evidence.", dropped);
        }
    }

    public IReadOnlyList<DiagnosticEventDto> Peek(int maxCount)
    {
        return Peek(maxCount, true);
    }

    public IReadOnlyList<DiagnosticEventDto> PeekForUpload(int maxCount)
    {
        return Peek(maxCount, false);
    }

    /// <summary>
    /// The maxCount check runs only after each line, so zero or less still returns at most one
    /// event.
    /// </summary>
    private IReadOnlyList<DiagnosticEventDto> Peek(int maxCount, bool includeRejected)
    {
        lock (_gate)
        {
            DrainPendingLocked();
            RunMaintenanceIfDueLocked();
            if (!File.Exists(_queuePath)) return Array.Empty<DiagnosticEventDto>();
            var result = new List<DiagnosticEventDto>();
            foreach (var line in File.ReadLines(_queuePath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // Uploads skip quarantined records; plain Peek unwraps them to their original
                    // event.
                    if (!includeRejected && IsRejected(line)) continue;
                    var diagnosticEvent = JsonSerializer.Deserialize<DiagnosticEventDto>(ReadOriginalRejectedEvent(line) ?? line, JsonOptions);
                    if (diagnosticEvent is not null) result.Add(diagnosticEvent);
                }
                catch (Exception error)
                {
                    // Unreadable lines are skipped here but left in the file; Peek never rewrites
                    // it.
                    _logger.LogWarning(error, "Invalid local diagnostic event ignored.");
                }

                if (result.Count >= maxCount) break;
            }

            return result;
        }
    }

    public void RemoveUploaded(IReadOnlyList<string> eventIds)
    {
        FinishDelivery(eventIds, null);
    }

    public void QuarantineRejected(IReadOnlyList<string> eventIds, string reason)
    {
        FinishDelivery(eventIds, reason);
    }

    private void FinishDelivery(IReadOnlyList<string> eventIds, string? rejectionReason)
    {
        if (eventIds.Count == 0) return;
        lock (_gate)
        {
            DrainPendingLocked();
            if (!File.Exists(_queuePath)) return;
            var uploaded = eventIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var remaining = new List<string>();
            foreach (var line in File.ReadLines(_queuePath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // Lines already quarantined never match, so a rejected event is neither
                    // removed nor wrapped twice.
                    if (!IsRejected(line) &&
                        JsonSerializer.Deserialize<DiagnosticEventDto>(line, JsonOptions) is { } item &&
                        uploaded.Contains(item.EventId))
                    {
                        if (rejectionReason is not null)
                        {
                            // The fixed leading text is exactly what IsRejected tests for;
                            // retention still reads the timestamp through "original".
                            remaining.Add("{\"deliveryRejection\":" + JsonSerializer.Serialize(rejectionReason) + ",\"original\":" + line + "}");
                        }
                        continue;
                    }
                }
                catch (JsonException)
                {
                    // Keep already-invalid local diagnostics in place. They are
                    // ignored by Peek and bounded by the size/disk policy.
                }

                remaining.Add(line);
            }

            // The new content is written in full to a side file before it is moved over the queue
            // file.
            var replacement = _queuePath + ".rewrite";
            File.WriteAllLines(replacement, remaining);
            File.Move(replacement, _queuePath, true);
        }
    }

    private void RunMaintenanceIfDueLocked()
    {
        // A long-running agent may accumulate local events until a server drain is
        // restored. Bound the backlog off the diagnostic API hot path.
        if (DateTime.UtcNow - _lastMaintenanceUtc < TimeSpan.FromHours(1)) return;
        CleanupExpiredEventsLocked();
    }

    private void CleanupExpiredEventsLocked()
    {
        _lastMaintenanceUtc = DateTime.UtcNow;

        if (!File.Exists(_queuePath))
        {
            return;
        }

        // Quarantined records are judged by their original event's timestamp.
        var oldestAccepted = DateTimeOffset.UtcNow.Subtract(_retention);
        var retained = new List<string>();
        foreach (var line in File.ReadLines(_queuePath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                var quarantinedEvent = ReadOriginalRejectedEvent(line);
                var diagnosticEvent = JsonSerializer.Deserialize<DiagnosticEventDto>(quarantinedEvent ?? line, JsonOptions);
                // A wrapper whose original lacks an id or timestamp is handled as damage, and the
                // catch keeps it.
                if (quarantinedEvent is not null && (diagnosticEvent is null || string.IsNullOrWhiteSpace(diagnosticEvent.EventId) || diagnosticEvent.TimestampUtc == default))
                {
                    throw new JsonException("Quarantined diagnostic event has no identifier or timestamp.");
                }
                // Lines that deserialize to null or carry the default timestamp fall below the
                // cut-off and are dropped without a warning.
                if (diagnosticEvent is not null && diagnosticEvent.TimestampUtc >= oldestAccepted)
                {
                    retained.Add(line);
                }
            }
            catch (JsonException error)
            {
                // A diagnostic record may be damaged by a crash while it is being
                // written. Do not let one malformed line make the remaining
                // maintenance window drop otherwise valid evidence.
                if (IsRejected(line))
                {
                    retained.Add(line);
                    _logger.LogWarning(error, "Damaged quarantined diagnostic record retained during queue maintenance.");
                }
                else
                {
                    _logger.LogWarning(error, "Invalid local diagnostic event removed during queue maintenance.");
                }
            }
        }

        var replacement = _queuePath + ".maintenance";
        File.WriteAllLines(replacement, retained);
        File.Move(replacement, _queuePath, true);
    }

    /// <summary>
    /// Returns null for plain event lines, else the raw JSON of the "original" object. A malformed
    /// wrapper or a missing or non-object original throws JsonException.
    /// </summary>
    private static string? ReadOriginalRejectedEvent(string line)
    {
        if (!IsRejected(line)) return null;
        using var wrapper = JsonDocument.Parse(line);
        if (!wrapper.RootElement.TryGetProperty("original", out var original) ||
            original.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Quarantined diagnostic event has no valid original record.");
        }
        return original.GetRawText();
    }

    /// <summary>
    /// A prefix check with no parsing; it depends on FinishDelivery writing this exact text with no
    /// leading whitespace.
    /// </summary>
    private static bool IsRejected(string line)
        => line.StartsWith("{\"deliveryRejection\":", StringComparison.Ordinal);
}
