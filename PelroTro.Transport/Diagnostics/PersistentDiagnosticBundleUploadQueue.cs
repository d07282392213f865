/*
 * Keeps a crash-tolerant, file-based outbox of diagnostic ZIP bundles in one directory. Each
 * queued bundle has a JSON marker file beside it holding its delivery state, a verified upload
 * leaves a receipt file, and each stored or lost outcome is appended to a capped history file.
 * Gateway session captures are kept as separate JSON request files, which
 * CollectNextGatewaySessionAsync later builds into archives and hands to the same outbox. An
 * uploader calls GetPending, then RecordAttempt before sending, then MarkUploaded or RecordFailure
 * afterwards, and can use GetOutcome to recheck a bundle. Mutations run under both an in-process
 * monitor and a lock file, and JSON writes go through a temporary file that later reads finish or
 * discard after a crash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Transport.Diagnostics;

public sealed class PersistentDiagnosticBundleUploadQueue : IDiagnosticBundleUploadQueue
{
    /// <summary>
    /// Web defaults give camelCase property names, and every marker, capture, receipt and history
    /// file is read and written with these options, so changing them changes the on-disk format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Appended to a bundle's full path to name its state marker; a ZIP with an existing marker
    /// counts as queued.
    /// </summary>
    private const string MarkerSuffix = ".pending-upload";
    /// <summary>
    /// Receipt files sit beside the bundle path and outlive the bundle itself, which MarkUploaded
    /// deletes.
    /// </summary>
    private const string ReceiptSuffix = ".delivery-receipt.json";
    /// <summary>
    /// Caps both the history entries kept and the number of receipt files Maintain retains, newest
    /// first.
    /// </summary>
    private const int MaxHistory = 256;
    /// <summary>
    /// A history recovery reserves one of these slots before adding its own quarantine copy.
    /// </summary>
    public const int MaxQuarantineFiles = 4;
    /// <summary>
    /// Serves both as the largest history file ReadHistory will parse and as the most bytes copied
    /// into one quarantine file.
    /// </summary>
    public const int MaxQuarantineFileBytes = 256 * 1024;
    /// <summary>
    /// Normalized full path; ValidateOwnedPath compares parent directories against it
    /// case-insensitively, so it must stay in GetFullPath form.
    /// </summary>
    private readonly string _root;
    private readonly string _historyPath;
    private readonly TimeSpan _retention;
    private readonly TimeProvider _clock;
    private readonly DiagnosticBundleQueueLimits _limits;
    /// <summary>
    /// Per-bundle size cap, never below 1 MiB; it also bounds which bundles CaptureIdentity will
    /// open.
    /// </summary>
    private readonly long _maxBundleBytes;
    /// <summary>
    /// Serializes threads of this instance; the lock file taken by AcquireLease excludes other
    /// openers, such as another process.
    /// </summary>
    private readonly object _sync = new();

    public PersistentDiagnosticBundleUploadQueue(
        RuntimePathBuilder pathBuilder,
        IOptions<RuntimePathsOptions> runtimeOptions,
        IOptions<DiagnosticsOptions> diagnosticsOptions,
        TimeProvider? clock = null,
        DiagnosticBundleQueueLimits? limits = null)
    {
        var paths = pathBuilder.EnsureCreated(runtimeOptions.Value);
        _root = Path.GetFullPath(paths.DiagnosticDirectory);
        Directory.CreateDirectory(_root);
        _historyPath = Path.Combine(_root, "delivery-history.json");
        _clock = clock ?? TimeProvider.System;
        _limits = limits ?? new();
        // With a zero limit the eviction loops in EnqueueUnderLease and Maintain would index an
        // empty list, so each limit must be at least one.
        if (_limits.MaxPendingCount < 1 || _limits.MaxPendingBytes < 1 || _limits.MaxAttempts < 1) throw new ArgumentOutOfRangeException(nameof(limits));
        // Retention is clamped to between 1 and 365 days; for example 0 becomes one day and 1000
        // becomes 365.
        _retention = TimeSpan.FromDays(Math.Clamp(diagnosticsOptions.Value.RetentionDays, 1, 365));
        _maxBundleBytes = Math.Max(1024 * 1024, diagnosticsOptions.Value.BundleMaxFileBytes);
    }

    /// <summary>
    /// Raised after the monitor and lease are released, when work is due for upload now or has
    /// become collectable; handlers run synchronously on the calling thread.
    /// </summary>
    public event Action? ImmediateUploadQueued;

    /// <summary>
    /// The path is validated before any lock is taken, so a foreign path throws without touching
    /// the queue. The event fires whenever sendImmediately is true, even if the bundle was already
    /// queued or was dropped for its size.
    /// </summary>
    public void Enqueue(string bundlePath, bool sendImmediately = false, DateTimeOffset? sessionEndedAtUtc = null)
    {
        bundlePath = ValidateOwnedPath(bundlePath);
        lock (_sync)
        {
            using var _ = AcquireLease();
            EnqueueUnderLease(bundlePath, sendImmediately, sessionEndedAtUtc);
        }
        if (sendImmediately) ImmediateUploadQueued?.Invoke();
    }

    /// <summary>
    /// Creates or updates the deferred capture for a gateway session, keyed by an id derived only
    /// from the session and run ids, so repeated calls for one session and run address the same
    /// capture file.
    /// </summary>
    public void RequestGatewaySession(DiagnosticsBundleRequest request, bool sendImmediately, bool stillActive = false)
    {
        var id = CaptureId(request);
        var path = Path.Combine(_root, id.ToString("N") + ".gateway-capture");
        lock (_sync)
        {
            using var _ = AcquireLease();
            // If this capture's archive is already queued, the only change allowed is raising its
            // priority; a call that would not raise it returns without the event.
            var marker = Path.Combine(_root, DiagnosticsBundleService.GatewaySessionArchiveName(id) + MarkerSuffix);
            if (File.Exists(marker))
            {
                var state = ReadState(marker);
                if (!sendImmediately || state.SendImmediately) return;
                WriteAtomic(marker, state with { SendImmediately = true });
            }
            else
            {
                // A capture already queued, recorded in history or backed by a matching receipt is
                // not recreated.
                if (CaptureHandedOff(id)) return;
                var existing = ReadCaptures().Find(item => item.path == path).capture;
                if (existing is not null)
                {
                    // Merging only moves one way: Immediate can only turn on, Active can only turn
                    // off, and Ended is stamped with the current time only on the
                    // active-to-inactive transition.
                    Capture updated = existing with
                    {
                        Immediate = existing.Immediate || sendImmediately,
                        Active = existing.Active && stillActive,
                        Ended = existing.Active && !stillActive ? _clock.GetUtcNow() : existing.Ended
                    };
                    // Record equality turns an identical repeat call into a no-op with no write
                    // and no event.
                    if (updated == existing) return;
                    WriteAtomic(path, updated);
                }
                else
                {
                    var captureRequest = request with { CaptureId = id };
                    var capture = new Capture(captureRequest, sendImmediately, _clock.GetUtcNow(), Active: stillActive);
                    // When the capture store is full, an already ended session is recorded as lost
                    // and dropped, while a still-active one makes the caller fail.
                    if (ReadCaptures().Count >= _limits.MaxPendingCount)
                    {
                        if (!stillActive)
                        {
                            RememberCaptureFailure(capture, id, "capture-capacity");
                            return;
                        }
                        throw new IOException("Client diagnostic capture queue is full.");
                    }
                    WriteAtomic(path, capture);
                }
                // A capture reported as still active is not collectable yet, so the event is
                // skipped.
                if (stillActive) return;
            }
        }
        ImmediateUploadQueued?.Invoke();
    }

    /// <summary>
    /// Closes captures left active for sessions missing from activeSessions, stamping the current
    /// time as their end. Returns true when a session in activeSessions still has an active capture
    /// from an app run other than currentRunId.
    /// </summary>
    public bool RecoverPreviousGatewaySessions(IReadOnlySet<Guid> activeSessions, string currentRunId)
    {
        var requestStillWaiting = false;
        var recovered = false;
        lock (_sync)
        {
            using var _ = AcquireLease();
            foreach (var (path, capture) in ReadCaptures())
            {
                if (!capture.Active) continue;
                // ReadCaptures has already dropped captures whose session id fails to parse, so
                // Parse here only sees valid text.
                if (activeSessions.Contains(Guid.Parse(capture.Request.SessionId)))
                    requestStillWaiting |= capture.Request.AppRunId != currentRunId;
                else
                {
                    WriteAtomic(path, capture with { Active = false, Ended = _clock.GetUtcNow() });
                    recovered = true;
                }
            }
        }
        if (recovered) ImmediateUploadQueued?.Invoke();
        return requestStillWaiting;
    }

    /// <summary>
    /// Builds at most one due capture into an archive and enqueues it. Returns false when another
    /// collector holds the capture lock or nothing is due, true after handling one capture, and
    /// rethrows a build failure after recording a retry or a loss.
    /// </summary>
    public async Task<bool> CollectNextGatewaySessionAsync(IDiagnosticsBundleService bundles, CancellationToken token)
    {
        FileStream exclusive;
        try
        {
            // Opening the lock file with no sharing makes collection exclusive; the handle stays
            // open across the awaited bundle build below.
            exclusive = new(
                Path.Combine(_root, "gateway-capture.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException error) when ((error.HResult & 0xffff) is 32 or 33) { return false; }
        using var _ = exclusive;
        string marker;
        Capture capture;
        Guid id;
        string archive;
        // A lock statement cannot enclose an await, so selection, building and enqueuing each take
        // the monitor and lease separately.
        lock (_sync)
        {
            using var __ = AcquireLease();
            var now = _clock.GetUtcNow();
            // Among ended captures whose retry time has passed, immediate ones come first because
            // descending order puts true before false, then the earliest end time.
            var next = ReadCaptures()
                .Where(item => !item.capture.Active && (item.capture.RetryAt is null || item.capture.RetryAt <= now))
                .OrderByDescending(item => item.capture.Immediate)
                .ThenBy(item => item.capture.Ended)
                .FirstOrDefault();
            if (next.capture is null) return false;
            (marker, capture) = next;
            id = capture.Request.CaptureId!.Value;
            archive = ValidateOwnedPath(Path.Combine(_root, DiagnosticsBundleService.GatewaySessionArchiveName(id)));
            // A capture whose archive was already handed off is just discarded, and true tells the
            // caller work was done.
            if (CaptureHandedOff(id))
            {
                File.Delete(marker);
                return true;
            }
        }

        try
        {
            token.ThrowIfCancellationRequested();
            // An existing archive is reused only after its embedded identity matches the capture;
            // otherwise any leftover partial file is removed and a fresh bundle is built, which
            // must land exactly at the expected archive path.
            if (!File.Exists(archive))
            {
                File.Delete(archive + ".partial");
                var bundle = await bundles.CreateBundleAsync(capture.Request, token);
                if (!string.Equals(Path.GetFullPath(bundle.FilePath), archive, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Capture produced an unexpected archive.");
            }
            else
            {
                using var archiveStream = File.OpenRead(archive);
                var identity = DiagnosticBundleIdentity.Read(archiveStream);
                if (identity.PackageId != id.ToString("N") ||
                    identity.SessionId != capture.Request.SessionId ||
                    identity.RunId != capture.Request.AppRunId ||
                    identity.Role != "client")
                    throw new InvalidDataException("Existing archive does not match the pending capture.");
            }
            // The capture file is reread because RequestGatewaySession may have raised its
            // priority during the build, with the snapshot as fallback. The marker is written
            // before the capture file is deleted, so a crash in between makes CaptureHandedOff
            // true on the next pass.
            lock (_sync)
            {
                using var __ = AcquireLease();
                capture = ReadLimited<Capture>(marker, 16 * 1024) ?? capture;
                EnqueueUnderLease(archive, capture.Immediate, capture.Ended);
                File.Delete(marker);
            }
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            lock (_sync)
            {
                using var __ = AcquireLease();
                capture = ReadLimited<Capture>(marker, 16 * 1024) ?? capture;
                // Each failure delays the next try by ten seconds per failure, at most 300: the
                // third failure waits 30 seconds, the thirtieth and later wait 300. Reaching
                // MaxAttempts records the capture as lost and removes it along with any partial
                // archive.
                var failures = capture.Failures + 1;
                if (failures >= _limits.MaxAttempts)
                {
                    RememberCaptureFailure(capture, id, $"capture-limit-{error.GetType().Name}");
                    File.Delete(marker);
                    File.Delete(archive + ".partial");
                }
                else
                    WriteAtomic(marker, capture with
                    {
                        Failures = failures,
                        RetryAt = _clock.GetUtcNow().AddSeconds(Math.Min(300, failures * 10))
                    });
            }
            throw;
        }
        return true;
    }

    /// <summary>
    /// Treats a capture as handed off when its archive has a queue marker, history holds an entry
    /// with its package id, or a receipt exists with a matching identity; a receipt for a different
    /// identity throws instead of returning.
    /// </summary>
    private bool CaptureHandedOff(Guid id)
    {
        var archive = Path.Combine(_root, DiagnosticsBundleService.GatewaySessionArchiveName(id));
        if (File.Exists(archive + MarkerSuffix) ||
            ReadHistory().Entries.Any(entry => entry.PackageId == id.ToString("N"))) return true;
        if (!File.Exists(archive + ReceiptSuffix)) return false;
        var stored = ReadLimited<StoredReceipt>(archive + ReceiptSuffix, 64 * 1024);
        if (stored?.Identity?.PackageId != id.ToString("N") || stored.Receipt is null)
            throw new InvalidDataException("Session capture receipt has a different identity.");
        stored.Identity.Validate(stored.Receipt);
        return true;
    }

    /// <summary>
    /// Lists stored captures and cleans up as it goes, so even GetStatus may delete files and write
    /// history through it.
    /// </summary>
    private List<(string path, Capture capture)> ReadCaptures()
    {
        var captures = new List<(string, Capture)>();
        // Finishes interrupted atomic writes first: a leftover temp file is dropped when its
        // target exists and promoted otherwise.
        foreach (var writing in Directory.EnumerateFiles(_root, "*.gateway-capture.writing"))
        {
            var target = writing[..^".writing".Length];
            if (File.Exists(target)) File.Delete(writing);
            else File.Move(writing, target);
        }
        foreach (var path in Directory.EnumerateFiles(_root, "*.gateway-capture"))
        {
            // Only files named by an N-format Guid are considered; other names are left alone.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var id)) continue;
            Capture? capture = null;
            try
            {
                // Reparse points, oversized or unparsable files, and files whose stored or
                // recomputed id disagrees with the file name are all recorded as invalid and
                // deleted.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException();
                capture = ReadLimited<Capture>(path, 16 * 1024);
                if (capture?.Request is null || capture.Request.CaptureId != id || CaptureId(capture.Request) != id)
                    throw new InvalidDataException();
            }
            catch (Exception error) when (error is JsonException or InvalidDataException)
            {
                RememberCaptureFailure(null, id, "capture-invalid");
                File.Delete(path);
                continue;
            }
            // Ended captures older than retention expire; active captures never expire here.
            if (!capture.Active && _clock.GetUtcNow() - capture.Ended > _retention)
            {
                RememberCaptureFailure(capture, id, "capture-retention-expired");
                File.Delete(path);
            }
            else captures.Add((path, capture));
        }
        return captures;
    }

    /// <summary>
    /// Takes the SHA-256 of gateway/&lt;session&gt;/&lt;run&gt; with both Guids in N format and
    /// uses its first 16 bytes as a Guid, so the id is stable for a session and run. Only gateway
    /// requests with reason session_ended and non-empty session and run Guids are accepted.
    /// </summary>
    private static Guid CaptureId(DiagnosticsBundleRequest request)
    {
        if (request.Role != "gateway" || request.Reason != "session_ended") throw new InvalidDataException("Invalid Client diagnostic correlation."); if (!Guid.TryParse(request.SessionId, out var session) || session == Guid.Empty || !Guid.TryParse(request.AppRunId, out var run) || run == Guid.Empty) throw new InvalidDataException("Invalid Client diagnostic correlation."); return new(SHA256.HashData(Encoding.ASCII.GetBytes($"gateway/{session:N}/{run:N}")).AsSpan(..16));
    }

    /// <summary>
    /// Records a capture as lost in history under its capture id; because Remember skips a repeat
    /// of the same id and outcome, only the first loss reason for a capture is kept.
    /// </summary>
    private void RememberCaptureFailure(Capture? capture, Guid id, string reason)
    {
        var identity = id.ToString("N");
        Remember(new QueueState(identity, capture?.Ended ?? _clock.GetUtcNow()) with
        {
            PackageId = id.ToString("N"),
            SessionId = capture?.Request.SessionId,
            RunId = capture?.Request.AppRunId,
            Role = "client",
            SendImmediately = capture?.Immediate ?? false,
            SessionEndedAtUtc = capture?.Ended
        }, "lost", reason, 0);
    }

    /// <summary>
    /// Callers must hold the monitor and lease. Queuing is idempotent per bundle path: an existing
    /// marker is kept unchanged.
    /// </summary>
    private void EnqueueUnderLease(string bundlePath, bool sendImmediately, DateTimeOffset? sessionEndedAtUtc)
    {
        if (!File.Exists(bundlePath))
            throw new FileNotFoundException("Diagnostics bundle was not found.");

        // Maintenance runs first with this bundle exempt, so a new but old-looking ZIP that has no
        // marker yet is not swept as an orphan.
        Maintain(bundlePath);
        var marker = bundlePath + MarkerSuffix;
        if (File.Exists(marker)) return;
        var state = new QueueState(Guid.NewGuid().ToString("N"), _clock.GetUtcNow(),
            SendImmediately: sendImmediately, SessionEndedAtUtc: sessionEndedAtUtc);
        var length = new FileInfo(bundlePath).Length;
        state = CaptureIdentity(bundlePath, state);
        // A bundle that alone exceeds either cap is recorded as lost and its file deleted rather
        // than queued.
        if (length > _maxBundleBytes || length > _limits.MaxPendingBytes)
        {
            Lose(bundlePath, state, "bundle-size-limit");
            return;
        }
        var pending = ReadPending().OrderBy(p => p.state.QueuedAtUtc).ToList();
        var pendingBytes = pending.Sum(p => new FileInfo(p.path).Length);
        // Evicts the oldest queued bundles, terminal ones included, until the new one fits. With
        // MaxPendingCount 3 and three pending, the oldest goes; with MaxPendingBytes 10 MB, 8 MB
        // pending and a 5 MB bundle, bundles go until at most 5 MB remains. Positive limits and
        // the size check above make the loop stop by the time the list is empty.
        while (pending.Count >= _limits.MaxPendingCount || pendingBytes + length > _limits.MaxPendingBytes)
        {
            var (path, pendingState) = pending[0];
            var pendingLength = new FileInfo(path).Length;
            Lose(path, pendingState, "queue-capacity");
            pending.RemoveAt(0);
            pendingBytes -= pendingLength;
        }
        // Writing the marker last means the bundle only counts as queued once its full state is on
        // disk.
        WriteAtomic(marker, state);
    }

    /// <summary>
    /// Runs full maintenance, then returns non-terminal bundles oldest first; each result carries
    /// the attempt count and delivery id that RecordAttempt and ResolveOutcome later check.
    /// </summary>
    public IReadOnlyList<PendingDiagnosticBundle> GetPending()
    {
        lock (_sync)
        {
            using var _ = AcquireLease();
            Maintain();
            return ReadPending().Where(p => p.state.TerminalCode is null).OrderBy(p => p.state.QueuedAtUtc)
                .Select(p => new PendingDiagnosticBundle(p.path, p.path + MarkerSuffix, p.state.QueuedAtUtc,
                    p.state.Attempts, p.state.NextAttemptAtUtc, p.state.BundleId, p.state.SendImmediately,
                    p.state.RateLimitedUntilUtc)).ToArray();
        }
    }

    /// <summary>
    /// Does not run Maintain. The lost total adds terminal bundles still on disk to the history
    /// count, using the since-recovery count when the history total is unknown, and the last code
    /// prefers a terminal bundle's code over history.
    /// </summary>
    public DiagnosticBundleQueueStatus GetStatus()
    {
        lock (_sync)
        {
            using var _ = AcquireLease();
            var history = ReadHistory();
            var pending = ReadPending();
            var terminal = pending.Where(p => p.state.TerminalCode is not null).ToArray();
            var active = pending.Count - terminal.Length;
            return new(active, (history.LostCount ?? history.KnownLostSinceRecovery) + terminal.Length,
                terminal.LastOrDefault().state?.TerminalCode ?? history.LastFailureCode,
                history.HistoryIncomplete, history.LostCount, history.Entries.Count(entry => entry.Outcome == "stored"),
                ReadCaptures().Count(capture => !capture.capture.Active));
        }
    }

    /// <summary>
    /// Meant to run before each upload. It returns the outcome of an already resolved bundle,
    /// Deferred when the caller's attempt count is stale or any live bundle is still rate limited,
    /// and otherwise records the attempt.
    /// </summary>
    public DiagnosticBundleQueueOutcome RecordAttempt(
        PendingDiagnosticBundle pending, string? attemptId = null)
    {
        lock (_sync)
        {
            using var _ = AcquireLease();
            var path = ValidateOwnedPath(pending.BundlePath);
            var checkedOutcome = ResolveOutcome(path, pending);
            if (checkedOutcome != DiagnosticBundleQueueOutcome.Pending) return checkedOutcome;
            var state = ReadState(path + MarkerSuffix);
            var now = _clock.GetUtcNow();
            // Comparing attempt counts lets only one of two callers holding the same snapshot
            // proceed, and a rate limit on any bundle pauses the whole queue.
            if (state.Attempts != pending.AttemptCount ||
                ReadPending().Any(bundle => bundle.state.TerminalCode is null && bundle.state.RateLimitedUntilUtc > now))
                return DiagnosticBundleQueueOutcome.Deferred;
            // The next attempt is scheduled now, so an interrupted upload is retried after
            // backoff: 30 seconds times two to the power of prior chargeable attempts, capped at
            // an hour. Zero gives 30 s, three gives 240 s, seven would give 3840 s and is capped
            // to 3600. FirstAttemptAtUtc is only set on the first attempt.
            var updated = state with
            {
                Attempts = checked(state.Attempts + 1), LastAttemptId = attemptId ?? Guid.NewGuid().ToString("N"),
                FirstAttemptAtUtc = state.FirstAttemptAtUtc ?? (state.Attempts == 0 ? now : null), LastAttemptAtUtc = now,
                NextAttemptAtUtc = now.AddSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(16, state.ChargeableAttempts)))),
                RateLimitedUntilUtc = null
            };
            WriteAtomic(path + MarkerSuffix, updated);
            return DiagnosticBundleQueueOutcome.Pending;
        }
    }

    /// <summary>
    /// Re-resolves a bundle through ResolveOutcome without recording an attempt.
    /// </summary>
    public DiagnosticBundleQueueOutcome GetOutcome(PendingDiagnosticBundle pending)
    {
        lock (_sync)
        {
            using var _ = AcquireLease();
            return ResolveOutcome(ValidateOwnedPath(pending.BundlePath), pending);
        }
    }

    /// <summary>
    /// Ignores bundles no longer queued and reports tied to an attempt other than the last one
    /// recorded.
    /// </summary>
    public void RecordFailure(
        PendingDiagnosticBundle pending, string errorCode, string? attemptId = null, DateTimeOffset? retryAfterUtc = null)
    {
        lock (_sync)
        {
            using var _ = AcquireLease();
            var path = ValidateOwnedPath(pending.BundlePath);
            if (!File.Exists(path + MarkerSuffix)) return;
            var state = ReadState(path + MarkerSuffix);
            if (attemptId is not null && state.LastAttemptId != attemptId) return;
            // Codes keep only ASCII letters, digits, hyphens and underscores, at most 80
            // characters; "HTTP 503: busy" becomes "HTTP503busy".
            var stableCode = new string(errorCode.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(80).ToArray());
            // A rate-limited failure is not charged: it moves the current attempt into
            // RateLimitedAttempts and holds the bundle until retryAfterUtc. It applies at most
            // once per attempt, since RecordAttempt clears RateLimitedUntilUtc. With Attempts 2
            // and none rate limited, it leaves one chargeable attempt.
            if (retryAfterUtc is not null)
            {
                if (state.RateLimitedUntilUtc is null && state.ChargeableAttempts > 0)
                    WriteAtomic(path + MarkerSuffix, state with
                    {
                        LastFailureCode = stableCode,
                        RateLimitedAttempts = state.RateLimitedAttempts + 1,
                        RateLimitedUntilUtc = retryAfterUtc,
                        NextAttemptAtUtc = retryAfterUtc
                    });
                return;
            }
            // Other failures turn terminal only once chargeable attempts reach MaxAttempts; with a
            // limit of 5 the fifth charged failure yields retry-limit-<code>, while earlier ones
            // just keep the code for the scheduled retry.
            WriteAtomic(path + MarkerSuffix, state with
            {
                LastFailureCode = stableCode,
                TerminalCode = state.ChargeableAttempts >= _limits.MaxAttempts ? "retry-limit-" + stableCode : null
            });
        }
    }

    /// <summary>
    /// Commits an upload after matching the bundle's embedded identity against the receipt; a
    /// repeat call for an already committed bundle rechecks the stored receipt and returns
    /// AlreadyStored.
    /// </summary>
    public DiagnosticBundleQueueOutcome MarkUploaded(PendingDiagnosticBundle pending, DiagnosticBundleUploadResponse receipt)
    {
        lock (_sync)
        {
            using var _ = AcquireLease();
            var path = ValidateOwnedPath(pending.BundlePath);
            var checkedOutcome = ResolveOutcome(path, pending, receipt);
            if (checkedOutcome != DiagnosticBundleQueueOutcome.Pending) return checkedOutcome;
            var state = ReadState(path + MarkerSuffix);
            // If validation throws here, nothing has been written yet and the bundle stays queued.
            DiagnosticBundleIdentity identity;
            using (var origin = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                identity = DiagnosticBundleIdentity.Read(origin);
                identity.Validate(receipt);
            }
            // The receipt is written before history and before the bundle and marker are deleted,
            // so a crash after this write is finished by Maintain as a recovered receipt.
            WriteAtomic(path + ReceiptSuffix, new StoredReceipt(_clock.GetUtcNow(), state, receipt, identity));
            Remember(state, "stored", "verified-storage-receipt", new FileInfo(path).Length);
            File.Delete(path); File.Delete(path + MarkerSuffix);
            return DiagnosticBundleQueueOutcome.AlreadyStored;
        }
    }

    /// <summary>
    /// Repairs and prunes the outbox. It finishes interrupted marker writes, replaces corrupt
    /// state, and settles bundles that vanished or already have receipts. Then it expires old
    /// entries, removes stale receipts and orphaned ZIPs, and enforces queue limits;
    /// protectedBundlePath exempts one ZIP from the orphan sweep.
    /// </summary>
    private void Maintain(string? protectedBundlePath = null)
    {
        var now = _clock.GetUtcNow();
        TrimHistoryQuarantine();
        // A leftover marker temp is dropped when the marker exists, and promoted only when its
        // bundle exists and the JSON parses; otherwise it stays.
        foreach (var writing in Directory.EnumerateFiles(_root, "*.pending-upload.writing"))
        {
            var markerWithoutWriting = writing[..^".writing".Length];
            var bundle = ValidateOwnedPath(markerWithoutWriting[..^MarkerSuffix.Length]);
            if (File.Exists(markerWithoutWriting)) File.Delete(writing);
            else if (File.Exists(bundle))
            {
                try
                {
                    if (ReadLimited<QueueState>(writing, 16 * 1024) is not null) File.Move(writing, markerWithoutWriting);
                }
                catch (JsonException) { /* Keep it; manual inspection may still recover the JSON. */ }
            }
        }
        foreach (var marker in Directory.EnumerateFiles(_root, "*" + MarkerSuffix))
        {
            var path = ValidateOwnedPath(marker[..^MarkerSuffix.Length]);
            QueueState state;
            // A corrupt marker for an existing bundle is replaced by a terminal state with a new
            // delivery id, so the bundle stays visible as failed; without the bundle it is
            // recorded as lost.
            try { state = ReadState(marker); }
            catch (Exception error) when (error is JsonException or InvalidDataException)
            {
                var id = Guid.NewGuid();
                state = new(id.ToString("N"), now, TerminalCode: "queue-state-corrupt",
                    QueueHistoryIncomplete: true, RecoveredDeliveryId: true);
                state = CaptureIdentity(path, state);
                if (File.Exists(path)) WriteAtomic(marker, state);
                else Lose(path, state, "queued-bundle-and-state-unavailable");
                continue;
            }
            // A marker whose bundle is gone is settled as stored if a receipt exists, otherwise as
            // lost.
            if (!File.Exists(path))
            {
                if (File.Exists(path + ReceiptSuffix)) Remember(state, "stored", "receipt-present-local-copy-removed", 0);
                else Remember(state, "lost", "queued-bundle-missing", 0);
                File.Delete(marker);
                continue;
            }
            // A parsable receipt whose identity validates completes a MarkUploaded that stopped
            // after writing it: the bundle is recorded as stored and removed.
            if (File.Exists(path + ReceiptSuffix))
            {
                var receipt = ReadLimited<StoredReceipt>(path + ReceiptSuffix, 64 * 1024);
                if (receipt is not null)
                {
                    using (var origin = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        DiagnosticBundleIdentity.Read(origin).Validate(receipt.Receipt);
                    Remember(state, "stored", "recovered-storage-receipt", new FileInfo(path).Length);
                    File.Delete(path); File.Delete(marker); continue;
                }
            }
            // Entries queued longer than retention are lost whatever their attempts. An attempt
            // that was recorded but never resolved becomes terminal once the limit is reached and
            // its scheduled retry time has passed.
            if (now - state.QueuedAtUtc >= _retention) Lose(path, state, "retention-expired");
            else if (state.TerminalCode is null && state.ChargeableAttempts >= _limits.MaxAttempts
                && state.NextAttemptAtUtc <= now)
                WriteAtomic(marker, state with { TerminalCode = "retry-limit-after-interrupted-attempt" });
        }
        foreach (var archive in Directory.EnumerateFiles(_root, "*.uploaded-logs.json")) File.Delete(archive);
        // Only the newest MaxHistory receipt files by write time are kept.
        foreach (var stale in Directory.EnumerateFiles(_root, "*.delivery-receipt.json")
                 .OrderByDescending(File.GetLastWriteTimeUtc).Skip(MaxHistory)) File.Delete(stale);
        // ZIPs without a marker whose write time is older than retention are recorded as lost
        // under a new delivery id and deleted.
        foreach (var bundle in Directory.EnumerateFiles(_root, "*.zip"))
            if (!string.Equals(bundle, protectedBundlePath, StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(bundle + MarkerSuffix) &&
                now - (DateTimeOffset)File.GetLastWriteTimeUtc(bundle) >= _retention)
            {
                var path = bundle;
                var id = Guid.NewGuid();
                var orphan = new QueueState(id.ToString("N"),
                    new DateTimeOffset(File.GetLastWriteTimeUtc(bundle), TimeSpan.Zero), RecoveredDeliveryId: true);
                orphan = CaptureIdentity(path, orphan);
                Lose(ValidateOwnedPath(bundle), orphan, "unsubmitted-bundle-retention-expired");
            }
        // Limits are enforced again with strict comparisons, since no new bundle needs room here;
        // with MaxPendingCount 3, a fourth surviving entry evicts the oldest.
        var pendingAfterMaintenance = ReadPending().OrderBy(p => p.state.QueuedAtUtc).ToList();
        var bytesAfterMaintenance = pendingAfterMaintenance.Sum(p => new FileInfo(p.path).Length);
        while (pendingAfterMaintenance.Count > _limits.MaxPendingCount ||
               bytesAfterMaintenance > _limits.MaxPendingBytes)
        {
            var (path, pendingState) = pendingAfterMaintenance[0];
            var pendingLength = new FileInfo(path).Length;
            Lose(path, CaptureIdentity(path, pendingState), "restored-queue-capacity");
            pendingAfterMaintenance.RemoveAt(0);
            bytesAfterMaintenance -= pendingLength;
        }
    }

    /// <summary>
    /// Lists markers whose bundle still exists, terminal ones included; a marker ReadState rejects
    /// makes the whole call throw, and Maintain is where such markers get replaced.
    /// </summary>
    private List<(string path, QueueState state)> ReadPending()
    {
        var result = new List<(string path, QueueState state)>();
        foreach (var marker in Directory.EnumerateFiles(_root, "*" + MarkerSuffix))
        {
            var path = ValidateOwnedPath(marker[..^MarkerSuffix.Length]);
            if (File.Exists(path)) result.Add((path, ReadState(marker)));
        }
        return result;
    }

    /// <summary>
    /// Persisted delivery state of one queued bundle; BundleId is a delivery id created fresh for
    /// each queuing, and the identity fields are copied from the bundle when readable.
    /// </summary>
    private sealed record QueueState(string BundleId, DateTimeOffset QueuedAtUtc, int Attempts = 0,
        DateTimeOffset? LastAttemptAtUtc = null, DateTimeOffset? NextAttemptAtUtc = null, string? LastFailureCode = null,
        string? TerminalCode = null, string? LastAttemptId = null, bool QueueHistoryIncomplete = false,
        bool RecoveredDeliveryId = false, string? PackageId = null, string? SessionId = null, string? RunId = null,
        string? Role = null, string? AttemptId = null, bool SendImmediately = false,
        DateTimeOffset? SessionEndedAtUtc = null, int RateLimitedAttempts = 0,
        DateTimeOffset? RateLimitedUntilUtc = null, DateTimeOffset? FirstAttemptAtUtc = null)
    {
        /// <summary>
        /// Rate-limited attempts are left out of retry limits and backoff; the value is derived, so
        /// it is not serialized.
        /// </summary>
        [JsonIgnore]
        public int ChargeableAttempts => Attempts - RateLimitedAttempts;
    }

    /// <summary>
    /// Receipt file contents: the queue state at commit time, the server receipt, and the bundle
    /// identity checked against it.
    /// </summary>
    private sealed record StoredReceipt(DateTimeOffset RecordedAtUtc, QueueState Queue, DiagnosticBundleUploadResponse Receipt,
        DiagnosticBundleIdentity? Identity = null);
    /// <summary>
    /// A null LostCount means the total is unknown since the history was rebuilt, and
    /// KnownLostSinceRecovery then counts losses from that point.
    /// </summary>
    private sealed record History(int? LostCount, string? LastFailureCode, HistoryEntry[] Entries,
        bool HistoryIncomplete = false, int KnownLostSinceRecovery = 0, HistoryRecovery? Recovery = null);
    private sealed record HistoryRecovery(DateTimeOffset AtUtc, string QuarantineFile,
        long OriginalBytes, long PreservedBytes, bool Truncated, int RetentionDays,
        string ErrorType, int HResult);
    /// <summary>
    /// One stored or lost outcome, flattened from QueueState together with its reason code and
    /// bundle size.
    /// </summary>
    private sealed record HistoryEntry(string BundleId, DateTimeOffset AtUtc, string Outcome, string? Code, int Attempts, long Bytes,
        string? PackageId = null, string? SessionId = null, string? RunId = null, string? Role = null,
        string? AttemptId = null, bool QueueHistoryIncomplete = false, bool RecoveredDeliveryId = false,
        bool SendImmediately = false, DateTimeOffset? SessionEndedAtUtc = null,
        DateTimeOffset? QueuedAtUtc = null, DateTimeOffset? LastAttemptAtUtc = null,
        int RateLimitedAttempts = 0, DateTimeOffset? FirstAttemptAtUtc = null);
    /// <summary>
    /// Ended orders collection, Failures and RetryAt drive backoff, and Active keeps the capture
    /// from being collected.
    /// </summary>
    private sealed record Capture(
        DiagnosticsBundleRequest Request,
        bool Immediate,
        DateTimeOffset Ended,
        int Failures = 0,
        DateTimeOffset? RetryAt = null,
        bool Active = false);

    /// <summary>
    /// Records the loss with the bundle's size while it still exists, then deletes bundle and
    /// marker.
    /// </summary>
    private void Lose(string path, QueueState state, string code)
    {
        var bytes = File.Exists(path) ? new FileInfo(path).Length : 0;
        Remember(state, "lost", code, bytes);
        File.Delete(path); File.Delete(path + MarkerSuffix);
    }

    /// <summary>
    /// Appends an outcome at most once per delivery id and outcome, keeping only the newest
    /// MaxHistory entries. A loss increments LostCount when known, otherwise
    /// KnownLostSinceRecovery, and becomes the last failure code.
    /// </summary>
    private void Remember(QueueState state, string outcome, string? code, long bytes)
    {
        var history = ReadHistory();
        if (history.Entries.Any(entry => entry.BundleId == state.BundleId && entry.Outcome == outcome)) return;
        var entries = history.Entries.Append(new(
            state.BundleId, _clock.GetUtcNow(), outcome, code, state.Attempts, bytes, state.PackageId,
            state.SessionId, state.RunId, state.Role, state.AttemptId, state.QueueHistoryIncomplete,
            state.RecoveredDeliveryId, state.SendImmediately, state.SessionEndedAtUtc,
            state.QueuedAtUtc, state.LastAttemptAtUtc, state.RateLimitedAttempts, state.FirstAttemptAtUtc))
            .TakeLast(MaxHistory).ToArray();
        WriteAtomic(_historyPath, new History(outcome == "lost" && history.LostCount is not null ? history.LostCount + 1 : history.LostCount,
            outcome == "lost" ? code : history.LastFailureCode, entries, history.HistoryIncomplete,
            outcome == "lost" && history.LostCount is null ? history.KnownLostSinceRecovery + 1
            : history.KnownLostSinceRecovery, history.Recovery));
    }

    /// <summary>
    /// A missing file yields an empty history with a known loss count of zero; a file that is too
    /// large, malformed or fails the checks below is quarantined and replaced.
    /// </summary>
    private History ReadHistory()
    {
        if (!File.Exists(_historyPath))
        {
            return new(0, null, Array.Empty<HistoryEntry>());
        }
        try
        {
            var value = ReadLimited<History>(_historyPath, MaxQuarantineFileBytes);
            // An unknown loss count is accepted only when the history is flagged incomplete.
            if (value is not null && value.Entries is not null && value.Entries.Length <= MaxHistory &&
                !value.Entries.Any(entry => entry is null || String.IsNullOrWhiteSpace(entry.BundleId)) &&
                value.LostCount is null or >= 0 && value.KnownLostSinceRecovery >= 0 &&
                (value.LostCount is not null || value.HistoryIncomplete))
                return value;
            throw new InvalidDataException("Diagnostics delivery history is incomplete.");
        }
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            return RecoverHistory(error);
        }
    }

    /// <summary>
    /// Copies up to MaxQuarantineFileBytes of the unreadable history into a new quarantine file,
    /// then replaces it with an empty, incomplete history whose loss count is unknown. A 300 KB
    /// file keeps 262,144 bytes and is marked truncated.
    /// </summary>
    private History RecoverHistory(Exception error)
    {
        var directory = HistoryQuarantineDirectory();
        Directory.CreateDirectory(directory);
        TrimHistoryQuarantine(reserveSlot: true);
        // A millisecond timestamp plus a random suffix keeps names distinct, and CreateNew below
        // refuses to overwrite.
        var name = "history-" + _clock.GetUtcNow().ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".quarantine";
        var target = Path.Combine(directory, name);
        long originalBytes;
        long preservedBytes = 0;
        using (var source = new FileStream(_historyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var quarantine = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
        {
            originalBytes = source.Length;
            var buffer = new byte[8192];
            while (preservedBytes < MaxQuarantineFileBytes)
            {
                var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, MaxQuarantineFileBytes - preservedBytes));
                if (read == 0) break;
                quarantine.Write(buffer, 0, read);
                preservedBytes += read;
            }
            quarantine.Flush(true);
        }
        // The write time comes from the injected clock because TrimHistoryQuarantine ages files
        // against that same clock.
        File.SetLastWriteTimeUtc(target, _clock.GetUtcNow().UtcDateTime);
        var recovery = new HistoryRecovery(_clock.GetUtcNow(), name, originalBytes,
            preservedBytes, originalBytes > preservedBytes, (int)_retention.TotalDays,
            error.GetType().Name, error.HResult);
        var recovered = new History(null, "history-unreadable", [], true, 0, recovery);
        WriteAtomic(_historyPath, recovered);
        return recovered;
    }

    /// <summary>
    /// Rejects a quarantine directory that is a reparse point before anything is created or deleted
    /// inside it.
    /// </summary>
    private string HistoryQuarantineDirectory()
    {
        var directory = Path.Combine(_root, "history-quarantine");
        if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("History quarantine cannot use a reparse point.");
        return directory;
    }

    /// <summary>
    /// Deletes quarantine files beyond the newest MaxQuarantineFiles, one fewer when reserving
    /// room, and any older than retention; with five recent files and reserveSlot, the two oldest
    /// go.
    /// </summary>
    private void TrimHistoryQuarantine(bool reserveSlot = false)
    {
        var directory = HistoryQuarantineDirectory();
        if (!Directory.Exists(directory)) return;
        var files = Directory.EnumerateFiles(directory, "history-*.quarantine")
            .Select(path => new FileInfo(path)).OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
        for (var index = 0; index < files.Length; index++)
        {
            if (index < MaxQuarantineFiles - (reserveSlot ? 1 : 0) &&
                _clock.GetUtcNow() - files[index].LastWriteTimeUtc < _retention) continue;
            if ((files[index].Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("History quarantine contains a reparse point.");
            files[index].Delete();
        }
    }

    /// <summary>
    /// Returns AlreadyStored when a receipt for the caller's delivery id exists with a matching
    /// identity, checking any incoming receipt too. Returns TerminalUnknown when the marker or
    /// bundle is missing, the state is terminal or the delivery id differs, and Pending otherwise.
    /// </summary>
    private DiagnosticBundleQueueOutcome ResolveOutcome(
        string path, PendingDiagnosticBundle pending, DiagnosticBundleUploadResponse? incomingReceipt = null)
    {
        var receiptPath = path + ReceiptSuffix;
        if (File.Exists(receiptPath))
        {
            try
            {
                var stored = ReadLimited<StoredReceipt>(receiptPath, 64 * 1024);
                // A receipt counts only for the same delivery id, so a later queuing of the same
                // bundle path is not taken as stored.
                if (stored?.Queue is not null && stored.Receipt is not null &&
                    !string.IsNullOrEmpty(pending.DeliveryId) && stored.Queue.BundleId == pending.DeliveryId)
                {
                    var identity = stored.Identity;
                    // Receipts stored without an identity fall back to reading it from the bundle,
                    // if the bundle still exists.
                    if (identity is null && File.Exists(path))
                    {
                        using var origin = new FileStream(path, FileMode.Open, FileAccess.Read);
                        identity = DiagnosticBundleIdentity.Read(origin);
                    }
                    if (identity is not null)
                    {
                        if (stored.Queue.PackageId != identity.PackageId ||
                            stored.Queue.SessionId != identity.SessionId ||
                            stored.Queue.RunId != identity.RunId ||
                            stored.Queue.Role != identity.Role ||
                            stored.Queue.AttemptId != identity.AttemptId)
                            return DiagnosticBundleQueueOutcome.TerminalUnknown;
                        identity.Validate(stored.Receipt);
                        if (incomingReceipt is not null) identity.Validate(incomingReceipt);
                        return DiagnosticBundleQueueOutcome.AlreadyStored;
                    }
                }
            }
            catch (Exception error) when (error is IOException or JsonException or InvalidDataException) { }
        }
        if (!File.Exists(path + MarkerSuffix) || !File.Exists(path))
            return DiagnosticBundleQueueOutcome.TerminalUnknown;
        var state = ReadState(path + MarkerSuffix);
        return state.TerminalCode is not null || (pending.DeliveryId is not null && pending.DeliveryId != state.BundleId)
            ? DiagnosticBundleQueueOutcome.TerminalUnknown : DiagnosticBundleQueueOutcome.Pending;
    }

    /// <summary>
    /// Refuses files over limit bytes before reading them whole; JSON null deserializes to a null
    /// result.
    /// </summary>
    private static T? ReadLimited<T>(string path, int limit)
    {
        if (new FileInfo(path).Length > limit) throw new InvalidDataException("Diagnostics metadata exceeds its size limit.");
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
    }

    /// <summary>
    /// Reads a marker of at most 16 KB, and may rewrite it to migrate a timestamp-only format or to
    /// add bundle identity.
    /// </summary>
    private QueueState ReadState(string marker)
    {
        if (new FileInfo(marker).Length > 16 * 1024) throw new InvalidDataException("Diagnostics queue state exceeds its limit.");
        var content = File.ReadAllText(marker).Trim();
        if (DateTimeOffset.TryParse(content, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var queuedAt))
        {
            // Migrate legacy timestamp-only markers.
            var state = new QueueState(Guid.NewGuid().ToString("N"), queuedAt, QueueHistoryIncomplete: true, RecoveredDeliveryId: true);
            state = CaptureIdentity(marker[..^MarkerSuffix.Length], state);
            WriteAtomic(marker, state);
            return state;
        }
        var value = JsonSerializer.Deserialize<QueueState>(content, JsonOptions);
        // Rejects a blank id, negative counters, more rate-limited than total attempts, and a
        // default queued time.
        if (value is null || string.IsNullOrWhiteSpace(value.BundleId) || value.Attempts < 0 ||
            value.RateLimitedAttempts < 0 || value.RateLimitedAttempts > value.Attempts ||
            value.QueuedAtUtc == default) throw new InvalidDataException("Diagnostics queue state is incomplete.");
        // Identity is backfilled once: when CaptureIdentity fills Role or flags history
        // incomplete, later reads skip this, while a missing or oversized bundle leaves the state
        // unchanged and is retried on the next read.
        if (value.Role is null && !value.QueueHistoryIncomplete)
        {
            var captured = CaptureIdentity(marker[..^MarkerSuffix.Length], value);
            if (captured != value) WriteAtomic(marker, captured);
            value = captured;
        }
        return value;
    }

    /// <summary>
    /// A missing or oversized bundle leaves the state as it is, and an unreadable identity only
    /// flags the history incomplete; other exceptions propagate.
    /// </summary>
    private QueueState CaptureIdentity(string path, QueueState state)
    {
        if (!File.Exists(path) || new FileInfo(path).Length > _maxBundleBytes) return state;
        try
        {
            using var origin = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var identity = DiagnosticBundleIdentity.Read(origin);
            return state with
            {
                PackageId = identity.PackageId,
                SessionId = identity.SessionId,
                RunId = identity.RunId,
                Role = identity.Role,
                AttemptId = identity.AttemptId
            };
        }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            return state with { QueueHistoryIncomplete = true };
        }
    }

    /// <summary>
    /// Accepts only a .zip directly inside the outbox that is not a reparse point if it exists;
    /// &lt;root&gt;/a.ZIP passes, while &lt;root&gt;/sub/a.zip and &lt;root&gt;/a.json throw. The
    /// returned full path serves as the canonical key for markers and receipts.
    /// </summary>
    private string ValidateOwnedPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(full), _root, StringComparison.OrdinalIgnoreCase) ||
            !full.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidDataException("Diagnostics outbox only accepts regular ZIP files in its own directory.");
        return full;
    }

    /// <summary>
    /// Holds the lock file open with no sharing until the returned stream is disposed, trying 25
    /// times with 10 ms pauses, about 240 ms, before the last IOException escapes.
    /// </summary>
    private FileStream AcquireLease()
    {
        // Queue mutations stay short, so retry briefly while another owner holds the lease.
        var lease = Path.Combine(_root, "delivery.lock");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(lease, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 24)
            {
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Serializes to a .writing sibling with write-through and a flush to disk, then renames it
    /// over the target, so readers see either the old or the new file. A crash can leave the temp
    /// file, which ReadCaptures and Maintain reconcile for captures and markers.
    /// </summary>
    private static void WriteAtomic<T>(string path, T value)
    {
        var temp = path + ".writing";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
            FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, value, JsonOptions);
            stream.Flush(true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
