/*
 * Attributes an SFTP cancellation to the caller, the channel lifetime or neither, checked in that
 * order.
 */
namespace PelroTro.Transport.Sftp;

public static class SftpCancellationClassifier
{
    public static SftpCancellationOrigin Classify(CancellationToken caller, CancellationToken channelLifetime)
    {
        // If both tokens are cancelled, the result is still UserCancel.
        if (caller.IsCancellationRequested) return SftpCancellationOrigin.UserCancel;
        if (channelLifetime.IsCancellationRequested) return SftpCancellationOrigin.ChannelLifetime;
        return SftpCancellationOrigin.Unknown;
    }
}
