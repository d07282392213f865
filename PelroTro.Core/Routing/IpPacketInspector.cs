/*
 * Parses raw IPv4 packets held in spans and builds new ones as byte arrays. The ICMP, TCP and UDP
 * readers first call TryReadIpv4, which checks the version, header length and total length. They
 * then slice the transport part from HeaderLength up to TotalLength, so bytes past the IPv4 total
 * length are ignored, and they return false instead of throwing on malformed input. The builders
 * lay out a 20-byte header with no options and fill the transport header while its checksum field
 * is still zero. They then compute the checksum over the finished bytes and write it in.
 * Multi-byte fields are read and written big-endian by the private helpers.
 */
using System.Buffers.Binary;
using System.Net;

namespace PelroTro.Core.Routing;

/// <summary>
/// Addresses and lengths taken from an IPv4 header; HeaderLength is in bytes (IHL times 4) and
/// TotalLength is the header's own total-length field, already checked to lie between HeaderLength
/// and the buffer length.
/// </summary>
public readonly record struct Ipv4PacketInfo(
    IPAddress Source,
    IPAddress Destination,
    byte Protocol,
    int HeaderLength,
    int TotalLength);

/// <summary>
/// Echo request fields plus a copy of the ICMP data after the 8-byte ICMP header, which
/// CreateIcmpEchoReply echoes back by default.
/// </summary>
public readonly record struct IcmpEchoRequestInfo(
    IPAddress Source,
    IPAddress Destination,
    ushort Identifier,
    ushort SequenceNumber,
    byte[] Payload);

/// <summary>
/// Echo request or reply summary that keeps only the payload length, so no bytes are copied.
/// </summary>
public readonly record struct IcmpEchoInfo(
    IPAddress Source,
    IPAddress Destination,
    bool IsRequest,
    ushort Identifier,
    ushort SequenceNumber,
    int PayloadLength);

public static class IpPacketInspector
{
    public const byte IcmpProtocol = 1;
    public const byte TcpProtocol = 6;
    public const byte UdpProtocol = 17;
    /// <summary>
    /// Bit masks for the TCP flags byte (offset 13 of the TCP header) as passed to CreateTcpPacket
    /// and returned by TryReadTcpSegment.
    /// </summary>
    public const byte TcpFlagFin = 0x01;
    public const byte TcpFlagSyn = 0x02;
    public const byte TcpFlagRst = 0x04;
    public const byte TcpFlagPsh = 0x08;
    public const byte TcpFlagAck = 0x10;

    /// <summary>
    /// A lighter check than TryReadIpv4: it does not validate the total-length field, so it accepts
    /// a packet whose declared length disagrees with the span.
    /// </summary>
    public static bool TryGetIpv4Destination(ReadOnlySpan<byte> packet, out IPAddress destination)
    {
        // IPAddress.None is left in place on every false return.
        destination = IPAddress.None;

        if (packet.Length < 20)
        {
            return false;
        }

        // Only IPv4 is parsed.
        var version = packet[0] >> 4;
        if (version != 4)
        {
            return false;
        }

        // The low nibble counts 32-bit words, e.g. first byte 0x45 gives version 4 and 5 * 4 = 20
        // header bytes, and 0x46 gives 24.
        var ihl = (packet[0] & 0x0F) * 4;
        if (ihl < 20 || packet.Length < ihl)
        {
            return false;
        }

        Span<byte> addr = stackalloc byte[4];
        packet.Slice(16, 4).CopyTo(addr);
        destination = new IPAddress(addr);
        return true;
    }

    public static bool TryReadIpv4(ReadOnlySpan<byte> packet, out Ipv4PacketInfo info)
    {
        info = default;

        if (packet.Length < 20)
        {
            return false;
        }

        var version = packet[0] >> 4;
        if (version != 4)
        {
            return false;
        }

        var ihl = (packet[0] & 0x0F) * 4;
        if (ihl < 20 || packet.Length < ihl)
        {
            return false;
        }

        // Big-endian total length; a packet whose span is longer than this (e.g. padded) is
        // accepted, but a shorter one is rejected.
        var totalLength = (packet[2] << 8) | packet[3];
        if (totalLength < ihl || totalLength > packet.Length)
        {
            return false;
        }

        Span<byte> src = stackalloc byte[4];
        Span<byte> dst = stackalloc byte[4];
        packet.Slice(12, 4).CopyTo(src);
        packet.Slice(16, 4).CopyTo(dst);

        info = new Ipv4PacketInfo(
            new IPAddress(src),
            new IPAddress(dst),
            packet[9],
            ihl,
            totalLength);
        return true;
    }

