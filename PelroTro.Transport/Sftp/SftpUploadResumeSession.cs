using System.Diagnostics;
using System.Security.Cryptography;
using PelroTro.Diagnostics.Diagnostics;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PelroTro.Transport.Sftp;

/// <summary>
/// One logical upload of one regular file that may span several physical SFTP channels. Bytes go to a
/// remote partial named after the operation; only the checkpoint-aligned prefix the server acknowledged
/// counts as verified. A later generation re-reads the last verified checkpoint from the remote partial,
/// compares it with the unchanged local source and continues from there; the partial is renamed onto the
/// destination only after its final length was validated.
/// </summary>
public sealed class SftpUploadResumeSession
{
    /// <summary>
    /// The chunk size is shared with the download session. The constructor accepts only the sizes
    /// listed in BenchmarkChunkSizes.
    /// </summary>
    public const int DefaultChunkSize = SftpDownloadResumeSession.DefaultChunkSize;
    private const int HashBufferSize = 1024 * 1024;
    private SourceIdentity? _source;
    private string? _targetPath;
    private string? _partialPath;
    private bool _overwrite;
    private bool _committed;
    private bool _cancelled;
    private int _generation;
    /// <summary>
    /// Read and written through Volatile, because Observe updates it from progress reports while
    /// other members read it.
    /// </summary>
    private long _logicalVerifiedBytes;
    private long _retransmittedBytes;
    private long _attemptEnd;

    public SftpUploadResumeSession(Guid transferOperationId, int chunkSize = DefaultChunkSize)
    {
        if (transferOperationId == Guid.Empty)
            throw new ArgumentException("A transfer operation is required.", nameof(transferOperationId));
        if (!SftpDownloadResumeSession.BenchmarkChunkSizes.Contains(chunkSize))
            throw new ArgumentOutOfRangeException(nameof(chunkSize), "Use an evidence-benchmarked checkpoint chunk size.");
        TransferOperationId = transferOperationId;
        ChunkSize = chunkSize;
    }

    public Guid TransferOperationId { get; }
    public int ChunkSize { get; }
    public bool IsInitialized => _source is not null;
    public bool Overwrite => _overwrite;
    public string? TargetPath => _targetPath;
    public int ResumeGeneration => _generation;
    public long LogicalVerifiedBytes => Volatile.Read(ref _logicalVerifiedBytes);
    public long RetransmittedBytes => _retransmittedBytes;
    /// <summary>
    /// Ceiling division. With 4 MiB chunks, 5 MiB verified gives 2 checkpoints and 0 bytes gives 0.
    /// </summary>
    public int CheckpointCount => (int)((LogicalVerifiedBytes + ChunkSize - 1) / ChunkSize);
    internal string? PartialPath => _partialPath;
    internal bool IsCommitted => _committed;

