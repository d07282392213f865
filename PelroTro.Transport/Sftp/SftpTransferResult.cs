namespace PelroTro.Transport.Sftp;

/// <summary>
/// Represents an SftpTransferResult value.
/// </summary>
/// <param name="CompletedFiles">The CompletedFiles value.</param>
/// <param name="SkippedFiles">The SkippedFiles value.</param>
/// <param name="CompletedBytes">The CompletedBytes value.</param>
public sealed record SftpTransferResult(
    int CompletedFiles,
    int SkippedFiles,
    long CompletedBytes = 0)
{
    /// <summary>
    /// Gets logical verified bytes.
    /// </summary>
    public long LogicalVerifiedBytes { get; init; }

    /// <summary>
    /// Gets retransmitted bytes.
    /// </summary>
    public long RetransmittedBytes { get; init; }

    /// <summary>
    /// Gets resume offset.
    /// </summary>
    public long ResumeOffset { get; init; }

    /// <summary>
    /// Gets the final sha256.
    /// </summary>
    public string? FinalSha256 { get; init; }

    /// <summary>
    /// Gets a value indicating whether the transfer was resumed.
    /// </summary>
    public bool Resumed => ResumeOffset > 0;
}
