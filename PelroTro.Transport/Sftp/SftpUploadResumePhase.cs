namespace PelroTro.Transport.Sftp;

/// <summary>
/// Identifies the durable phase of an SFTP upload resume marker.
/// </summary>
public enum SftpUploadResumePhase
{
    /// <summary>
    /// Marker creation or byte transfer was not yet recorded as durably verified.
    /// </summary>
    Transferring,

    /// <summary>
    /// Remote byte access was closed and the final remote file length had been validated.
    /// </summary>
    Verifying,

    /// <summary>
    /// Local completion was durably recorded before the temporary file was promoted.
    /// </summary>
    Committing
}