    /// <summary>
    /// Один вызов представляет одно физическое поколение канала. Неподтверждённый хвост прошлой попытки
    /// передаётся заново и учитывается как повторно переданный.
    /// </summary>
    internal async Task<SftpUploadResumeOutcome> TransferAsync(
        SftpClient client,
        string localPath,
        string targetPath,
        bool overwrite,
        int resumeGeneration,
        IProgress<SftpTransferProgress> progress,
        OperationTrace? trace,
        CancellationToken token,
        Action<SftpUploadResumePhase>? phase = null,
        Action<SftpUploadPipelineSnapshot, Exception>? failed = null,
        Action<Exception>? failedOpenHandle = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(progress);
        // The first call fixes source, target, overwrite and partial path. Later generations must
        // match them.
        InitializeOrValidate(localPath, targetPath, overwrite, resumeGeneration);
        long? remoteLength = null;
        // A missing partial leaves the length null; PlanResume decides whether that is fatal.
        try { remoteLength = (await client.GetAttributesAsync(_partialPath!, token).ConfigureAwait(false)).Size; }
        catch (SftpPathNotFoundException) { }
        var offset = PlanResume(remoteLength);
        // A nonzero offset requires the last verified chunk to match on both sides. At offset zero
        // a leftover partial is deleted so the upload starts clean.
        if (offset > 0)
            await VerifyRemoteCheckpointAsync(client, offset, token).ConfigureAwait(false);
        else if (remoteLength is not null)
            await client.DeleteFileAsync(_partialPath!, token).ConfigureAwait(false);
        trace?.Event("upload.resume.prepared", new
        {
            TransferOperationId,
            VerifiedBytes = offset,
            SourceBytes = _source!.Length,
            ChunkSize,
            ResumeGeneration = _generation,
            RetransmittedBytes = _retransmittedBytes,
            IdentityMethod = "PATH_SIZE_MTIME_LAST_VERIFIED_CHUNK",
            Partial = OperationTrace.OpaqueRef("sftp.upload.partial", _partialPath!)
        });

        var name = Path.GetFileName(_source!.FullPath);
        var observed = new ObservingProgress(this, progress, offset);
        phase?.Invoke(SftpUploadResumePhase.Transferring);
        await using (var input = new FileStream(_source.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            // The opened file must still have the length captured at initialization. Any change
            // forbids continuing.
            if (input.Length != _source.Length)
                throw new SftpSourceChangedException("Исходный файл изменился; продолжение передачи запрещено.");
            if (offset == 0)
                await SftpFileTransfer.UploadResumeStreamAsync(client, input, _partialPath!, name, _source.Length, observed, token,
                    ChunkSize, _retransmittedBytes, null, failedOpenHandle, failed).ConfigureAwait(false);
            else
                await WriteFromOffsetAsync(client, input, offset, name, observed, token, failed, failedOpenHandle).ConfigureAwait(false);
        }

        phase?.Invoke(SftpUploadResumePhase.Verifying);
        var remote = await client.GetAttributesAsync(_partialPath!, token).ConfigureAwait(false);
        // Both the remote size and the acknowledged byte count must equal the source length before
        // the rename.
        if (remote.Size != _source.Length || LogicalVerifiedBytes != _source.Length)
            throw new SftpPartialIntegrityException("Частичная копия на клиенте имеет неверный итоговый размер.");
        // The source identity is re-read so that a change during the upload is caught before
        // commit.
        EnsureSameSource(ReadSource(_source.FullPath));
        string finalHash;
        await using (var verify = new FileStream(_source.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, HashBufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
            finalHash = Convert.ToHexString(await SHA256.HashDataAsync(verify, token).ConfigureAwait(false)).ToLowerInvariant();
        trace?.Event("upload.final-integrity", new { TransferOperationId, SourceBytes = _source.Length, PartialBytes = remote.Size, Checkpoints = CheckpointCount });

        phase?.Invoke(SftpUploadResumePhase.Committing);
        // This is the last cancellation point. After the rename the session is committed and
        // cannot run again.
        token.ThrowIfCancellationRequested();
        // Without overwrite, a destination that appeared mid-transfer blocks the rename instead of
        // being replaced.
        if (!_overwrite && await client.ExistsAsync(_targetPath!, token).ConfigureAwait(false))
            throw new SftpDestinationConflictException("Файл назначения появился во время передачи.");
        client.RenameFile(_partialPath!, _targetPath!, _overwrite);
        _committed = true;
        trace?.Event("upload.atomic-commit", new { TransferOperationId, Success = true, _source.Length });
        // AttemptProcessedBytes counts only this generation's bytes past the resume offset,
        // floored at zero.
        return new SftpUploadResumeOutcome(_source.Length, Math.Max(0, _attemptEnd - offset), _retransmittedBytes, offset, CheckpointCount, finalHash);
    }

    /// <summary>Удаляет частичную копию на клиенте, если передача ещё не зафиксирована.</summary>
    public async Task CancelRemoteAsync(SftpClient client, int resumeGeneration, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(client);
        // If the upload is committed or was never initialized, there is no partial to remove.
        if (_committed || _partialPath is null) return;
        // An older generation may not cancel a transfer that a newer one has taken over.
        if (resumeGeneration < _generation)
            throw new SftpResumeCapabilityException("Отмена относится к устаревшему поколению передачи.");
        // This is set before the delete, so even a failed delete prevents further TransferAsync
        // calls.
        _cancelled = true;
        try { await client.DeleteFileAsync(_partialPath, token).ConfigureAwait(false); }
        catch (SftpPathNotFoundException) { }
    }

    internal void InitializeOrValidate(string localPath, string targetPath, bool overwrite, int resumeGeneration)
    {
        if (_committed) throw new InvalidOperationException("The logical upload has already committed.");
        if (_cancelled) throw new InvalidOperationException("The logical upload was cancelled.");
        // Generations start at 1.
        if (resumeGeneration < 1) throw new ArgumentOutOfRangeException(nameof(resumeGeneration));
        var source = ReadSource(localPath);
        var target = SftpPaths.Normalize(targetPath);
        if (_source is not null)
        {
            // Repeating the current generation is allowed; only older ones are rejected.
            if (resumeGeneration < _generation)
                throw new SftpResumeCapabilityException("Передача уже продолжена более новым поколением канала.");
            if (!string.Equals(_targetPath, target, StringComparison.Ordinal))
                throw new SftpDestinationConflictException("Назначение логической передачи изменилось.");
            EnsureSameSource(source);
            // Overwrite keeps the value from the first call; later values are ignored.
            _generation = resumeGeneration;
            return;
        }
        _source = source;
        _targetPath = target;
        _overwrite = overwrite;
        _generation = resumeGeneration;
        // The partial sits in the target's directory and is named by operation id. Every
        // generation therefore finds the same file, and the commit rename stays within one
        // directory.
        _partialPath = SftpPaths.Join(SftpPaths.Parent(target), $".pelrotro-upload-{TransferOperationId:N}.part");
    }

    /// <summary>
    /// Выбирает позицию продолжения по длине частичной копии на клиенте; байты прошлой попытки
    /// после подтверждённой позиции учитываются как повторно переданные.
    /// </summary>
    internal long PlanResume(long? remotePartialLength)
    {
        var verified = LogicalVerifiedBytes;
        // The tail sent past the last acknowledgement counts as retransmitted. For example, 8 MiB
        // verified with the attempt reaching 11 MiB adds 3 MiB.
        if (_attemptEnd > verified)
            _retransmittedBytes = checked(_retransmittedBytes + _attemptEnd - verified);
        _attemptEnd = verified;
        // With nothing verified the upload restarts from zero, whatever the remote holds.
        if (verified == 0) return 0;
        if (remotePartialLength is null)
            throw new SftpPartialIntegrityException("Частичная копия на клиенте утрачена; продолжение невозможно.");
        // A remote longer than the verified prefix is accepted; the unverified tail gets
        // overwritten.
        if (remotePartialLength < verified)
            throw new SftpPartialIntegrityException("Частичная копия на клиенте короче подтверждённой позиции.");
        return verified;
    }

    internal void Observe(SftpTransferProgress value, long attemptOffset)
    {
        // The verified count only moves forward and never past the reported total.
        if (value.LogicalVerifiedBytes is { } verified && verified > LogicalVerifiedBytes && verified <= value.Total)
            Volatile.Write(ref _logicalVerifiedBytes, verified);
        if (value.AttemptProcessedBytes is { } processed && attemptOffset + processed > _attemptEnd)
            _attemptEnd = attemptOffset + processed;
    }

    private async Task VerifyRemoteCheckpointAsync(SftpClient client, long verified, CancellationToken token)
    {
        // Start of the chunk that holds the last verified byte. With 4 MiB chunks and 10 MiB
        // verified, start is 8 MiB and length is 2 MiB. The caller guarantees verified > 0.
        var start = (verified - 1) / ChunkSize * ChunkSize;
        var length = (int)(verified - start);
        byte[] local;
        await using (var input = new FileStream(_source!.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, HashBufferSize, FileOptions.Asynchronous))
        {
            input.Seek(start, SeekOrigin.Begin);
            local = await HashNextAsync(input, length, token).ConfigureAwait(false);
        }
        await using var remote = await client.OpenAsync(_partialPath!, FileMode.Open, FileAccess.Read, token).ConfigureAwait(false);
        if (!remote.CanSeek || remote.Seek(start, SeekOrigin.Begin) != start)
            throw new SftpResumeCapabilityException("SFTP stream did not accept the verified offset.");
        var written = await HashNextAsync(remote, length, token).ConfigureAwait(false);
        // The hashes are compared in constant time.
        if (!CryptographicOperations.FixedTimeEquals(local, written))
            throw new SftpPartialIntegrityException("Частичная копия на клиенте не совпадает с подтверждённым блоком.");
    }

    private async Task WriteFromOffsetAsync(SftpClient client, Stream input, long offset, string name, IProgress<SftpTransferProgress> progress,
        CancellationToken token, Action<SftpUploadPipelineSnapshot, Exception>? failed, Action<Exception>? failedOpenHandle)
    {
        var length = _source!.Length;
        long processed = 0, acknowledged = 0;
        var opened = false;
        var lastProgress = Stopwatch.GetTimestamp();
        var lastAck = Stopwatch.GetTimestamp();
        // The buffer is capped at 1 MiB even when chunks are larger.
        var buffer = new byte[Math.Min(ChunkSize, 1024 * 1024)];
        progress.Report(new SftpTransferProgress(name, offset, length, offset, 0L, _retransmittedBytes, null, null, null, null, null, null, offset));
        try
        {
            input.Seek(offset, SeekOrigin.Begin);
            await using var remote = await client.OpenAsync(_partialPath!, FileMode.Open, FileAccess.Write, token).ConfigureAwait(false);
            opened = true;
            remote.Seek(offset, SeekOrigin.Begin);
            while (offset + processed < length)
            {
                token.ThrowIfCancellationRequested();
                var position = offset + processed;
                // Reads stop at the next chunk boundary, so a flush lands exactly on each
                // checkpoint. With 4 MiB chunks, position 5 MiB gives a boundary of 8 MiB, or the
                // file length if smaller.
                var checkpointEnd = Math.Min(length, (position / ChunkSize + 1) * ChunkSize);
                var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, checkpointEnd - position)), token).ConfigureAwait(false);
                if (read == 0) throw new SftpSourceChangedException("Исходный файл завершился раньше заявленного размера.");
                await remote.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                processed += read;
                lastProgress = Stopwatch.GetTimestamp();
                if (offset + processed == checkpointEnd)
                {
                    // Only bytes up to a completed flush count as acknowledged.
                    await remote.FlushAsync(token).ConfigureAwait(false);
                    acknowledged = processed;
                    lastAck = Stopwatch.GetTimestamp();
                }
                // The reported position is held below the length, so this loop never reports the
                // total as reached.
                progress.Report(new SftpTransferProgress(name, Math.Min(offset + acknowledged, Math.Max(0, length - 1)), length,
                    offset + acknowledged, processed, _retransmittedBytes, acknowledged, null, null, null, null, null, offset + processed));
            }
        }
        catch (Exception error)
        {
            failed?.Invoke(new SftpUploadPipelineSnapshot(processed, acknowledged, 0, opened,
                Stopwatch.GetElapsedTime(lastProgress).TotalMilliseconds, Stopwatch.GetElapsedTime(lastAck).TotalMilliseconds, 0, 0, 0), error);
            // An open handle with unflushed bytes is reported separately before rethrowing.
            if (opened && processed != acknowledged) failedOpenHandle?.Invoke(error);
            throw;
        }
    }

