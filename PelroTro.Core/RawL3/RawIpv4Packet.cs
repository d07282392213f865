/*
 * Parses, rewrites and re-checksums IPv4 packets carrying TCP, UDP or ICMP echo, working directly
 * on spans of the caller's buffer. TryParse validates the headers and yields a view of offsets,
 * addresses and ports. RewriteSource and RewriteDestination use that view to patch one address and
 * one port or echo identifier in place, then call RecalculateChecksums. InternetChecksum supplies
 * the ones'-complement sum used for the IP header, for ICMP and for the TCP/UDP pseudo-header
 * checksums. A view only describes the buffer it was parsed from.
 */
using System;
using System.Buffers.Binary;
using System.Net;

namespace PelroTro.Core.RawL3;

public static class RawIpv4Packet
{
    public static bool TryParse(ReadOnlySpan<byte> packet, out RawIpv4PacketView view, out RawPacketParseError error)
    {
        view = default;
        error = RawPacketParseError.None;

        // 20 bytes is the minimum IPv4 header; shorter input cannot hold the fixed fields read
        // below.
        if (packet.Length < 20)
        {
            error = RawPacketParseError.TooShort;
            return false;
        }

        var version = packet[0] >> 4;
        if (version != 4)
        {
            error = RawPacketParseError.NotIpv4;
            return false;
        }

        // The low nibble of byte 0 counts 32-bit words: 0x45 gives version 4 and 5 × 4 = 20 bytes,
        // and the largest nibble, 15, gives 60.
        var headerLength = (packet[0] & 0x0F) * 4;
        if (headerLength < 20 || headerLength > 60 || packet.Length < headerLength)
        {
            error = RawPacketParseError.InvalidHeaderLength;
            return false;
        }

        var totalLength = BinaryPrimitives.ReadUInt16BigEndian(packet[2..4]);
        // The total length comes from the header, so trailing bytes past it are accepted and later
        // ignored, while a claimed length longer than the buffer is rejected.
        if (totalLength < headerLength || totalLength > packet.Length)
        {
            error = RawPacketParseError.InvalidTotalLength;
            return false;
        }

        var flagsAndFragment = BinaryPrimitives.ReadUInt16BigEndian(packet[6..8]);
        // Mask 0x3FFF keeps the more-fragments flag and the 13-bit offset but drops
        // don't-fragment. So 0x4000 passes, while 0x2000 or any nonzero offset fails.
        if ((flagsAndFragment & 0x3FFF) != 0)
        {
            error = RawPacketParseError.FragmentedIpv4NotSupported;
            return false;
        }

        var protocol = (RawIpProtocol)packet[9];
        if (protocol is not RawIpProtocol.Icmp and not RawIpProtocol.Tcp and not RawIpProtocol.Udp)
        {
            error = RawPacketParseError.UnsupportedProtocol;
            return false;
        }

        // The transport slice ends at totalLength, not at the buffer end; its length is what the
        // view records and what the checksums cover.
        var transport = packet[headerLength..totalLength];
        ushort sourcePort = 0;
        ushort destinationPort = 0;
        byte tcpFlags = 0;
        byte icmpType = 0;

        switch (protocol)
        {
            // Guarded cases come first, so the unguarded case for the same protocol runs only once
            // its minimal header (20 bytes for TCP, 8 for UDP) is known to fit.
            case RawIpProtocol.Tcp when transport.Length < 20:
                error = RawPacketParseError.InvalidTransportHeader;
                return false;
            case RawIpProtocol.Tcp:
                // The data offset is the high nibble of byte 12, in 32-bit words: 0x50 gives 20
                // bytes and 0x80 gives 32.
                var tcpHeaderLength = (transport[12] >> 4) * 4;
                if (tcpHeaderLength < 20 || tcpHeaderLength > transport.Length)
                {
                    error = RawPacketParseError.InvalidTransportHeader;
                    return false;
                }

                sourcePort = BinaryPrimitives.ReadUInt16BigEndian(transport[0..2]);
                destinationPort = BinaryPrimitives.ReadUInt16BigEndian(transport[2..4]);
                tcpFlags = transport[13];
                break;
            case RawIpProtocol.Udp when transport.Length < 8:
                error = RawPacketParseError.InvalidTransportHeader;
                return false;
            case RawIpProtocol.Udp:
                var udpLength = BinaryPrimitives.ReadUInt16BigEndian(transport[4..6]);
                // The UDP length field may be shorter than the slice but not longer.
                if (udpLength < 8 || udpLength > transport.Length)
                {
                    error = RawPacketParseError.InvalidTransportHeader;
                    return false;
                }

                sourcePort = BinaryPrimitives.ReadUInt16BigEndian(transport[0..2]);
                destinationPort = BinaryPrimitives.ReadUInt16BigEndian(transport[2..4]);
                break;
            // Only code 0 with type 0 or 8 (echo reply or request) is accepted, since those carry
            // the identifier read below.
            case RawIpProtocol.Icmp when transport.Length < 8 || transport[1] != 0 || transport[0] is not (0 or 8):
                error = RawPacketParseError.UnsupportedIcmp;
                return false;
            case RawIpProtocol.Icmp:
                icmpType = transport[0];
                // The echo identifier at bytes 4..6 goes in the source-port slot; the destination
                // port stays 0 for ICMP.
                sourcePort = BinaryPrimitives.ReadUInt16BigEndian(transport[4..6]);
                break;
        }

        // Transport data starts right after the IP header, so the header length also serves as the
        // transport offset, and the transport length is totalLength minus headerLength.
        view = new RawIpv4PacketView(
            ReadAddress(packet[12..16]),
            ReadAddress(packet[16..20]),
            protocol,
            headerLength,
            totalLength,
            headerLength,
            totalLength - headerLength,
            sourcePort,
            destinationPort,
            tcpFlags,
            icmpType);
        return true;
    }