    public static bool TryReadIcmpEchoRequest(ReadOnlySpan<byte> packet, out IcmpEchoRequestInfo request)
    {
        request = default;

        if (!TryReadIpv4(packet, out var ipv4) || ipv4.Protocol != IcmpProtocol)
        {
            return false;
        }

        // The slice is bounded by TotalLength, so trailing padding never counts as ICMP data.
        var icmp = packet.Slice(ipv4.HeaderLength, ipv4.TotalLength - ipv4.HeaderLength);
        // Type 8 with code 0 is an echo request; the 8 header bytes are type, code, checksum,
        // identifier and sequence number. The checksum is not verified.
        if (icmp.Length < 8 || icmp[0] != 8 || icmp[1] != 0)
        {
            return false;
        }

        var identifier = (ushort)((icmp[4] << 8) | icmp[5]);
        var sequenceNumber = (ushort)((icmp[6] << 8) | icmp[7]);

        request = new IcmpEchoRequestInfo(
            ipv4.Source,
            ipv4.Destination,
            identifier,
            sequenceNumber,
            icmp.Slice(8).ToArray());
        return true;
    }

    public static bool TryReadIcmpEcho(ReadOnlySpan<byte> packet, out IcmpEchoInfo echo)
    {
        echo = default;

        if (!TryReadIpv4(packet, out var ipv4) || ipv4.Protocol != IcmpProtocol)
        {
            return false;
        }

        var icmp = packet.Slice(ipv4.HeaderLength, ipv4.TotalLength - ipv4.HeaderLength);
        // Accepts type 0 (reply) or 8 (request), both with code 0.
        if (icmp.Length < 8 || icmp[1] != 0 || (icmp[0] != 0 && icmp[0] != 8))
        {
            return false;
        }

        echo = new IcmpEchoInfo(
            ipv4.Source,
            ipv4.Destination,
            IsRequest: icmp[0] == 8,
            Identifier: (ushort)((icmp[4] << 8) | icmp[5]),
            SequenceNumber: (ushort)((icmp[6] << 8) | icmp[7]),
            PayloadLength: icmp.Length - 8);
        return true;
    }

    public static bool TryReadTcpSegment(ReadOnlySpan<byte> packet, out TcpSegmentInfo segment)
    {
        segment = default;

        if (!TryReadIpv4(packet, out var ipv4) || ipv4.Protocol != TcpProtocol)
        {
            return false;
        }

        var tcp = packet.Slice(ipv4.HeaderLength, ipv4.TotalLength - ipv4.HeaderLength);
        if (tcp.Length < 20)
        {
            return false;
        }

        // The upper nibble of byte 12 gives the TCP header length in 32-bit words, e.g. 0x50 gives
        // 20 and 0x80 gives 32. Options between byte 20 and dataOffset are skipped, not returned.
        var dataOffset = (tcp[12] >> 4) * 4;
        if (dataOffset < 20 || tcp.Length < dataOffset)
        {
            return false;
        }

        segment = new TcpSegmentInfo(
            ipv4.Source,
            ipv4.Destination,
            ReadUInt16(tcp, 0),
            ReadUInt16(tcp, 2),
            ReadUInt32(tcp, 4),
            ReadUInt32(tcp, 8),
            tcp[13],
            ReadUInt16(tcp, 14),
            tcp.Slice(dataOffset).ToArray());
        return true;
    }

