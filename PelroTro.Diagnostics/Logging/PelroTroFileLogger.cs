/*
 * Per-category loggers format each enabled entry, redact it, and hand the text to their provider.
 * The provider queues it in a bounded channel that one background task reads. That task appends
 * lines to daily, size-capped text files and writes a gap marker when lines were lost. It also
 * prunes old files by age and by total size, and rewrites a JSON checkpoint of health counters.
 * Flush requests travel through the same queue as text-less items, so they finish only after every
 * line queued before them. Providers register under their full log directory so
 * FlushDirectoryAsync can reach a live one, and Dispose completes the queue and waits briefly for
 * the writer.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Channels;
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Diagnostics.Logging;

public sealed class PelroTroFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Keyed by full directory path, ignoring case, and held weakly so the registry does not keep a
    /// provider alive. A later provider for the same directory replaces the entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WeakReference<PelroTroFileLoggerProvider>> Providers =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly PelroTroFileLoggerOptions _options;
    private readonly Channel<PendingLine> _queue;
    private readonly ConcurrentDictionary<string, PelroTroFileLogger> _loggers = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _writerTask;
    /// <summary>
    /// Drops since the last gap marker; the writer subtracts what it reports, while _totalDropped
    /// only grows.
    /// </summary>
    private long _droppedLines;
    private long _totalDropped;
    /// <summary>
    /// Estimated UTF-16 bytes waiting in the queue, reserved by Enqueue and released by the writer
    /// on dequeue.
    /// </summary>
    private long _queuedBytes;
    private long _written;
    private long _diskFailures;
    private long _prunedFiles;
    private string? _diskError;
    /// <summary>
    /// Drops whose text contains a Warning, Error or Critical tag.
    /// </summary>
    private long _criticalDropped;
    private bool _disposed;

    public PelroTroFileLoggerProvider(PelroTroFileLoggerOptions options)
    {
        _options = options;
        // Capacity is clamped to 16..65536. All writes use TryWrite, so a full queue makes
        // TryWrite return false instead of blocking the caller.
        _queue = Channel.CreateBounded<PendingLine>(new BoundedChannelOptions(Math.Clamp(options.QueueCapacity, 16, 65536))
        {
            FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = false, AllowSynchronousContinuations = false
        });
        Providers[Path.GetFullPath(options.LogDirectory)] = new WeakReference<PelroTroFileLoggerProvider>(this);
        _writerTask = Task.Run(WriteLoopAsync);
    }
    /// <summary>
    /// Counters are read atomically; _diskError is read as a plain field and may lag the writer.
    /// </summary>
    public object Health => new
    {
        AppRunId = OperationTrace.RunId,
        LogDroppedCount = Interlocked.Read(ref _totalDropped),
        LogWritten = Interlocked.Read(ref _written),
        LogDiskFailures = Interlocked.Read(ref _diskFailures),
        LogDiskError = _diskError,
        CriticalDropped = Interlocked.Read(ref _criticalDropped),
        LogQueuedBytes = Interlocked.Read(ref _queuedBytes),
        LogPruned = Interlocked.Read(ref _prunedFiles),
        RunCompletion = "unknown",
        RetentionDays = _options.RetentionDays
    };
    /// <summary>
    /// Returns null when no provider is registered for the directory or the registered one has been
    /// collected.
    /// </summary>
    public static async Task<object?> FlushDirectoryAsync(string directory, CancellationToken token)
        => Providers.TryGetValue(Path.GetFullPath(directory), out var weak) && weak.TryGetTarget(out var provider)
            ? new { ok = await provider.FlushAsync(token), diagnostics = provider.Health }
            : null;
    /// <summary>
    /// Returns false if the queue refuses the marker or the writer does not answer within 2
    /// seconds. It also returns false when the writer answers false after a disk error or at
    /// shutdown, and a cancelled token throws instead.
    /// </summary>
    public async Task<bool> FlushAsync(CancellationToken token = default)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_queue.Writer.TryWrite(new PendingLine(null, completion))) return false;
        try
        {
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(2), token);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Loggers are cached per category name, so each name gets one instance sharing this provider's
    /// queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, name => new PelroTroFileLogger(name, _options, Enqueue));

    /// <summary>
    /// After disposal, lines are discarded silently. The byte budget is at least 64 KiB: with
    /// MaxQueuedBytes 0, a 40,000-char line (80,000 bytes) is dropped. Bytes are reserved before
    /// the write and returned on failure, so concurrent callers see each other's reservations.
    /// </summary>
    private void Enqueue(string line)
    {
        if (_disposed) return;
        var bytes = line.Length * sizeof(char);
        var queuedAfterAdd = Interlocked.Add(ref _queuedBytes, bytes);
        if (queuedAfterAdd <= Math.Max(64 * 1024, _options.MaxQueuedBytes) && _queue.Writer.TryWrite(new PendingLine(line)))
        {
            return;
        }

        Interlocked.Add(ref _queuedBytes, -bytes);
        Interlocked.Increment(ref _droppedLines);
        Interlocked.Increment(ref _totalDropped);
        // The tag is matched anywhere in the text, so message content containing such a tag also
        // counts.
        if (line.Contains("[Warning]", StringComparison.Ordinal) || line.Contains("[Error]", StringComparison.Ordinal)
            || line.Contains("[Critical]", StringComparison.Ordinal))
        {
            Interlocked.Increment(ref _criticalDropped);
        }
    }

    /// <summary>
    /// Runs as the single channel reader; it prunes old files once before any file is opened.
    /// </summary>
    private async Task WriteLoopAsync()
    {
        var writer = new RotatingLogWriter(_options);
        CleanupExpiredFiles(activePath: null);
        string? maintainedPath = null;
        var maintenanceInterval = TimeSpan.FromMinutes(Math.Clamp(_options.MaintenanceIntervalMinutes, 1, 24 * 60));
        var nextMaintenanceUtc = DateTime.UtcNow + maintenanceInterval;
        var cleanDrain = false;
        var checkpointWritten = false;
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(_cts.Token))
            {
                if (item.Text is not null)
                {
                    // Bytes are released at dequeue, before writing, so the budget frees up even
                    // when the write then fails.
                    Interlocked.Add(ref _queuedBytes, -((long)item.Text.Length * sizeof(char)));
                }

                try
                {
                    // Recreating the directory for each item lets logging recover if it is deleted
                    // while running.
                    Directory.CreateDirectory(_options.LogDirectory);
                    // The first checkpoint is written with the first item, not at startup.
                    if (!checkpointWritten) { WriteCheckpoint(false); checkpointWritten = true; }
                    var lost = Interlocked.Read(ref _droppedLines);
                    if (lost > 0)
                    {
                        await writer.WriteLineAsync($"{DateTime.UtcNow:O} [Warning] PelroTro.Diagnostics: diagnostics.gap dropped={lost}");
                        Interlocked.Add(ref _droppedLines, -lost);
                    }

                    if (item.Text is not null)
                    {
                        await writer.WriteLineAsync(item.Text);
                        Interlocked.Increment(ref _written);
                    }

                    // Maintenance runs when the active file changes, which includes the first open
                    // and every rotation, or when the interval passes. The interval is clamped to
                    // 1..1440 minutes.
                    if (maintainedPath != writer.ActivePath || DateTime.UtcNow >= nextMaintenanceUtc)
                    {
                        CleanupExpiredFiles(writer.ActivePath);
                        maintainedPath = writer.ActivePath;
                        nextMaintenanceUtc = DateTime.UtcNow + maintenanceInterval;
                    }

                    // The writer already auto-flushes each line. This flushes anything left,
                    // refreshes the checkpoint, then releases the waiting FlushAsync.
                    if (item.Flush is not null)
                    {
                        await writer.FlushAsync();
                        WriteCheckpoint(false);
                        item.Flush.TrySetResult(true);
                    }
                    _diskError = null;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    _diskError = error.GetType().Name + ":" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
                    Interlocked.Increment(ref _diskFailures);
                    if (item.Text is not null)
                    {
                        Interlocked.Increment(ref _totalDropped);
                        Interlocked.Increment(ref _droppedLines);
                    }
                    item.Flush?.TrySetResult(false);
                    try
                    {
                        await writer.DisposeAsync();
                    }
                    catch
                    {
                        // The old handle may remain locked; a fresh writer remains independent.
                    }

                    writer = new RotatingLogWriter(_options);
                }
            }

            // Reached only when the queue was completed and fully read, not on cancellation.
            cleanDrain = true;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Leftover flush requests are failed; leftover lines are discarded.
            while (_queue.Reader.TryRead(out var pending))
            {
                pending.Flush?.TrySetResult(false);
            }

            try
            {
                await writer.DisposeAsync();
            }
            catch
            {
                // Final checkpoint below still records the process stop.
            }

            try
            {
                // The final checkpoint records whether the drain finished cleanly.
                WriteCheckpoint(cleanDrain);
            }
            catch
            {
                // Disk failure must never block process exit.
            }
        }
    }

    /// <summary>
    /// Writes "&lt;role&gt;-&lt;runId&gt;.log-state.json" through a .tmp file moved over the
    /// target, so readers never see a half-written file. It keeps the 128 newest state files and
    /// those inside the retention window, and never deletes its own. With RetentionDays 2, another
    /// state file last written 3 days ago is deleted, as is the 129th newest regardless of age.
    /// </summary>
    private void WriteCheckpoint(bool clean)
    {
        var directory = _options.LogDirectory;
        var path = Path.Combine(directory, Sanitize(_options.Role) + "-" + OperationTrace.RunId + ".log-state.json");
        var temp = path + ".tmp";
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 2,
            appRunId = OperationTrace.RunId,
            role = _options.Role,
            changedAt = DateTimeOffset.UtcNow,
            clean,
            signedOut = (bool?)null,
            runCompletion = "unknown",
            diagnostics = Health
        });

        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temp, path, overwrite: true);
        foreach (var old in Directory.EnumerateFiles(directory, "*.log-state.json")
                     .Select(p => new FileInfo(p))
                     .OrderByDescending(f => f.LastWriteTimeUtc)
                     .Select((f, i) => (f, i))
                     .Where(x => x.f.FullName != path && (x.i >= 128 || x.f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-Math.Clamp(_options.RetentionDays, 1, 365)))))
        {
            try
            {
                old.f.Delete();
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Works on every .txt file at the top level of the directory, whatever its prefix, and always
    /// skips the active file. Per-file failures are skipped, and a missing directory ends the pass
    /// silently.
    /// </summary>
    private void CleanupExpiredFiles(string? activePath)
    {
        var retentionDays = Math.Clamp(_options.RetentionDays, 1, 365);
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        try
        {
            // The list is materialised before deleting, so removals do not disturb enumeration.
            foreach (var file in Directory.EnumerateFiles(_options.LogDirectory, "*.txt", SearchOption.TopDirectoryOnly)
                                          .Select(path => new FileInfo(path))
                                          .ToArray())
            {
                if (string.Equals(file.FullName, activePath, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    if (file.LastWriteTimeUtc < cutoff)
                    {
                        file.Delete();
                        Interlocked.Increment(ref _prunedFiles);
                    }
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            // Enforce total budget after time retention, oldest closed day files first.
            var all = Directory.EnumerateFiles(_options.LogDirectory, "*.txt", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path)).OrderBy(file => file.LastWriteTimeUtc).ToArray();
            var total = all.Sum(file => file.Length);
            // Example with a 50 MiB limit and files of 30, 20 and 15 MiB, oldest first: deleting
            // the 30 MiB file leaves 35 MiB and stops. A failed delete leaves the total unchanged,
            // so pruning moves on to the next file.
            var limit = Math.Max(_options.MaxFileSizeBytes, _options.MaxTotalSizeBytes);
            foreach (var old in all)
            {
                if (total <= limit) break;
                if (string.Equals(old.FullName, activePath, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var length = old.Length;
                    old.Delete();
                    Interlocked.Increment(ref _prunedFiles);
                    total -= length;
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (DirectoryNotFoundException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Blank input becomes "unknown"; otherwise the value is trimmed and spaces and invalid
    /// file-name chars become '_', so "Main Host" becomes "Main_Host".
    /// </summary>
    private static string Sanitize(string value)
    {
        value = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim().Replace(' ', '_');
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return value;
    }

    /// <summary>
    /// A null Text with a Flush source marks a flush request rather than a log line.
    /// </summary>
    private sealed record PendingLine(string? Text, TaskCompletionSource<bool>? Flush = null);

    /// <summary>
    /// Completing the writer lets the loop drain and end with a clean checkpoint. Cancellation
    /// follows the 3-second wait only to stop a writer that is still running.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _queue.Writer.TryComplete();
        try
        {
            _writerTask.Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
            // Never block process shutdown or throw from logging disposal.
        }

        _cts.Cancel();
        _cts.Dispose();
        _loggers.Clear();
    }

    /// <summary>
    /// Holds one open file at a time and tracks its UTC date and byte length to decide rotation.
    /// </summary>
    private sealed class RotatingLogWriter : IAsyncDisposable
    {
        private readonly PelroTroFileLoggerOptions _options;
        private readonly string _filePrefix;
        private FileStream? _stream;
        private StreamWriter? _writer;
        private DateOnly _date;
        private long _length;

        public RotatingLogWriter(PelroTroFileLoggerOptions options)
        {
            _options = options;
            _filePrefix = Sanitize(options.Role) + "-" + Sanitize(options.DisplayId);
        }

        public string? ActivePath { get; private set; }

        public async Task WriteLineAsync(string line)
        {
            var utcNow = DateTime.UtcNow;
            // Size is UTF-8 bytes plus the newline chars, and the per-file cap is at least 1 MiB.
            var lineBytes = Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
            var maxBytes = Math.Max(1024 * 1024, _options.MaxFileSizeBytes);
            // Rotates when no file is open, the UTC date changed, or the line would overflow a
            // non-empty file. A single line bigger than the cap still goes alone into an empty
            // file.
            if (_writer is null || _date != DateOnly.FromDateTime(utcNow) || (_length > 0 && _length + lineBytes > maxBytes))
            {
                await RotateAsync(utcNow, maxBytes, lineBytes);
            }

            await _writer!.WriteLineAsync(line);
            _length += lineBytes;
        }

        public Task FlushAsync() => _writer?.FlushAsync() ?? Task.CompletedTask;

        public async ValueTask DisposeAsync() => await CloseAsync();

        /// <summary>
        /// Tries "&lt;prefix&gt;-yyyyMMdd.txt", then "-001", "-002" and so on, appending to the
        /// first file that can take the line. Same-day restarts therefore continue an existing
        /// file. With a 1 MiB cap and a full base file, the next name tried is the "-001" file.
        /// </summary>
        private async Task RotateAsync(DateTime utcNow, long maxBytes, long lineBytes)
        {
            await CloseAsync();
            _date = DateOnly.FromDateTime(utcNow);
            var dateBase = $"{_filePrefix}-{utcNow:yyyyMMdd}";
            for (var sequence = 0; ; sequence++)
            {
                var suffix = sequence == 0 ? string.Empty : $"-{sequence:000}";
                var path = Path.Combine(_options.LogDirectory, $"{dateBase}{suffix}.txt");
                long length = File.Exists(path) ? new FileInfo(path).Length : 0;
                if (length >= maxBytes || (length > 0 && length + lineBytes > maxBytes))
                {
                    continue;
                }

                ActivePath = path;
                // Shared read, write and delete access lets other readers open the file and
                // cleanup remove it while it is open.
                _stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete,
                    Math.Max(4096, _options.BufferSizeBytes), useAsync: true);
                _writer = new StreamWriter(_stream, new UTF8Encoding(false), Math.Max(4096, _options.BufferSizeBytes)) { AutoFlush = true };
                _length = length;
                return;
            }
        }

        /// <summary>
        /// Disposing the StreamWriter also disposes its stream, so only the stream reference is
        /// cleared in that branch.
        /// </summary>
        private async Task CloseAsync()
        {
            if (_writer is not null)
            {
                await _writer.FlushAsync();
                await _writer.DisposeAsync();
                _writer = null;
                _stream = null;
            }
            else if (_stream is not null)
            {
                await _stream.DisposeAsync();
                _stream = null;
            }
        }
    }
}

/// <summary>One category's logger: formats and redacts a line, then hands it to the provider's queue.</summary>
public sealed class PelroTroFileLogger : ILogger
{
    private readonly string _category;
    private readonly PelroTroFileLoggerOptions _options;
    private readonly Action<string> _enqueue;

    public PelroTroFileLogger(string category, PelroTroFileLoggerOptions options, Action<string> enqueue)
    {
        _category = category;
        _options = options;
        _enqueue = enqueue;
    }

    /// <summary>
    /// Scopes are not supported and add nothing to lines.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// LogLevel.None is never enabled, even if the minimum level is None.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _options.MinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var message = formatter(state, exception);
        // Entries with an empty message and no exception are skipped.
        if (string.IsNullOrEmpty(message) && exception is null) return;
        // Produces "<UTC ISO-8601 time> [Warning] Category: message". The bracketed level name is
        // what Enqueue matches to count critical drops.
        var line = new StringBuilder()
            .Append(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))
            .Append(" [").Append(logLevel).Append("] ")
            .Append(_category).Append(": ")
            .Append(LogRedactor.Redact(message));
        // Exception text goes on the following lines, also redacted.
        if (exception is not null) line.AppendLine().Append(LogRedactor.Redact(exception.ToString()));
        _enqueue(line.ToString());
    }
}
