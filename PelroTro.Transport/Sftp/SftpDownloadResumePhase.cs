namespace PelroTro.Transport.Sftp;

/// <summary>
/// Identifies the durable phase of an SFTP download resume marker.
/// </summary>
public enum SftpDownloadResumePhase
{
    /// <summary>
    /// Marker creation or byte transfer was not yet recorded as durably verified.
    /// </summary>
    Transferring,

    /// <summary>
    /// Remote byte access was closed and all requested local bytes entered the original write path.
    /// </summary>
    Verifying,

    /// <summary>
    /// Local completion was durably recorded before the temporary file was promoted.
    /// </summary>
    Committing
}