    public static bool TryReadUdpDatagram(ReadOnlySpan<byte> packet, out UdpDatagramInfo datagram)
    {
        datagram = default;

        if (!TryReadIpv4(packet, out var ipv4) || ipv4.Protocol != UdpProtocol)
        {
            return false;
        }

        var udp = packet.Slice(ipv4.HeaderLength, ipv4.TotalLength - ipv4.HeaderLength);
        if (udp.Length < 8)
        {
            return false;
        }

        // The UDP length field covers its own 8-byte header, so the payload is the next length - 8
        // bytes; any bytes beyond it inside the IPv4 packet are dropped.
        var length = ReadUInt16(udp, 4);
        if (length < 8 || length > udp.Length)
        {
            return false;
        }

        datagram = new UdpDatagramInfo(
            ipv4.Source,
            ipv4.Destination,
            ReadUInt16(udp, 0),
            ReadUInt16(udp, 2),
            udp.Slice(8, length - 8).ToArray());
        return true;
    }

    /// <summary>
    /// Throws ArgumentException unless the input parses as an echo request. The reply swaps source
    /// and destination and keeps the identifier and sequence number so the sender can match it.
    /// </summary>
    public static byte[] CreateIcmpEchoReply(byte[] requestPacket, byte[]? replyPayload = null)
    {
        if (!TryReadIcmpEchoRequest(requestPacket, out var request))
        {
            throw new ArgumentException("Packet is not an IPv4 ICMP echo request.", nameof(requestPacket));
        }

        var payload = replyPayload ?? request.Payload;
        var totalLength = 20 + 8 + payload.Length;
        var packet = new byte[totalLength];

        // Version 4 with a 20-byte header; identification, flags and fragment offset are zero and
        // TTL is 64, the same values CreateIpv4Header writes.
        packet[0] = 0x45;
        packet[1] = 0;
        WriteUInt16(packet, 2, (ushort)totalLength);
        WriteUInt16(packet, 4, 0);
        WriteUInt16(packet, 6, 0);
        packet[8] = 64;
        packet[9] = IcmpProtocol;
        request.Destination.GetAddressBytes().CopyTo(packet, 12);
        request.Source.GetAddressBytes().CopyTo(packet, 16);
        // The header checksum covers only the first 20 bytes. It is computed while its own field
        // is still zero from array creation.
        WriteUInt16(packet, 10, ComputeChecksum(packet.AsSpan(0, 20)));

        const int icmp = 20;
        packet[icmp] = 0;       // Echo reply.
        packet[icmp + 1] = 0;
        WriteUInt16(packet, icmp + 4, request.Identifier);
        WriteUInt16(packet, icmp + 6, request.SequenceNumber);
        payload.CopyTo(packet, icmp + 8);
        // ICMP has no pseudo-header, so the checksum covers the ICMP header and payload only, with
        // the checksum field still zero.
        WriteUInt16(packet, icmp + 2, ComputeChecksum(packet.AsSpan(icmp)));

        return packet;
    }

    public static byte[] CreateTcpPacket(
        IPAddress source,
        IPAddress destination,
        ushort sourcePort,
        ushort destinationPort,
        uint sequenceNumber,
        uint acknowledgementNumber,
        byte flags,
        byte[]? payload = null,
        ushort windowSize = 64240)
    {
        payload ??= [];
        var tcpLength = 20 + payload.Length;
        var packet = CreateIpv4Header(source, destination, TcpProtocol, 20 + tcpLength);
        const int tcp = 20;

        WriteUInt16(packet, tcp, sourcePort);
        WriteUInt16(packet, tcp + 2, destinationPort);
        WriteUInt32(packet, tcp + 4, sequenceNumber);
        WriteUInt32(packet, tcp + 8, acknowledgementNumber);
        // Matches the parser's (tcp[12] >> 4) * 4: no options are written, so data starts right
        // after 20 bytes.
        packet[tcp + 12] = 0x50; // Data offset: 5 32-bit words.
        packet[tcp + 13] = flags;
        WriteUInt16(packet, tcp + 14, windowSize);
        // The checksum and urgent pointer start at zero. The checksum sums its own field, so it
        // must read as zero when ComputeTransportChecksum runs.
        WriteUInt16(packet, tcp + 16, 0);
        WriteUInt16(packet, tcp + 18, 0);
        payload.CopyTo(packet, tcp + 20);
        WriteUInt16(packet, tcp + 16, ComputeTransportChecksum(source, destination, TcpProtocol, packet.AsSpan(tcp)));

        return packet;
    }

