/*
 * Handlers are called one at a time and each is awaited before the next, so within a call they
 * never run concurrently. An exception from any handler ends the walk and reaches the caller.
 */
namespace PelroTro.Transport.Overlay;

/// <summary>
/// Offers each packet to the ICMP, TCP and UDP LAN handlers in turn; the first that handles it wins.
/// Pending responses of all handlers are drained together.
/// </summary>
public sealed class CompositeGatewayLanPacketHandler : IGatewayLanPacketHandler
{
    private readonly IReadOnlyList<IGatewayLanPacketHandler> _handlers;

    public CompositeGatewayLanPacketHandler(
        IcmpGatewayLanPacketHandler icmpHandler,
        TcpGatewayLanPacketHandler tcpHandler,
        UdpGatewayLanPacketHandler udpHandler)
        : this([icmpHandler, tcpHandler, udpHandler])
    {
    }

    public CompositeGatewayLanPacketHandler(IReadOnlyList<IGatewayLanPacketHandler> handlers)
    {
        // The list reference is kept as given, so its order decides priority. An empty list makes
        // every packet unhandled and every drain empty.
        _handlers = handlers;
    }

    public async Task<GatewayLanPacketResult> TryHandleAsync(
        byte[] packet,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        foreach (var handler in _handlers)
        {
            var result = await handler.TryHandleAsync(packet, sessionId, cancellationToken);
            // Results that are not handled are discarded; only the first handled result is
            // returned.
            if (result.Handled)
            {
                return result;
            }
        }

        return GatewayLanPacketResult.NotHandled;
    }

    public async Task<IReadOnlyList<byte[]>> DrainPendingResponsesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Responses are concatenated in handler order: ICMP, then TCP, then UDP when the
        // three-handler constructor is used.
        var responses = new List<byte[]>();
        foreach (var handler in _handlers)
        {
            responses.AddRange(await handler.DrainPendingResponsesAsync(sessionId, cancellationToken));
        }

        return responses;
    }

    /// <summary>
    /// Every handler is reset in list order, whether or not it handled any packets.
    /// </summary>
    public void ResetState(string reason)
    {
        foreach (var handler in _handlers)
        {
            handler.ResetState(reason);
        }
    }

    public void ResetSession(Guid sessionId, string reason)
    {
        foreach (var handler in _handlers)
        {
            handler.ResetSession(sessionId, reason);
        }
    }
}
