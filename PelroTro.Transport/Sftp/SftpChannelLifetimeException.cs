/*
 * Signals that a physical SFTP channel has ended while the logical transfer may still wait for
 * recovery. It carries the channel id and the failure class, and always reports ChannelLifetime as
 * its cancellation origin.
 */
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Transport.Sftp;

public sealed class SftpChannelLifetimeException : IOException
{
    public SftpChannelLifetimeException(
        string physicalChannelId,
        ResilienceFailureClass failureClass,
        Exception? innerException = null)
        : base("Физический файловый канал завершён; логическая передача может ожидать восстановления.", innerException)
    {
        // A null, empty or whitespace id throws, so every instance carries a non-blank channel id.
        ArgumentException.ThrowIfNullOrWhiteSpace(physicalChannelId);
        PhysicalChannelId = physicalChannelId;
        FailureClass = failureClass;
    }

    public string PhysicalChannelId { get; }
    public ResilienceFailureClass FailureClass { get; }
    public SftpCancellationOrigin CancellationOrigin => SftpCancellationOrigin.ChannelLifetime;
}