    /// <summary>
    /// Changes the source address and, for TCP/UDP, the source port or, for ICMP, the echo
    /// identifier. It returns false before touching ports or checksums when the address cannot be
    /// written as four bytes, as with an IPv6 address.
    /// </summary>
    public static bool RewriteSource(
        Span<byte> packet,
        RawIpv4PacketView view,
        IPAddress translatedAddress,
        ushort translatedPortOrIdentifier)
    {
        if (!TryWriteAddress(packet[12..16], translatedAddress))
        {
            return false;
        }

        var transport = packet[view.TransportOffset..(view.TransportOffset + view.TransportLength)];
        if (view.Protocol is RawIpProtocol.Tcp or RawIpProtocol.Udp)
        {
            BinaryPrimitives.WriteUInt16BigEndian(transport[0..2], translatedPortOrIdentifier);
        }
        else
        {
            BinaryPrimitives.WriteUInt16BigEndian(transport[4..6], translatedPortOrIdentifier);
        }

        RecalculateChecksums(packet, view);
        return true;
    }

    /// <summary>
    /// Mirrors RewriteSource on the destination side; ICMP again uses the identifier field, because
    /// echo has no port.
    /// </summary>
    public static bool RewriteDestination(
        Span<byte> packet,
        RawIpv4PacketView view,
        IPAddress originalAddress,
        ushort originalPortOrIdentifier)
    {
        if (!TryWriteAddress(packet[16..20], originalAddress))
        {
            return false;
        }

        var transport = packet[view.TransportOffset..(view.TransportOffset + view.TransportLength)];
        if (view.Protocol is RawIpProtocol.Tcp or RawIpProtocol.Udp)
        {
            BinaryPrimitives.WriteUInt16BigEndian(transport[2..4], originalPortOrIdentifier);
        }
        else
        {
            BinaryPrimitives.WriteUInt16BigEndian(transport[4..6], originalPortOrIdentifier);
        }

        RecalculateChecksums(packet, view);
        return true;
    }

