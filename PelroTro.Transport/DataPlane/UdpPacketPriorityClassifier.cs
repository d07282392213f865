using PelroTro.Core.Routing;

namespace PelroTro.Transport.DataPlane;

public static class UdpPacketPriorityClassifier
{
    public static UdpSendPriority Classify(ReadOnlySpan<byte> packet)
    {
        // Only IPv4 is inspected. Anything shorter than a minimal 20-byte header, or with another
        // version nibble, is sent as ordinary data.
        if (packet.Length < 20 || packet[0] >> 4 != 4) return UdpSendPriority.Data;
        var ihl = (packet[0] & 0x0F) * 4;
        // IHL counts 32-bit words, so 0x45 gives 5 * 4 = 20 bytes. At least one byte must follow
        // the header, because packet[ihl] is read as the ICMP type.
        if (ihl < 20 || packet.Length <= ihl) return UdpSendPriority.Data;

        // ICMP Echo request/reply is a tiny latency sample. Keep it ahead of bulk data.
        if (packet[9] == 1 && (packet[ihl] == 0 || packet[ihl] == 8)) return UdpSendPriority.NetworkCritical;
        TcpSegmentInfo tcp = default;
        if (IpPacketInspector.TryReadTcpSegment(packet, out tcp))
        {
            // Connection setup and teardown segments go ahead of queued bulk frames.
            if (tcp.IsSyn || tcp.IsFin || tcp.IsRst) return UdpSendPriority.NetworkCritical;
            // A pure ACK drains the reverse direction of a full-duplex bulk transfer.
            if (tcp.IsAck && tcp.Payload.Length == 0) return UdpSendPriority.TcpAcknowledgement;
        }

        // Windows uses broadcast/multicast for small discovery/state packets (SMB browser,
        // mDNS, SSDP and NetBIOS name queries). Run them before the captured TCP stream.
        if (packet[9] == 17 && packet.Length <= 512 && IsBroadcastOrMulticast(packet))
            return UdpSendPriority.NetworkCritical;
        return UdpSendPriority.Data;
    }

    private static bool IsBroadcastOrMulticast(ReadOnlySpan<byte> packet)
    {
        var destination = packet[16];
        // 224-239 is the IPv4 multicast range. Any destination whose last octet is 255 also
        // matches, without any subnet mask check.
        return (destination >= 224 && destination <= 239) ||
               (destination == 255 && packet[17] == 255 && packet[18] == 255 && packet[19] == 255) ||
               packet[19] == 255;
    }
}
