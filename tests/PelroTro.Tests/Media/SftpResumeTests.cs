/*
 * Exercises the SFTP path normaliser and the resumable download and upload sessions against
 * in-memory remote data and a temporary local folder. Download tests give the session two
 * delegates: one returns the remote identity and one opens a stream at a requested offset. A
 * stream that throws after a set byte count simulates a dropped connection, and a second
 * TransferAsync on the same session instance then resumes. Upload tests drive the session by hand:
 * InitializeOrValidate, then Observe to record progress, then PlanResume with the remote partial
 * length. Each test instance gets its own temp folder, which Dispose deletes recursively.
 */
using System.Security.Cryptography;
using PelroTro.Transport.Sftp;
using Xunit;

namespace PelroTro.Tests.Media;

public sealed class SftpResumeTests : IDisposable
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes. Every session below uses this as its checkpoint size, and
    /// the expected offsets are multiples of it.
    /// </summary>
    private const int Chunk = 4 << 20;
    private readonly string _folder = Directory.CreateTempSubdirectory("pelrotro-sftp-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Drive letters are upper-cased and become the first segment. Backslashes and doubled slashes
    /// collapse, a trailing slash is dropped, and empty input maps to the root.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Проекты\отчёт.txt", "/C/Проекты/отчёт.txt")]
    [InlineData("d:/a//b/", "/D/a/b")]
    [InlineData("/c/a", "/C/a")]
    [InlineData("", "/")]
    public void PathIsNormalised(string input, string expected) => Assert.Equal(expected, SftpPaths.Normalize(input));

    /// <summary>
    /// Each input is refused with IOException rather than rewritten: parent or current-directory
    /// segments, a UNC path, a relative path, a colon after the drive segment, a two-letter drive
    /// segment, a reserved device name even with an extension, and a name ending in a dot.
    /// </summary>
    [Theory]
    [InlineData("/C/../Windows")]
    [InlineData("/C/a/./b")]
    [InlineData(@"\\server\share\file")]
    [InlineData("relative/file")]
    [InlineData("/C/a:stream")]
    [InlineData("/CC/file")]
    [InlineData("/C/CON.txt")]
    [InlineData("/C/name.")]
    public void EscapeOrInvalidPathIsRefused(string input) => Assert.Throws<IOException>(() => SftpPaths.Normalize(input));

    [Fact]
    public async Task DownloadResumesFromLastVerifiedCheckpoint()
    {
        // The size is 2 × 4,194,304 + 12,345 = 8,400,953 bytes, so the file spans two full
        // checkpoints plus a short tail.
        var source = RandomNumberGenerator.GetBytes(2 * Chunk + 12345);
        var identity = new SftpRemoteSourceIdentity("/C/data/big.bin", source.Length, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var target = Path.Combine(_folder, "big.bin");
        var session = new SftpDownloadResumeSession(Guid.NewGuid(), Chunk);
        var progress = new Progress<SftpTransferProgress>();

        // The first attempt reads from offset 0 and breaks after 4,194,304 + 1,048,576 bytes. Only
        // the whole first chunk counts as verified, and the target file must not exist yet.
        await Assert.ThrowsAsync<IOException>(() => session.TransferAsync(_ => Task.FromResult(identity),
            (offset, _) => Task.FromResult<Stream>(new FailingStream(source, offset, Chunk + Chunk / 4)),
            target, false, progress, null, CancellationToken.None));
        Assert.Equal(Chunk, session.LogicalVerifiedBytes);
        Assert.False(File.Exists(target));

        // The same session instance is reused. Its open delegate now receives the checkpoint
        // offset, and the stream never breaks because the int.MaxValue budget exceeds the source
        // length.
        var outcome = await session.TransferAsync(_ => Task.FromResult(identity),
            (offset, _) => Task.FromResult<Stream>(new FailingStream(source, offset, int.MaxValue)),
            target, false, progress, null, CancellationToken.None);

        Assert.Equal(source, await File.ReadAllBytesAsync(target));
        // Resume starts at 4,194,304, and the 1,048,576 bytes read past that checkpoint in the
        // failed attempt are reported as retransmitted.
        Assert.Equal((long)Chunk, outcome.ResumeOffset);
        Assert.Equal(Chunk / 4, outcome.RetransmittedBytes);
        // The final hash must equal lowercase hex SHA-256 of the whole source, and no *.part file
        // may remain in the folder afterwards.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant(), outcome.FinalSha256);
        Assert.Empty(Directory.GetFiles(_folder, "*.part"));
    }

    [Theory]
    [InlineData("source-modified")]
    [InlineData("checkpoint-bytes-changed")]
    public async Task DownloadRefusesToResumeChangedSource(string change)
    {
        // One full chunk plus 100 bytes. The first attempt breaks after Chunk + 10 bytes, which
        // leaves exactly one verified checkpoint.
        var source = RandomNumberGenerator.GetBytes(Chunk + 100);
        var identity = new SftpRemoteSourceIdentity("/C/data/f.bin", source.Length, DateTime.UnixEpoch);
        var session = new SftpDownloadResumeSession(Guid.NewGuid(), Chunk);
        var target = Path.Combine(_folder, "f.bin");
        var progress = new Progress<SftpTransferProgress>();
        await Assert.ThrowsAsync<IOException>(() => session.TransferAsync(_ => Task.FromResult(identity),
            (offset, _) => Task.FromResult<Stream>(new FailingStream(source, offset, Chunk + 10)), target, false, progress, null, CancellationToken.None));

        var changed = (byte[])source.Clone();
        // Either the remote write time moves by one second while the bytes stay equal, or byte 10,
        // inside the already verified first chunk, is flipped while path, length and time stay
        // equal. Both cases must raise SftpSourceChangedException and still leave no target file.
        if (change == "source-modified") identity = identity with { LastWriteTimeUtc = DateTime.UnixEpoch.AddSeconds(1) };
        else changed[10] ^= 0xFF;
        await Assert.ThrowsAsync<SftpSourceChangedException>(() => session.TransferAsync(_ => Task.FromResult(identity),
            (offset, _) => Task.FromResult<Stream>(new FailingStream(changed, offset, int.MaxValue)), target, false, progress, null, CancellationToken.None));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void UploadResumeContinuesAtAcknowledgedCheckpoint()
    {
        // Three chunks of zero bytes on disk, uploaded to a path already in normalised /C/...
        // form.
        var local = LocalFile("up.bin", 3 * Chunk);
        var session = new SftpUploadResumeSession(Guid.NewGuid(), Chunk);
        // With no remote partial the plan starts at 0. The partial path lies in the target's
        // remote directory under a dot-prefixed name.
        session.InitializeOrValidate(local, "/C/in/up.bin", overwrite: true, resumeGeneration: 1);
        Assert.Equal(0, session.PlanResume(remotePartialLength: null));
        Assert.Equal("/C/in/up.bin", session.TargetPath);
        Assert.StartsWith("/C/in/.pelrotro-upload-", session.PartialPath);

        // Progress records one verified chunk of 4,194,304 bytes, while the attempt itself had
        // sent 1,000 bytes more.
        session.Observe(new SftpTransferProgress("up.bin", 0, 3 * Chunk, LogicalVerifiedBytes: Chunk, AttemptProcessedBytes: Chunk + 1000), 0);
        // Revalidating with a higher generation is accepted. Overwrite is passed as false here,
        // yet the session still reports true afterwards, so the value from the first
        // initialisation is kept.
        session.InitializeOrValidate(local, "/C/in/up.bin", overwrite: false, resumeGeneration: 2);

        // The remote partial holds Chunk + 500 bytes, but the plan resumes at the acknowledged
        // checkpoint Chunk. Retransmitted bytes come from the observed attempt, (Chunk + 1000) −
        // Chunk = 1000, not from the remote surplus of 500.
        Assert.Equal(Chunk, session.PlanResume(remotePartialLength: Chunk + 500));
        Assert.Equal(1000, session.RetransmittedBytes);
        Assert.True(session.Overwrite);
    }

    [Theory]
    [InlineData("partial-lost")]
    [InlineData("partial-short")]
    [InlineData("source-modified")]
    [InlineData("other-target")]
    [InlineData("stale-generation")]
    public void UploadResumeIsRefused(string fault)
    {
        // The session is set at generation 2, with a checkpoint of one chunk against a file of
        // Chunk + 10 bytes.
        var local = LocalFile("up.bin", Chunk + 10);
        var session = new SftpUploadResumeSession(Guid.NewGuid(), Chunk);
        session.InitializeOrValidate(local, "/C/in/up.bin", true, 2);
        session.Observe(new SftpTransferProgress("up.bin", 0, Chunk + 10, LogicalVerifiedBytes: Chunk, AttemptProcessedBytes: Chunk), 0);
        if (fault == "source-modified") File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddMinutes(-5));
        // Each case breaks one resume precondition: no remote partial although a checkpoint
        // exists, a partial one byte shorter than the checkpoint, a different target path, a
        // generation below the recorded one, or, in the default arm, a changed local write time
        // revalidated with generation 3.
        Action resume = fault switch
        {
            "partial-lost" => () => session.PlanResume(null),
            "partial-short" => () => session.PlanResume(Chunk - 1),
            "other-target" => () => session.InitializeOrValidate(local, "/C/other/up.bin", true, 3),
            "stale-generation" => () => session.InitializeOrValidate(local, "/C/in/up.bin", true, 1),
            _ => () => session.InitializeOrValidate(local, "/C/in/up.bin", true, 3)
        };
        // ThrowsAny also accepts exception types derived from IOException.
        Assert.ThrowsAny<IOException>(resume);
    }

    /// <summary>
    /// Creates a zero-filled file of the given length in the test folder and returns its full path.
    /// </summary>
    private string LocalFile(string name, int length)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    /// <summary>Seekable view of the remote bytes that breaks the connection after a number of bytes read.</summary>
    private sealed class FailingStream : MemoryStream
    {
        /// <summary>
        /// The byte budget counts only bytes read through this instance, so each reopened stream
        /// gets a fresh budget from its own start offset.
        /// </summary>
        private readonly int _failAfter;
        private int _read;

        /// <summary>
        /// The data is exposed read-only, and reading begins at the offset the session asked for.
        /// </summary>
        public FailingStream(byte[] data, long offset, int failAfter) : base(data, false)
        {
            Position = offset;
            _failAfter = failAfter;
        }

        /// <summary>
        /// Only the Memory-based ReadAsync overload is limited. Each read is trimmed so the running
        /// total never passes _failAfter: with 10 bytes left, a 64 KiB request returns at most 10,
        /// and the next call throws. At the end of the data the base returns 0 without throwing.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (_read >= _failAfter) throw new IOException("Соединение прервано.");
            var count = await base.ReadAsync(buffer[..Math.Min(buffer.Length, _failAfter - _read)], token);
            _read += count;
            return count;
        }
    }
}
