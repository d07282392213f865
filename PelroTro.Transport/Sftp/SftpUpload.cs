/*
 * Feeds a source stream to an SSH.NET upload while limiting how many read chunks can be
 * unacknowledged at once. It also turns the upload's byte-count reports back into
 * acknowledgements. Each ReadAsync takes one of 64 credits and records the chunk under its
 * absolute end offset. Acknowledge removes that entry and returns the credit. When checkpointing
 * is on, it merges the chunk into acknowledged ranges to derive a resumable checkpoint, then
 * publishes an SftpTransferProgress. Read failures are stored and the stream simply ends, so
 * EnsureComplete must be called after the upload to surface errors, cancellation or a short
 * transfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace PelroTro.Transport.Sftp;
/// <summary>
/// expected is the full file size and initialOffset the absolute position the upload resumes from;
/// the byte counters below are kept relative to initialOffset.
/// </summary>
internal sealed class SftpUploadPipeline(Stream input, string name, long expected,
    IProgress<SftpTransferProgress> progress, CancellationToken cancellation, Action? created = null, int checkpointSize = 0,
    long retransmittedBytes = 0, long initialOffset = 0, Action<SftpUploadPipelineSnapshot>? diagnostic = null) : Stream, IProgress<UploadFileProgressReport>
{
    /// <summary>
    /// A credit is held from a successful read until that chunk is acknowledged, so at most this
    /// many chunks are in flight.
    /// </summary>
    internal const int MaxOutstandingRequests = 64;
    private readonly SemaphoreSlim _credits = new(MaxOutstandingRequests, MaxOutstandingRequests);
    private readonly object _sync = new();
    /// <summary>
    /// Maps each unacknowledged chunk's absolute end offset to its length; Acknowledge only accepts
    /// offsets found here.
    /// </summary>
    private readonly Dictionary<ulong, int> _outstanding = new();
    /// <summary>
    /// Sorted, merged acknowledged byte ranges, filled only when checkpointSize is positive.
    /// </summary>
    private readonly List<(long Start, long End)> _acknowledgedRanges = new();
    private ExceptionDispatchInfo? _readError;
    private long _read, _acknowledged;
    private long _creditWaitTicks, _creditWaitMaxTicks, _creditWaitCount;
    private long _lastProgress = Stopwatch.GetTimestamp(); private long _lastAck = Stopwatch.GetTimestamp();
    private bool _opened, _ended;
    /// <summary>
    /// Accepts a resume offset only within 0..expected; anything else fails construction.
    /// </summary>
    private readonly long _initialOffset = initialOffset is >= 0 and var resume && resume <= expected
        ? resume : throw new ArgumentOutOfRangeException(nameof(initialOffset));
    internal bool RemoteHandleOpened => _opened;
    internal SftpUploadPipelineSnapshot Snapshot()
    {
        lock (_sync) return new SftpUploadPipelineSnapshot(_read, _acknowledged, _outstanding.Count, _opened,
            Stopwatch.GetElapsedTime(_lastProgress).TotalMilliseconds, Stopwatch.GetElapsedTime(_lastAck).TotalMilliseconds,
            TimeSpan.FromSeconds((double)_creditWaitTicks / Stopwatch.Frequency).TotalMilliseconds,
            TimeSpan.FromSeconds((double)_creditWaitMaxTicks / Stopwatch.Frequency).TotalMilliseconds, _creditWaitCount);
    }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
    {
        // The first read marks the remote handle opened and fires created exactly once.
        if (!_opened) { _opened = true; created?.Invoke(); }
        if (_ended) return 0;
        var credit = false;
        // Any failure, including a credit timeout, a size change or cancellation, is captured into
        // _readError and reported as end of stream; EnsureComplete rethrows it later.
        try
        {
            // Waits on the constructor's cancellation token, not the token argument; after 30
            // seconds without a credit this returns false.
            credit = await WaitForCreditAsync(cancellation).ConfigureAwait(false);
            if (!credit) throw new IOException("\u041A\u043B\u0438\u0435\u043D\u0442 \u043D\u0435 \u043F\u043E\u0434\u0442\u0432\u0435\u0440\u0436\u0434\u0430\u0435\u0442 \u043F\u0435\u0440\u0435\u0434\u0430\u0447\u0443 \u0431\u043B\u043E\u043A\u043E\u0432 \u0444\u0430\u0439\u043B\u0430.");
            cancellation.ThrowIfCancellationRequested();
            var count = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            // End of input leaves credit true, so finally returns the unused credit.
            if (count == 0) { _ended = true; return 0; }
            // Clearing credit keeps it held until Acknowledge releases it for this chunk.
            RegisterRead(count); credit = false; return count;
        }
        catch (Exception error)
        { _readError = ExceptionDispatchInfo.Capture(error); _ended = true; return 0; }
        finally { if (credit) _credits.Release(); }
    }
    /// <summary>
    /// Converts the cumulative uploaded count to an absolute offset, e.g. initialOffset 1000 plus
    /// 4096 uploaded matches the chunk keyed 5096.
    /// </summary>
    public void Report(UploadFileProgressReport value)
    { Acknowledge(checked((ulong)_initialOffset + value.TotalBytesUploaded)); }
    internal void Acknowledge(ulong offset)
    {
        long acknowledged, range = 0;
        SftpUploadPipelineSnapshot diagnostics;
        lock (_sync)
        {
            // Unknown or repeated offsets are ignored, so a chunk's credit is released at most
            // once.
            if (!_outstanding.Remove(offset, out var length)) return;
            acknowledged = _acknowledged += length;
            if (checkpointSize > 0)
            {
                // The chunk spans from its end offset back by its length.
                checked { AddAcknowledgedRange((long)offset - length, (long)offset); }
                range = ContiguousAcknowledged();
            }
            _lastAck = Stopwatch.GetTimestamp();
            diagnostics = new(_read, _acknowledged, _outstanding.Count, _opened,
                Stopwatch.GetElapsedTime(_lastProgress).TotalMilliseconds, Stopwatch.GetElapsedTime(_lastAck).TotalMilliseconds,
                TimeSpan.FromSeconds((double)_creditWaitTicks / Stopwatch.Frequency).TotalMilliseconds,
                TimeSpan.FromSeconds((double)_creditWaitMaxTicks / Stopwatch.Frequency).TotalMilliseconds, _creditWaitCount);
        }
        // Credit release and callbacks run after leaving the lock, using the values captured
        // inside it.
        _credits.Release();
        diagnostic?.Invoke(diagnostics);
        // Rounds the contiguous prefix down to a multiple of checkpointSize unless it covers the
        // whole file, e.g. size 4096 and prefix 10000 gives 8192.
        var checkpoint = checkpointSize <= 0 ? (long?)null : range == expected ? range : range / checkpointSize * checkpointSize;
        var absolute = checked(_initialOffset + acknowledged);
        // Position is capped at expected - 1, or 0 when expected is 0, so this report never shows
        // the file as complete.
        progress.Report(new SftpTransferProgress(name, Math.Min(absolute, Math.Max(0, expected - 1)), expected,
            checkpoint, diagnostics.ProcessedBytes, retransmittedBytes, diagnostics.AcknowledgedBytesTotal,
            diagnostics.OutstandingRequests, diagnostics.CreditWaitTotalMs, diagnostics.CreditWaitMaxMs,
            diagnostics.LastProgressAgeMs, diagnostics.LastAckAgeMs, Math.Min(expected, checked(_initialOffset + diagnostics.ProcessedBytes))));
    }
    /// <summary>
    /// Clamps at long.MaxValue instead of overflowing when left is non-negative.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
        => right <= long.MaxValue - left ? left + right : long.MaxValue;
    private void AddAcknowledgedRange(long start, long end)
    {
        // Re-sorts by start, then merges neighbours that overlap or touch:
        // (0,100),(100,200),(200,300) becomes (0,300).
        _acknowledgedRanges.Add((start, end)); _acknowledgedRanges.Sort(static (left, right) => left.Item1.CompareTo(right.Item1));
        for (var i = 0; i + 1 < _acknowledgedRanges.Count;)
        {
            var current = _acknowledgedRanges[i]; var next = _acknowledgedRanges[i + 1];
            // i advances only past a gap, so a merged range is compared again with its new
            // neighbour.
            if (next.Item1 > current.Item2) i++;
            else { _acknowledgedRanges[i] = (current.Item1, Math.Max(current.Item2, next.Item2)); _acknowledgedRanges.RemoveAt(i + 1); }
        }
    }
    private long ContiguousAcknowledged()
    {
        var committed = _initialOffset;
        // Starts at _initialOffset and stops at the first gap; with offset 0 and ranges
        // (0,300),(400,500) it returns 300.
        foreach (var (start, end) in _acknowledgedRanges) { if (start > committed) break; committed = Math.Max(committed, end); }
        return committed;
    }
    internal void EnsureComplete()
    {
        // Cancellation is checked first, then a stored read error, then the byte counts.
        cancellation.ThrowIfCancellationRequested(); _readError?.Throw();
        // Both read and acknowledged bytes must equal what remained after _initialOffset, with no
        // chunk outstanding.
        lock (_sync) if (_read != expected - _initialOffset || _acknowledged != expected - _initialOffset || _outstanding.Count != 0)
            throw new IOException("Файл передан не полностью.");
    }
    private async Task<bool> WaitForCreditAsync(CancellationToken token)
    {
        var started = Stopwatch.GetTimestamp();
        var acquired = await _credits.WaitAsync(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
        var elapsed = Stopwatch.GetTimestamp() - started;
        // Every wait, including timed-out ones, adds to the total, maximum and count.
        lock (_sync) { _creditWaitTicks = SaturatingAdd(_creditWaitTicks, elapsed); _creditWaitMaxTicks = Math.Max(_creditWaitMaxTicks, elapsed); _creditWaitCount++; }
        return acquired;
    }
    private void RegisterRead(int count)
    {
        lock (_sync)
        {
            // Comparing against a difference keeps _read + count from overflowing; reading past
            // the expected size fails.
            if (_read > expected - _initialOffset - count)
                throw new IOException("Размер исходного файла изменился во время передачи.");
            _read += count; _lastProgress = Stopwatch.GetTimestamp();
            // The key is the chunk's absolute end offset, the value Report yields once the upload
            // reaches that point.
            _outstanding.Add(checked((ulong)(_initialOffset + _read)), count);
        }
    }
    public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
    /// <summary>
    /// Position is relative to _initialOffset while Length is the full expected size.
    /// </summary>
    public override long Length => expected; public override long Position { get => _read; set => throw new NotSupportedException(); }
    /// <summary>
    /// Synchronous Read blocks on the async path, so it shares the credit and error handling.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        => ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
