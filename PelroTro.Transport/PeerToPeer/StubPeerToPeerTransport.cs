using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.PeerToPeer;

/// <summary>
/// Прямое соединение peer-to-peer в продукте не реализовано: подготовка всегда отвечает
/// «недоступно» (false), и вызывающий остаётся на overlay-туннеле через сервер.
/// </summary>
public sealed class StubPeerToPeerTransport : IPeerToPeerTransport
{
    private readonly ILogger<StubPeerToPeerTransport>? _logger;

    public StubPeerToPeerTransport(ILogger<StubPeerToPeerTransport>? logger = null)
    {
        _logger = logger;
    }

    public Task<bool> TryPrepareAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before answering, so a cancelled caller gets
        // OperationCanceledException rather than false.
        cancellationToken.ThrowIfCancellationRequested();
        _logger?.LogDebug("Peer-to-peer transport is not available. SessionId={SessionId}", sessionId);
        return Task.FromResult(false);
    }
}