    public static byte[] CreateUdpPacket(
        IPAddress source,
        IPAddress destination,
        ushort sourcePort,
        ushort destinationPort,
        byte[] payload)
    {
        var udpLength = 8 + payload.Length;
        var totalLength = 20 + udpLength;
        var packet = CreateIpv4Header(source, destination, UdpProtocol, totalLength);
        const int udp = 20;

        WriteUInt16(packet, udp, sourcePort);
        WriteUInt16(packet, udp + 2, destinationPort);
        WriteUInt16(packet, udp + 4, (ushort)udpLength);
        // The UDP checksum field is zeroed before summing for the same reason as in the TCP
        // builder.
        WriteUInt16(packet, udp + 6, 0);
        payload.CopyTo(packet, udp + 8);
        WriteUInt16(packet, udp + 6, ComputeTransportChecksum(source, destination, UdpProtocol, packet.AsSpan(udp)));

        return packet;
    }

    /// <summary>
    /// Returns an array already sized for the whole packet with only the IPv4 header filled in,
    /// leaving bytes from 20 onward for the caller.
    /// </summary>
    private static byte[] CreateIpv4Header(IPAddress source, IPAddress destination, byte protocol, int totalLength)
    {
        var packet = new byte[totalLength];
        packet[0] = 0x45;
        packet[1] = 0;
        WriteUInt16(packet, 2, (ushort)totalLength);
        WriteUInt16(packet, 4, 0);
        WriteUInt16(packet, 6, 0);
        packet[8] = 64;
        packet[9] = protocol;
        // GetAddressBytes must yield 4 bytes here. A 16-byte IPv6 address would not fit the 4-byte
        // slot and would overrun into the destination field.
        source.GetAddressBytes().CopyTo(packet, 12);
        destination.GetAddressBytes().CopyTo(packet, 16);
        WriteUInt16(packet, 10, ComputeChecksum(packet.AsSpan(0, 20)));
        return packet;
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> buffer, int offset) =>
        (ushort)((buffer[offset] << 8) | buffer[offset + 1]);

    private static uint ReadUInt32(ReadOnlySpan<byte> buffer, int offset) =>
        ((uint)buffer[offset] << 24) |
        ((uint)buffer[offset + 1] << 16) |
        ((uint)buffer[offset + 2] << 8) |
        buffer[offset + 3];

    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value >> 8);
        buffer[offset + 1] = (byte)value;
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Prepends the 12-byte pseudo-header (source, destination, a zero byte, the protocol and the
    /// segment length) to the sum, as TCP and UDP require.
    /// </summary>
    private static ushort ComputeTransportChecksum(
        IPAddress source,
        IPAddress destination,
        byte protocol,
        ReadOnlySpan<byte> segment)
    {
        var pseudo = new byte[12];
        source.GetAddressBytes().CopyTo(pseudo, 0);
        destination.GetAddressBytes().CopyTo(pseudo, 4);
        pseudo[8] = 0;
        pseudo[9] = protocol;
        WriteUInt16(pseudo, 10, (ushort)segment.Length);

        var sum = SumWords(pseudo) + SumWords(segment);
        // Folds carries back into the low 16 bits until none remain, e.g. 0x12345 becomes 0x2345 +
        // 0x1 = 0x2346. The result is complemented to 0xDCB9.
        while ((sum >> 16) != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (ushort)~sum;
    }

    private static ushort ComputeChecksum(ReadOnlySpan<byte> data)
    {
        var sum = SumWords(data);
        while ((sum >> 16) != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (ushort)~sum;
    }

    /// <summary>
    /// Adds big-endian 16-bit words into a 32-bit sum; an odd final byte is treated as the high
    /// byte of a word padded with zero.
    /// </summary>
    private static uint SumWords(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        var index = 0;

        while (index + 1 < data.Length)
        {
            sum += (uint)((data[index] << 8) | data[index + 1]);
            index += 2;
        }

        if (index < data.Length)
        {
            sum += (uint)(data[index] << 8);
        }

        return sum;
    }
}
