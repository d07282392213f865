/*
 * Contract for overlay packet transports: send one or many envelopes, and fetch the envelopes that
 * match a session, gateway and direction.
 */
using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

public interface IPacketTunnelTransport
{
    Task SendAsync(OverlayPacketEnvelope packet, CancellationToken cancellationToken = default);

    Task SendBatchAsync(
        IReadOnlyList<OverlayPacketEnvelope> packets,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveAsync(
        Guid sessionId,
        string gatewayId,
        OverlayPacketDirection direction,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body does nothing, so implementations without per-session state need not
    /// override it.
    /// </summary>
    Task CloseSessionAsync(
        Guid sessionId,
        string gatewayId,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