    private void EnsureSameSource(SourceIdentity current)
    {
        // The path is compared case-insensitively; length and write time must match exactly.
        if (_source is null || !string.Equals(_source.FullPath, current.FullPath, StringComparison.OrdinalIgnoreCase)
            || _source.Length != current.Length || _source.LastWriteTimeUtc != current.LastWriteTimeUtc)
            throw new SftpSourceChangedException("Исходный файл изменился; продолжение передачи запрещено.");
    }

    private static SourceIdentity ReadSource(string localPath)
    {
        var path = Path.GetFullPath(localPath);
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Исходный файл не найден.", path);
        return new SourceIdentity(path, info.Length, info.LastWriteTimeUtc);
    }

    private static async Task<byte[]> HashNextAsync(Stream input, int length, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The buffer is never larger than the block being hashed.
        var buffer = new byte[Math.Min(HashBufferSize, length)];
        var remaining = length;
        while (remaining > 0)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), token).ConfigureAwait(false);
            if (read == 0) throw new SftpPartialIntegrityException("Подтверждённый блок больше недоступен.");
            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }
        return hash.GetHashAndReset();
    }

    private sealed record SourceIdentity(string FullPath, long Length, DateTime LastWriteTimeUtc);

    private sealed class ObservingProgress(SftpUploadResumeSession owner, IProgress<SftpTransferProgress> inner, long attemptOffset) : IProgress<SftpTransferProgress>
    {
        public void Report(SftpTransferProgress value)
        {
            owner.Observe(value, attemptOffset);
            inner.Report(value);
        }
    }
}
