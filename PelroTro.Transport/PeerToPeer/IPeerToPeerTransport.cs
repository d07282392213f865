/*
 * Contract for preparing a peer-to-peer path for a session; the bool reports success.
 */
namespace PelroTro.Transport.PeerToPeer;

public interface IPeerToPeerTransport
{
    Task<bool> TryPrepareAsync(Guid sessionId, CancellationToken cancellationToken = default);
}