    /// <summary>
    /// Must run after every field change, since all three checksums cover the rewritten addresses,
    /// TCP and UDP through the pseudo-header.
    /// </summary>
    public static void RecalculateChecksums(Span<byte> packet, RawIpv4PacketView view)
    {
        var header = packet[..view.HeaderLength];
        // The checksum field is zeroed before summing so that its stale value does not feed into
        // the new result.
        BinaryPrimitives.WriteUInt16BigEndian(header[10..12], 0);
        BinaryPrimitives.WriteUInt16BigEndian(header[10..12], InternetChecksum.Compute(header));

        var transport = packet[view.TransportOffset..(view.TransportOffset + view.TransportLength)];
        switch (view.Protocol)
        {
            case RawIpProtocol.Tcp:
                BinaryPrimitives.WriteUInt16BigEndian(transport[16..18], 0);
                BinaryPrimitives.WriteUInt16BigEndian(
                    transport[16..18],
                    InternetChecksum.ComputeTransport(
                        packet[12..16],
                        packet[16..20],
                        (byte)view.Protocol,
                        transport));
                break;
            case RawIpProtocol.Udp:
                BinaryPrimitives.WriteUInt16BigEndian(transport[6..8], 0);
                var udpChecksum = InternetChecksum.ComputeTransport(
                    packet[12..16],
                    packet[16..20],
                    (byte)view.Protocol,
                    transport);
                // In UDP a zero checksum means none was sent, so a computed 0 is written as
                // 0xFFFF, its ones'-complement equivalent.
                BinaryPrimitives.WriteUInt16BigEndian(transport[6..8], udpChecksum == 0 ? (ushort)0xFFFF : udpChecksum);
                break;
            case RawIpProtocol.Icmp:
                BinaryPrimitives.WriteUInt16BigEndian(transport[2..4], 0);
                // ICMP has no pseudo-header, so its checksum covers only the ICMP message.
                BinaryPrimitives.WriteUInt16BigEndian(transport[2..4], InternetChecksum.Compute(transport));
                break;
        }
    }

    private static IPAddress ReadAddress(ReadOnlySpan<byte> bytes) => new(bytes);

    private static bool TryWriteAddress(Span<byte> destination, IPAddress address)
    {
        // Requiring exactly four written bytes limits targets to IPv4 addresses.
        return address.TryWriteBytes(destination, out var written) && written == 4;
    }
}

public static class InternetChecksum
{
    public static ushort Compute(ReadOnlySpan<byte> data) => Finish(Sum(data));

    /// <summary>
    /// Summing data that already holds a correct checksum yields 0, so no separate comparison is
    /// needed.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> data) => Compute(data) == 0;

    public static ushort ComputeTransport(
        ReadOnlySpan<byte> sourceAddress,
        ReadOnlySpan<byte> destinationAddress,
        byte protocol,
        ReadOnlySpan<byte> transport)
    {
        // The pseudo-header adds both addresses, the protocol number and the transport length. For
        // example, UDP (17) with a 28-byte segment adds 17 + 28 on top of the address words.
        var sum = Sum(sourceAddress) + Sum(destinationAddress) + protocol + (uint)transport.Length + Sum(transport);
        return Finish(sum);
    }

    private static uint Sum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        var i = 0;
        // Bytes are read as big-endian 16-bit words. A uint holds the unfolded total, because a
        // 65,535-byte input has fewer than 32,768 words of at most 0xFFFF each.
        for (; i + 1 < data.Length; i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(data[i..(i + 2)]);
        }

        if (i < data.Length)
        {
            // An odd trailing byte counts as the high byte of a zero-padded word, so 0xAB adds
            // 0xAB00.
            sum += (uint)data[i] << 8;
        }

        return sum;
    }

    private static ushort Finish(uint sum)
    {
        // Carries above bit 16 are folded back in, and the loop repeats because a fold can carry
        // again. For example, 0x1FFFE becomes 0xFFFF, whose complement is 0.
        while ((sum >> 16) != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (ushort)~sum;
    }
}
