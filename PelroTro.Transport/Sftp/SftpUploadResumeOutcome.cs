namespace PelroTro.Transport.Sftp;

/// <summary>Cost and completion of an upload-resume session.</summary>
public sealed record SftpUploadResumeOutcome(
    long LogicalVerifiedBytes,
    long AttemptProcessedBytes,
    long RetransmittedBytes,
    long ResumeOffset,
    int CheckpointCount,
    string FinalSha256);
