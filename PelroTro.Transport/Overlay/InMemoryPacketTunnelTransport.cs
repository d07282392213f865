/*
 * Keeps overlay packets in one in-process concurrent queue, so senders and receivers in the same
 * process exchange packets without a network. A receive drains the whole queue, returns the
 * packets whose session, gateway (case-insensitive) and direction match, and puts the rest back.
 */
using System.Collections.Concurrent;
using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

public sealed class InMemoryPacketTunnelTransport : IPacketTunnelTransport
{
    private readonly ConcurrentQueue<OverlayPacketEnvelope> _packets = new();

    public Task SendAsync(OverlayPacketEnvelope packet, CancellationToken cancellationToken = default)
    {
        _packets.Enqueue(packet);
        return Task.CompletedTask;
    }

    public Task SendBatchAsync(
        IReadOnlyList<OverlayPacketEnvelope> packets,
        CancellationToken cancellationToken = default)
    {
        foreach (var packet in packets)
        {
            _packets.Enqueue(packet);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveAsync(
        Guid sessionId,
        string gatewayId,
        OverlayPacketDirection direction,
        CancellationToken cancellationToken = default)
    {
        var remaining = new List<OverlayPacketEnvelope>();
        var matched = new List<OverlayPacketEnvelope>();

        // Non-matching packets are absent from the queue until they are re-enqueued below, and
        // they end up behind any packets sent in the meantime; their relative order is kept.
        while (_packets.TryDequeue(out var packet))
        {
            if (packet.SessionId == sessionId &&
                string.Equals(packet.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase) &&
                packet.Direction == direction)
            {
                matched.Add(packet);
            }
            else
            {
                remaining.Add(packet);
            }
        }

        foreach (var item in remaining)
        {
            _packets.Enqueue(item);
        }

        // There is no limit and no waiting: every match is returned at once, and an empty list
        // comes back immediately when nothing matches.
        return Task.FromResult<IReadOnlyList<OverlayPacketEnvelope>>(matched);
    }
}
