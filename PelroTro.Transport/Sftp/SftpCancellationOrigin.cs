namespace PelroTro.Transport.Sftp;

/// <summary>
/// Identifies the owner of an SFTP cancellation request.
/// </summary>
public enum SftpCancellationOrigin
{
    /// <summary>
    /// The cancellation origin was not recorded by an older caller.
    /// </summary>
    Unknown,

    /// <summary>
    /// The user explicitly canceled the active SFTP operation.
    /// </summary>
    UserCancel,

    /// <summary>
    /// Channel shutdown or disposal canceled the operation.
    /// </summary>
    ChannelLifetime
}
