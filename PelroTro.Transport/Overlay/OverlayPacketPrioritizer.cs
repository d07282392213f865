using PelroTro.Protocol.Overlay;
using PelroTro.Transport.DataPlane;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Orders one outgoing batch so that latency-sensitive packets (ICMP echo, TCP setup/teardown,
/// pure ACKs, small discovery datagrams) leave before bulk data; order inside a class is kept.
/// </summary>
public static class OverlayPacketPrioritizer
{
    public static IReadOnlyList<OverlayPacketEnvelope> OrderForTransport(IReadOnlyList<OverlayPacketEnvelope> packets)
    {
        // Batches of zero or one packet come back as the same instance, unsorted.
        if (packets.Count < 2)
        {
            return packets;
        }

        // A lower Classify value is sent first, and the original index keeps order within a class.
        // Example: priorities 2, 0, 2, 0 send indices 1, 3, 0, 2.
        return packets
            .Select((packet, index) => (packet, index, priority: UdpPacketPriorityClassifier.Classify(packet.Payload)))
            .OrderBy(item => item.priority)
            .ThenBy(item => item.index)
            .Select(item => item.packet)
            .ToArray();
    }
}
