/*
 * Downloads one remote file into a partial file beside the destination, checkpointing it in
 * fixed-size chunks so a later call on the same instance can resume from the last chunk whose
 * SHA-256 still matches on disk. TransferAsync drives each attempt. It checks the remote identity
 * and revalidates or rolls back local checkpoints. It then either streams from offset zero through
 * CheckpointingWriteStream or reads chunk by chunk from the resume offset, verifying each written
 * chunk by re-reading it from the partial. Checkpoints, byte counters and the source and
 * destination snapshots persist across calls, so one instance must serve one logical transfer.
 * Once the remote identity is read again and sizes match, the partial is hashed, the destination
 * is rechecked and the partial is moved onto the final path.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Transport.Sftp;

/// <summary>
/// Holds the state of one logical download named by TransferOperationId; after a commit the
/// instance cannot transfer again, since TransferAsync throws once _committed is set.
/// </summary>
public sealed class SftpDownloadResumeSession
{
    /// <summary>
    /// 8 MiB, which is one of BenchmarkChunkSizes, so the default passes the constructor check.
    /// </summary>
    public const int DefaultChunkSize = 8 * 1024 * 1024;
    /// <summary>
    /// 4, 8, 16 and 32 MiB; the constructor rejects any other size, which also keeps the int casts
    /// of chunk lengths further down in range.
    /// </summary>
    public static IReadOnlyList<int> BenchmarkChunkSizes { get; } = [4 << 20, 8 << 20, 16 << 20, 32 << 20];
    /// <summary>
    /// Most trailing checkpoints a resume may drop when the partial no longer matches them; needing
    /// to drop more aborts with an integrity error.
    /// </summary>
    private const int MaxCheckpointRollback = 4;
    /// <summary>
    /// Buffer size of the partial stream and the largest buffer rented for hashing a range.
    /// </summary>
    private const int HashBufferSize = 1024 * 1024;
    /// <summary>
    /// Remote identity captured on the first call; every later identity read must equal it in path,
    /// size and modification time.
    /// </summary>
    private SftpRemoteSourceIdentity? _source;
    /// <summary>
    /// Snapshot of the final path taken before the transfer, used to detect it appearing, vanishing
    /// or changing before commit.
    /// </summary>
    private DestinationIdentity? _destination;
    private string? _finalPath;
    private string? _partialPath;
    /// <summary>
    /// True only while the partial was created by this instance and not yet committed or deleted;
    /// DeleteOwnedPartial checks it.
    /// </summary>
    private bool _partialOwned;
    private bool _committed;
    /// <summary>
    /// Length of the partial's prefix covered by verified checkpoints: the last checkpoint's End,
    /// or 0 when there are none.
    /// </summary>
    private long _logicalVerifiedBytes;
    /// <summary>
    /// Bytes downloaded more than once: unverified bytes left by earlier attempts plus verified
    /// bytes dropped by rollback.
    /// </summary>
    private long _retransmittedBytes;
    /// <summary>
    /// Bytes received in the current attempt that no checkpoint covers yet; the next call moves
    /// them into _retransmittedBytes.
    /// </summary>
    private long _unverifiedAttemptBytes;
    /// <summary>
    /// Contiguous and in order: the first starts at 0 and each later one starts where the previous
    /// one ends.
    /// </summary>
    private readonly List<Checkpoint> _checkpoints = [];

    public SftpDownloadResumeSession(Guid transferOperationId, int chunkSize = DefaultChunkSize)
    {
        // The id becomes part of the partial file name, so an empty id is not accepted.
        if (transferOperationId == Guid.Empty)
        {
            throw new ArgumentException("A transfer operation is required.", nameof(transferOperationId));
        }
        if (!BenchmarkChunkSizes.Contains(chunkSize))
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSize), "Use an evidence-benchmarked checkpoint chunk size.");
        }
        TransferOperationId = transferOperationId;
        ChunkSize = chunkSize;
    }

    public Guid TransferOperationId { get; }
    public int ChunkSize { get; }
    public long LogicalVerifiedBytes => _logicalVerifiedBytes;
    public long RetransmittedBytes => _retransmittedBytes;
    public int CheckpointCount => _checkpoints.Count;
    /// <summary>
    /// True once the first call has captured the source identity and created the partial.
    /// </summary>
    public bool IsInitialized => _source is not null;
    internal string? PartialPath => _partialPath;
    internal bool IsCommitted => _committed;

    /// <summary>
    /// Один вызов представляет одну endpoint-сессию. Стабильная идентичность до и после downloader определяет подтверждённую локальную позицию.
    /// </summary>
    public async Task<SftpDownloadResumeOutcome> TransferAsync(
        Func<CancellationToken, Task<SftpRemoteSourceIdentity>> readIdentity,
        Func<long, CancellationToken, Task<Stream>> openRemoteAtOffset,
        string finalPath,
        bool overwriteAllowed,
        IProgress<SftpTransferProgress> progress,
        OperationTrace? trace,
        CancellationToken token,
        Action<SftpDownloadResumePhase>? phase = null,
        // Optional streaming downloader for a fresh transfer (offset 0). The callback
        // downloads the whole remote file to the given local stream; the library then
        // hashes and commits it in one pass, avoiding the large sequential verify read.
        Func<Stream, CancellationToken, Task>? downloadFromZero = null)
    {
        ArgumentNullException.ThrowIfNull(readIdentity);
        ArgumentNullException.ThrowIfNull(openRemoteAtOffset);
        ArgumentException.ThrowIfNullOrWhiteSpace(finalPath);
        ArgumentNullException.ThrowIfNull(progress);
        if (_committed)
        {
            throw new InvalidOperationException("The logical download has already committed.");
        }

        // Normalized identity at the start of this attempt; its Size is the exact byte count that
        // the copy loop and the final checks expect.
        var currentSource = (await readIdentity(token).ConfigureAwait(false)).Normalize();
        // The first call creates the partial and takes the snapshots; later calls require the same
        // final path and the same source.
        InitializeOrValidate(currentSource, finalPath, overwriteAllowed);
        // Fails early if the destination changed since the snapshot, before any bytes are
        // transferred.
        ValidateDestination();
        // FileShare.Read lets other handles read the partial but not write it during the attempt.
        await using var partial = new FileStream(_partialPath!, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, HashBufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        _ = partial.Length;
        // Kept to measure how many verified bytes the rollback below discards.
        var originalVerified = _logicalVerifiedBytes;
        // Bytes a previous attempt received without reaching a checkpoint have to be fetched
        // again, so they count as retransmitted now.
        if (_unverifiedAttemptBytes > 0)
        {
            _retransmittedBytes = checked(_retransmittedBytes + _unverifiedAttemptBytes);
            _unverifiedAttemptBytes = 0;
        }
        // Rehashes each stored checkpoint against the partial, drops trailing bad ones and sets
        // _logicalVerifiedBytes to the surviving end.
        var rolledBackCheckpoints = await RestoreLastLocalCheckpointAsync(partial, token).ConfigureAwait(false);
        var resumeOffset = _logicalVerifiedBytes;
        if (resumeOffset > currentSource.Size)
        {
            throw new SftpPartialIntegrityException("Подтверждённая позиция превышает размер исходного файла.");
        }
        // Example: 24 MiB verified before and a rollback to 16 MiB leaves 8 MiB to add to the
        // retransmitted count.
        var discardedVerified = originalVerified - resumeOffset;
        if (discardedVerified > 0)
        {
            _retransmittedBytes = checked(_retransmittedBytes + discardedVerified);
        }

        // Truncates any unverified tail left by an interrupted attempt, so new bytes are appended
        // directly after the verified prefix.
        partial.SetLength(resumeOffset);
        partial.Position = resumeOffset;
        await partial.FlushAsync(token).ConfigureAwait(false);
        trace?.Event("download.resume.prepared", new
        {
            TransferOperationId,
            VerifiedBytes = resumeOffset,
            SourceBytes = currentSource.Size,
            ChunkSize,
            Checkpoints = _checkpoints.Count,
            RolledBackCheckpoints = rolledBackCheckpoints,
            RetransmittedBytes = _retransmittedBytes,
            IdentityMethod = "PATH_SIZE_MTIME_LAST_VERIFIED_CHUNK",
            Source = OperationTrace.OpaqueRef("sftp.download.source", currentSource.AbsolutePath),
            Partial = OperationTrace.OpaqueRef("sftp.download.partial", _partialPath!)
        });

        var displayName = Path.GetFileName(finalPath);
        // The first report shows the resume position as both verified and live bytes, with nothing
        // processed in this attempt yet.
        progress.Report(new SftpTransferProgress(displayName, resumeOffset, currentSource.Size, resumeOffset, 0, _retransmittedBytes,
            null, null, null, null, null, null, resumeOffset));
        // Bytes received in this attempt, updated from the read or write callbacks and passed to
        // the rate-limited reporter.
        long attemptProcessed = 0;
        var liveProgress = new LiveProgressReporter(this, progress, displayName, currentSource.Size, resumeOffset);
        // Set only by the streaming path; a non-null value selects the single-pass final hash
        // later on.
        byte[]? streamedFinalHash = null;
        phase?.Invoke(SftpDownloadResumePhase.Transferring);
        // Fresh transfer + caller-supplied streaming downloader: download the whole file,
        // hashing and checkpointing/committing as the bytes arrive (single verify pass).
        if (resumeOffset == 0 && _checkpoints.Count == 0 && downloadFromZero is not null)
        {
            // The downloader writes into this stream, which cuts the data into ChunkSize
            // checkpoints and keeps a running whole-file hash.
            await using var checkpointing = new CheckpointingWriteStream(this, partial, currentSource.Size, displayName, progress, trace, processed =>
            {
                attemptProcessed = checked(attemptProcessed + processed);
                liveProgress.Report(attemptProcessed);
            });
            await downloadFromZero(checkpointing, token).ConfigureAwait(false);
            // Verifies the trailing short chunk, checks that the total reached the expected size
            // and returns the whole-file hash.
            streamedFinalHash = await checkpointing.CompleteAsync(token).ConfigureAwait(false);
        }
        else
        {
            // Opens the remote at the start of the last checkpoint so that chunk can be re-hashed
            // and compared; with no checkpoints it opens at resumeOffset, which is 0 then.
            var skipVerifyLength = _checkpoints.Count != 0 ? _checkpoints[_checkpoints.Count - 1].Start : resumeOffset;
            var remote = await openRemoteAtOffset(skipVerifyLength, token).ConfigureAwait(false);
            try
            {
                if (_checkpoints.Count > 0)
                {
                    var checkpoint = _checkpoints[^1];
                    // A mismatch means the remote bytes under the last verified chunk differ even
                    // though path, size and modification time matched.
                    var remoteHash = await HashNextAsync(remote, checkpoint.Length, token).ConfigureAwait(false);
                    if (!CryptographicOperations.FixedTimeEquals(remoteHash, checkpoint.Sha256))
                    {
                        throw new SftpSourceChangedException("Исходный файл изменился после подтверждённой позиции.");
                    }
                }
                // After the re-hash the stream should sit at resumeOffset; the explicit seek and
                // the check of its return value confirm the exact position.
                if (!remote.CanSeek)
                {
                    throw new SftpResumeCapabilityException("SFTP stream does not support verified offset reads.");
                }
                if (remote.Seek(resumeOffset, SeekOrigin.Begin) != resumeOffset)
                {
                    throw new SftpResumeCapabilityException("SFTP stream did not accept the verified offset.");
                }

                // One rented buffer of at least ChunkSize holds each chunk; only its first wanted
                // bytes are used, since the pool may return a larger array.
                var buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
                try
                {
                    while (_logicalVerifiedBytes < currentSource.Size)
                    {
                        token.ThrowIfCancellationRequested();
                        // Example: a 20 MiB source with 8 MiB chunks reads 8, 8 and then 4 MiB;
                        // the int cast holds because ChunkSize is at most 32 MiB.
                        var wanted = (int)Math.Min(ChunkSize, currentSource.Size - _logicalVerifiedBytes);
                        // Each partial read counts toward the attempt and toward the unverified
                        // total, which the next call treats as retransmitted if this chunk never
                        // gets verified.
                        var read = await ReadExactAsync(remote, buffer.AsMemory(0, wanted), processed =>
                        {
                            attemptProcessed = checked(attemptProcessed + processed);
                            _unverifiedAttemptBytes = checked(_unverifiedAttemptBytes + processed);
                            liveProgress.Report(attemptProcessed);
                        }, token).ConfigureAwait(false);
                        // A short read means the remote ended before the size recorded in its
                        // identity.
                        if (read != wanted)
                        {
                            throw new SftpSourceChangedException("Исходный файл завершился раньше заявленного размера.");
                        }

                        // Writes the chunk to the partial, re-reads it from disk and records a
                        // checkpoint only if both hashes match.
                        await VerifyAndRecordCheckpointAsync(partial, buffer.AsMemory(0, read), read, Path.GetFileName(finalPath), attemptProcessed,
                            currentSource.Size, progress, trace, token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }
            finally
            {
                if (remote is not null) await remote.DisposeAsync().ConfigureAwait(false);
            }
        }

        // Forced, so the final count is reported even within the 250 ms throttle window.
        liveProgress.Report(attemptProcessed, force: true);
        phase?.Invoke(SftpDownloadResumePhase.Verifying);
        // Second identity read after all data is in: the source must still match the first
        // snapshot for the copy to count as coherent.
        var endpointIdentity = (await readIdentity(token).ConfigureAwait(false)).Normalize();
        EnsureSameSource(endpointIdentity);
        // Both the file length and the verified prefix must equal the remote size; either one
        // falling short blocks the commit.
        if (partial.Length != currentSource.Size || _logicalVerifiedBytes != currentSource.Size)
        {
            throw new SftpPartialIntegrityException("Локальная частичная копия имеет неверный итоговый размер.");
        }

        // Forces the data to the storage device before the final hash and the rename.
        partial.Flush(flushToDisk: true);
        // Streamed download: the final SHA-256 was accumulated while writing (no second read).
        // Otherwise compute it with a full sequential pass over the partial.
        string finalHash;
        if (streamedFinalHash is not null)
        {
            // Lowercase hex of the hash the streaming path accumulated while writing, so the
            // partial is not read a second time.
            finalHash = Convert.ToHexString(streamedFinalHash).ToLowerInvariant();
        }
        else
        {
            // On the chunked path the whole partial is read from the start to produce the reported
            // hash.
            partial.Position = 0;
            var hash = await SHA256.HashDataAsync(partial, token).ConfigureAwait(false);
            finalHash = Convert.ToHexString(hash).ToLowerInvariant();
        }
        trace?.Event("download.final-integrity", new
        {
            TransferOperationId,
            SourceBytes = currentSource.Size,
            PartialBytes = partial.Length,
            SourceCoherent = true,
            DestinationCoherent = true,
            Checkpoints = _checkpoints.Count
        });
        // Closes the handle before the move; the disposal by the enclosing await using then has no
        // further effect.
        await partial.DisposeAsync().ConfigureAwait(false);

        phase?.Invoke(SftpDownloadResumePhase.Committing);
        // Last destination check right before the rename, so a file that appeared or changed in
        // the meantime is not overwritten.
        ValidateDestination();
        // Overwrite is allowed only if the destination existed at the snapshot, which
        // InitializeOrValidate accepted only with overwriteAllowed.
        File.Move(_partialPath!, _finalPath!, overwrite: _destination!.Existed);
        // Marks the logical transfer as finished: further TransferAsync calls throw and
        // DeleteOwnedPartial returns without doing anything.
        _committed = true;
        _partialOwned = false;
        trace?.Event("download.atomic-commit", new { TransferOperationId, Success = true, currentSource.Size });
        // Returns the total size, bytes received in this attempt, cumulative retransmits, the
        // offset where this attempt resumed, the checkpoint count and the lowercase hex SHA-256.
        return new SftpDownloadResumeOutcome(currentSource.Size, attemptProcessed, _retransmittedBytes, resumeOffset, _checkpoints.Count, finalHash);
    }

    /// <summary>
    /// Chunked path: appends the bytes at the current stream position, hashes them from memory,
    /// then passes them to the shared check that re-reads them from disk.
    /// </summary>
    private async Task VerifyAndRecordCheckpointAsync(FileStream partial, ReadOnlyMemory<byte> bytes, int length,
        string displayName, long attemptProcessed, long expectedBytes, IProgress<SftpTransferProgress> progress,
        OperationTrace? trace, CancellationToken token)
    {
        var start = _logicalVerifiedBytes;
        await partial.WriteAsync(bytes[..length], token).ConfigureAwait(false);
        var incomingHash = SHA256.HashData(bytes.Span[..length]);
        await VerifyWrittenCheckpointAsync(partial, start, length, incomingHash, displayName, attemptProcessed, expectedBytes,
            progress, trace, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by both paths. It requires the chunk to start at the verified end and to hold 1 to
    /// ChunkSize bytes. It then flushes, rehashes that file range and, on a match, extends the
    /// verified prefix.
    /// </summary>
    private async Task VerifyWrittenCheckpointAsync(FileStream partial, long start, int length, byte[] incomingHash,
        string displayName, long attemptProcessed, long expectedBytes, IProgress<SftpTransferProgress> progress,
        OperationTrace? trace, CancellationToken token)
    {
        if (start != _logicalVerifiedBytes || length <= 0 || length > ChunkSize)
        {
            throw new SftpPartialIntegrityException("Checkpoint нарушает непрерывность подтверждённого prefix.");
        }

        // Flushing first lets the positional read below see the bytes just written instead of
        // leaving them in the stream's buffer.
        await partial.FlushAsync(token).ConfigureAwait(false);
        var written = await HashRangeAsync(partial, start, length, token).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(incomingHash, written))
        {
            throw new SftpPartialIntegrityException("Локальная частичная копия не прошла проверку записанного блока.");
        }

        // The stored hash is the one computed from the incoming bytes, which at this point equals
        // what is on disk.
        _checkpoints.Add(new Checkpoint(start, length, incomingHash));
        _logicalVerifiedBytes = checked(start + length);
        // Everything received so far is now covered by checkpoints.
        _unverifiedAttemptBytes = 0;
        progress.Report(new SftpTransferProgress(displayName, _logicalVerifiedBytes, expectedBytes,
            _logicalVerifiedBytes, attemptProcessed, _retransmittedBytes, null, null, null, null, null, null, _logicalVerifiedBytes));
        trace?.Event("download.checkpoint.verified", new
        {
            TransferOperationId,
            VerifiedBytes = _logicalVerifiedBytes,
            AttemptProcessedBytes = attemptProcessed,
            RetransmittedBytes = _retransmittedBytes,
            length
        });
    }

    /// <summary>
    /// Удаляет только partial, созданный этой сессией. Финальный файл и foreign partial не трогаются.
    /// </summary>
    public void DeleteOwnedPartial()
    {
        if (!_partialOwned || _committed || string.IsNullOrWhiteSpace(_partialPath)) return;
        File.Delete(_partialPath);
        _partialOwned = false;
        // Checkpoints and counters are reset together with the file, since no verified bytes
        // remain.
        _checkpoints.Clear();
        _logicalVerifiedBytes = 0;
        _unverifiedAttemptBytes = 0;
    }

    private void InitializeOrValidate(SftpRemoteSourceIdentity source, string finalPath, bool overwriteAllowed)
    {
        // The absolute form lets relative and absolute spellings of one path compare equal; the
        // comparison below also ignores case.
        finalPath = Path.GetFullPath(finalPath);
        SftpFileTransfer.CheckLocalPath(finalPath);
        if (_source is not null)
        {
            if (!string.Equals(_finalPath, finalPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new SftpDestinationConflictException("Назначение логической передачи изменилось.");
            }
            EnsureSameSource(source);
            return;
        }

        var folder = Path.GetDirectoryName(finalPath) ?? throw new IOException("Не удалось определить папку назначения.");
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Папка назначения не найдена.");
        // Existence, length and last-write time are recorded here and compared again by
        // ValidateDestination.
        var exists = File.Exists(finalPath);
        if (exists && !overwriteAllowed) throw new SftpDestinationConflictException("Файл назначения уже существует без подтверждённой замены.");
        var info = exists ? new FileInfo(finalPath) : null;
        _destination = new DestinationIdentity(exists, info?.Length ?? 0L, info?.LastWriteTimeUtc ?? DateTime.MinValue);
        _source = source;
        _finalPath = finalPath;
        // The partial sits in the destination folder, so the final move stays within one
        // directory; the id gives each transfer its own name.
        _partialPath = Path.Combine(folder, $".pelrotro-download-{TransferOperationId:N}.part");
        SftpFileTransfer.CheckLocalPath(_partialPath);
        // CreateNew fails if a file of that name already exists, so an existing file is never
        // adopted; the new empty file is closed at once and reopened by TransferAsync.
        using var created = new FileStream(_partialPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read,
            4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Ownership is set only after creation succeeded.
        _partialOwned = true;
    }

    private void EnsureSameSource(SftpRemoteSourceIdentity current)
    {
        // Remote path is compared ordinally, so case matters, along with exact size and
        // modification time; a missing snapshot also fails.
        if (_source is null || !string.Equals(_source.AbsolutePath, current.AbsolutePath, StringComparison.Ordinal) ||
            _source.Size != current.Size || _source.LastWriteTimeUtc != current.LastWriteTimeUtc)
        {
            throw new SftpSourceChangedException("Исходный файл изменился; продолжение передачи запрещено.");
        }
    }

    private void ValidateDestination()
    {
        // Nothing to compare before the first snapshot exists.
        if (_destination is null || _finalPath is null) return;
        var exists = File.Exists(_finalPath);
        if (exists != _destination.Existed) throw new SftpDestinationConflictException("Файл назначения появился или исчез во время передачи.");
        if (!exists) return;
        var info = new FileInfo(_finalPath);
        if (info.Length != _destination.Length || info.LastWriteTimeUtc != _destination.LastWriteTimeUtc)
        {
            throw new SftpDestinationConflictException("Файл назначения изменился во время передачи.");
        }
    }

    /// <summary>
    /// Walks the checkpoints from the first; the first one that lies past the file end or hashes
    /// differently is dropped together with all after it. Example: with 6 checkpoints and index 3
    /// bad, 3 are dropped and the resume starts at checkpoint 2's End; index 1 bad would drop 5,
    /// above the limit of 4, and throws. Returns the number dropped.
    /// </summary>
    private async Task<int> RestoreLastLocalCheckpointAsync(FileStream partial, CancellationToken token)
    {
        var originalCount = _checkpoints.Count;
        for (var index = 0; index < originalCount; index++)
        {
            var checkpoint = _checkpoints[index];
            var valid = partial.Length >= checkpoint.End;
            if (valid)
            {
                var hash = await HashRangeAsync(partial, checkpoint.Start, checkpoint.Length, token).ConfigureAwait(false);
                valid = CryptographicOperations.FixedTimeEquals(hash, checkpoint.Sha256);
            }

            if (valid)
            {
                continue;
            }

            var discarded = originalCount - index;
            if (discarded > MaxCheckpointRollback)
            {
                throw new SftpPartialIntegrityException("Повреждение partial превышает допустимый rollback budget.");
            }

            _checkpoints.RemoveRange(index, discarded);
            // Losing the first checkpoint leaves no trusted position, and that is reported as an
            // error instead of a restart from zero.
            if (_checkpoints.Count == 0)
            {
                _logicalVerifiedBytes = 0;
                throw new SftpPartialIntegrityException("Не удалось восстановить ни одной доверенной checkpoint позиции.");
            }

            _logicalVerifiedBytes = _checkpoints[^1].End;
            return discarded;
        }

        // All checkpoints intact: the verified prefix ends where the last one ends.
        _logicalVerifiedBytes = originalCount == 0 ? 0 : _checkpoints[^1].End;
        return 0;
    }

    /// <summary>
    /// Reads until the target is full or the stream returns 0, and returns the total so the caller
    /// can spot a short read; onRead fires for each nonzero read with its byte count.
    /// </summary>
    private static async Task<int> ReadExactAsync(Stream input, Memory<byte> target, Action<int> onRead, CancellationToken token)
    {
        var total = 0;
        while (total < target.Length)
        {
            var read = await input.ReadAsync(target[total..], token).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
            onRead(read);
        }
        return total;
    }

    /// <summary>
    /// Hashes exactly the next length bytes of a forward-only stream; running out early means the
    /// remote no longer holds the checkpointed data.
    /// </summary>
    private static async Task<byte[]> HashNextAsync(Stream input, int length, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The request is capped at 1 MiB; the pool may hand back a larger array, so each read is
        // also limited by the bytes remaining.
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Min(HashBufferSize, length));
        try
        {
            var remaining = length;
            while (remaining > 0)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), token).ConfigureAwait(false);
                if (read == 0) throw new SftpSourceChangedException("Исходный checkpoint больше недоступен.");
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
            return hash.GetHashAndReset();
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// Positional reads through RandomAccess leave the FileStream's Position untouched, so hashing
    /// a range does not move where the next write goes.
    /// </summary>
    private static async Task<byte[]> HashRangeAsync(FileStream file, long offset, int length, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Min(HashBufferSize, length));
        try
        {
            var remaining = length;
            var position = offset;
            while (remaining > 0)
            {
                var wanted = Math.Min(buffer.Length, remaining);
                var read = await RandomAccess.ReadAsync(file.SafeFileHandle, buffer.AsMemory(0, wanted), position, token).ConfigureAwait(false);
                if (read == 0) throw new SftpPartialIntegrityException("Partial завершился внутри подтверждённого checkpoint.");
                hash.AppendData(buffer, 0, read);
                remaining -= read;
                position += read;
            }
            return hash.GetHashAndReset();
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private sealed record Checkpoint(long Start, int Length, byte[] Sha256)
    {
        /// <summary>
        /// Exclusive end: an 8 MiB checkpoint starting at 0 has End 8388608.
        /// </summary>
        public long End => checked(Start + Length);
    }
    private sealed record DestinationIdentity(bool Existed, long Length, DateTime LastWriteTimeUtc);

    /// <summary>
    /// Write-only stream given to the streaming downloader. It writes through to the partial,
    /// splits the data into ChunkSize checkpoints and rejects data past the expected size.
    /// </summary>
    private sealed class CheckpointingWriteStream : Stream
    {
        private readonly SftpDownloadResumeSession _owner;
        private readonly FileStream _partial;
        private readonly long _expectedBytes;
        private readonly string _displayName;
        private readonly IProgress<SftpTransferProgress> _progress;
        private readonly OperationTrace? _trace;
        private readonly Action<int> _onProcessed;
        /// <summary>
        /// _chunkHash restarts at each checkpoint; _wholeHash covers every byte and becomes the
        /// final file hash.
        /// </summary>
        private readonly IncrementalHash _chunkHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private readonly IncrementalHash _wholeHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        /// <summary>
        /// File offset where the chunk being filled began, kept equal to the owner's verified end.
        /// </summary>
        private long _chunkStart;
        private int _chunkBytes;
        private long _attemptProcessed;

        public CheckpointingWriteStream(SftpDownloadResumeSession owner, FileStream partial, long expectedBytes,
            string displayName, IProgress<SftpTransferProgress> progress, OperationTrace? trace, Action<int> onProcessed)
        {
            _owner = owner;
            _partial = partial;
            _expectedBytes = expectedBytes;
            _displayName = displayName;
            _progress = progress;
            _trace = trace;
            _onProcessed = onProcessed;
            // Starts at the current verified end, which is 0 on this path.
            _chunkStart = owner._logicalVerifiedBytes;
        }

        public async Task<byte[]> CompleteAsync(CancellationToken token)
        {
            // Verified bytes plus the open chunk must equal the remote size exactly; a shortfall
            // means the downloader stopped early.
            if (_owner._logicalVerifiedBytes + _chunkBytes != _expectedBytes)
            {
                throw new SftpSourceChangedException("Исходный файл завершился раньше заявленного размера.");
            }
            if (_chunkBytes > 0)
            {
                await CompleteChunkAsync(token).ConfigureAwait(false);
            }
            return _wholeHash.GetHashAndReset();
        }

        private async ValueTask WriteCoreAsync(ReadOnlyMemory<byte> source, CancellationToken token)
        {
            while (!source.IsEmpty)
            {
                token.ThrowIfCancellationRequested();
                // Bytes still allowed before the expected size is reached; any data beyond it
                // means the remote is larger than its identity said.
                var remainingExpected = _expectedBytes - (_owner._logicalVerifiedBytes + _chunkBytes);
                if (remainingExpected <= 0)
                {
                    throw new SftpSourceChangedException("Исходный файл превышает заявленный размер.");
                }

                // Takes the smallest of the bytes left in this write, the room left in the open
                // chunk and the bytes left in the file. Example: with 8 MiB chunks, 7 MiB already
                // in the chunk and a 3 MiB write, 1 MiB closes the chunk and the other 2 MiB start
                // the next one.
                var take = (int)Math.Min(Math.Min(source.Length, _owner.ChunkSize - _chunkBytes), remainingExpected);
                var slice = source[..take];
                await _partial.WriteAsync(slice, token).ConfigureAwait(false);
                _chunkHash.AppendData(slice.Span);
                _wholeHash.AppendData(slice.Span);
                _chunkBytes += take;
                _attemptProcessed = checked(_attemptProcessed + take);
                // Counted as unverified until its chunk is checkpointed, so an interrupted attempt
                // shows up as retransmission on the next call.
                _owner._unverifiedAttemptBytes = checked(_owner._unverifiedAttemptBytes + take);
                _onProcessed(take);
                source = source[take..];
                // A full chunk is verified at once; a short last chunk waits for CompleteAsync.
                if (_chunkBytes == _owner.ChunkSize) await CompleteChunkAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Verifies the open chunk against its incoming hash and moves the chunk start to the new
        /// verified end.
        /// </summary>
        private async Task CompleteChunkAsync(CancellationToken token)
        {
            var chunkLength = _chunkBytes;
            var incomingHash = _chunkHash.GetHashAndReset();
            await _owner.VerifyWrittenCheckpointAsync(_partial, _chunkStart, chunkLength, incomingHash, _displayName,
                _attemptProcessed, _expectedBytes, _progress, _trace, token).ConfigureAwait(false);
            _chunkStart = _owner._logicalVerifiedBytes;
            _chunkBytes = 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
            => WriteCoreAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
            => WriteCoreAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
            => WriteCoreAsync(buffer, token);
        public override void Flush() => _partial.Flush();
        public override Task FlushAsync(CancellationToken token) => _partial.FlushAsync(token);
        /// <summary>
        /// Disposes only the hash state; the partial belongs to the session, which disposes it
        /// itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _chunkHash.Dispose();
                _wholeHash.Dispose();
            }
            base.Dispose(disposing);
        }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _partial.Length;
        public override long Position { get => _partial.Position; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    // Rate-limited transfer progress: at most one report per interval unless forced.
    private sealed class LiveProgressReporter
    {
        /// <summary>
        /// 250 ms expressed in Stopwatch ticks, kept at least 1.
        /// </summary>
        private static readonly long IntervalTicks = Math.Max(1L,
            (long)(Stopwatch.Frequency * TimeSpan.FromMilliseconds(250).TotalSeconds));
        private SftpDownloadResumeSession _owner;
        private IProgress<SftpTransferProgress> _progress;
        private string _displayName;
        private long _expectedBytes;
        private long _resumeOffset;
        /// <summary>
        /// Stopwatch timestamp of the last report; 0 means none yet, so the first call always
        /// reports.
        /// </summary>
        private long _lastReport;

        public LiveProgressReporter(SftpDownloadResumeSession owner, IProgress<SftpTransferProgress> progress,
            string displayName, long expectedBytes, long resumeOffset)
        {
            _owner = owner;
            _progress = progress;
            _displayName = displayName;
            _expectedBytes = expectedBytes;
            _resumeOffset = resumeOffset;
        }

        public void Report(long attemptProcessed, bool force = false)
        {
            var now = Stopwatch.GetTimestamp();
            var last = Volatile.Read(ref _lastReport);
            // A throttled call returns before doing any work unless forced.
            if (!force && last != 0 && now - last < IntervalTicks)
            {
                return;
            }
            // A non-forced report claims the slot with a compare-exchange on the timestamp it
            // read; if another thread updated it first, this call skips, so concurrent callbacks
            // produce one report per interval.
            if (!force && Interlocked.CompareExchange(ref _lastReport, now, last) != last)
            {
                return;
            }
            if (force)
            {
                // Forced reports store their time unconditionally and restart the interval.
                Volatile.Write(ref _lastReport, now);
            }

            // Live position is the resume offset plus this attempt's bytes, capped at the remote
            // size. Example: a 100 MB file resumed at 40 MB with 70 MB processed exceeds the 60 MB
            // remaining, so live shows 100 MB.
            var remaining = _expectedBytes - _resumeOffset;
            var live = attemptProcessed > remaining ? _expectedBytes : _resumeOffset + attemptProcessed;
            // Verified counts are read from the owner at report time, so they lag the live figure
            // while a chunk is still unverified.
            _progress.Report(new SftpTransferProgress(_displayName, _owner._logicalVerifiedBytes, _expectedBytes,
                _owner._logicalVerifiedBytes, attemptProcessed, _owner._retransmittedBytes,
                null, null, null, null, null, null, live));
        }
    }
}
