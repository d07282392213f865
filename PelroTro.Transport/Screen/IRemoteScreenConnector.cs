/*
 * Contract for opening a screen channel Stream; the remote variant adds session, channel,
 * operation, generation and attempt identifiers, a resume flag, and release and terminate calls.
 */
using System.IO;

namespace PelroTro.Transport.Screen;

public interface IScreenChannelConnector
{
    Task<Stream> ConnectAsync(CancellationToken cancellationToken);
}

public interface IRemoteScreenChannelConnector : IScreenChannelConnector
{
    string SessionId { get; }

    string ChannelId { get; }

    string ScreenOperationId { get; }

    long Generation { get; }

    string AttemptId { get; }

    bool SupportsResume { get; }

    Task ReleaseCurrentAsync(CancellationToken cancellationToken);

    Task TerminateOperationAsync(CancellationToken cancellationToken);
}
