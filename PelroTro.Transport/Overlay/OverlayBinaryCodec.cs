/*
 * Serializes batches of overlay packet envelopes into one big-endian binary frame and parses them
 * back. A frame starts with a 16-bit packet count. Each packet then holds the session id and
 * gateway id as length-prefixed UTF-8 strings, one direction byte, a 64-bit sequence number, a
 * 64-bit Unix-millisecond timestamp and a length-prefixed payload, with every length prefix a
 * signed 32-bit integer. DecodeBatch walks the same layout with a shared offset and stops or skips
 * entries instead of throwing when lengths run past the buffer.
 */
using System.Buffers.Binary;
using System.Text;
using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

public static class OverlayBinaryCodec
{
    private static readonly DateTimeOffset UnixEpoch = DateTimeOffset.UnixEpoch;

    public static byte[] EncodeBatch(IReadOnlyList<OverlayPacketEnvelope> packets)
    {
        using var stream = new MemoryStream();
        // One 8-byte scratch span is reused by every writer; each writer uses only the prefix it
        // needs.
        Span<byte> buffer = stackalloc byte[8];
        // The count is capped at 65535 and Take uses the same cap, so the header matches the
        // entries written; extra packets are dropped.
        WriteUInt16(stream, buffer, (ushort)Math.Min(packets.Count, ushort.MaxValue));
        foreach (var packet in packets.Take(ushort.MaxValue))
        {
            WriteString(stream, buffer, packet.SessionId.ToString());
            WriteString(stream, buffer, packet.GatewayId);
            stream.WriteByte((byte)packet.Direction);
            WriteInt64(stream, buffer, packet.SequenceNumber);
            WriteInt64(stream, buffer, packet.CreatedAtUtc.ToUnixTimeMilliseconds());
            WriteBytes(stream, buffer, packet.Payload);
        }

        return stream.ToArray();
    }

    public static IReadOnlyList<OverlayPacketEnvelope> DecodeBatch(byte[] bytes)
    {
        if (bytes.Length < 2)
        {
            return Array.Empty<OverlayPacketEnvelope>();
        }

        var offset = 0;
        var count = ReadUInt16(bytes, ref offset);
        var result = new List<OverlayPacketEnvelope>(count);
        // Stops once the offset reaches the end, so a truncated frame yields fewer packets than
        // the header count.
        for (var i = 0; i < count && offset < bytes.Length; i++)
        {
            var sessionId = ReadString(bytes, ref offset);
            var gatewayId = ReadString(bytes, ref offset);
            // Direction, sequence and timestamp need 17 fixed bytes; if fewer remain, decoding
            // ends here.
            if (bytes.Length - offset < 1 + 8 + 8)
            {
                break;
            }

            var direction = bytes[offset++];
            var sequence = ReadInt64(bytes, ref offset);
            var createdAt = ReadInt64(bytes, ref offset);
            var payload = ReadBytes(bytes, ref offset);
            // An unparseable session id skips only this entry; its bytes are already consumed, so
            // the next entry still starts at the right offset.
            if (!Guid.TryParse(sessionId, out var sid))
            {
                continue;
            }

            // Any direction byte other than MasterToGateway is read as GatewayToMaster, and the
            // protocol tag is fixed to overlay.v1.
            result.Add(new OverlayPacketEnvelope(
                sid,
                gatewayId,
                direction == (byte)OverlayPacketDirection.MasterToGateway ? OverlayPacketDirection.MasterToGateway : OverlayPacketDirection.GatewayToMaster,
                sequence,
                payload,
                UnixEpoch.AddMilliseconds(createdAt),
                "overlay.v1"));
        }

        return result;
    }

    private static void WriteString(Stream stream, Span<byte> buffer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteBytes(stream, buffer, bytes);
    }

    private static string ReadString(byte[] bytes, ref int offset)
    {
        var value = ReadBytes(bytes, ref offset);
        return Encoding.UTF8.GetString(value);
    }

    private static void WriteBytes(Stream stream, Span<byte> buffer, byte[] value)
    {
        WriteInt32(stream, buffer, value.Length);
        stream.Write(value);
    }

    private static byte[] ReadBytes(byte[] bytes, ref int offset)
    {
        // With too few bytes for the prefix, the offset jumps to the end so the caller's loop
        // stops, and an empty array is returned.
        if (bytes.Length - offset < 4)
        {
            offset = bytes.Length;
            return Array.Empty<byte>();
        }

        var length = ReadInt32(bytes, ref offset);
        // A negative or oversized length is handled the same way; for example, a prefix of 100
        // with 40 bytes left ends the read.
        if (length < 0 || length > bytes.Length - offset)
        {
            offset = bytes.Length;
            return Array.Empty<byte>();
        }

        var result = bytes.AsSpan(offset, length).ToArray();
        offset += length;
        return result;
    }

    private static void WriteUInt16(Stream stream, Span<byte> buffer, ushort value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(buffer[..2], value);
        stream.Write(buffer[..2]);
    }

    private static ushort ReadUInt16(byte[] bytes, ref int offset)
    {
        var value = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
        offset += 2;
        return value;
    }

    private static void WriteInt32(Stream stream, Span<byte> buffer, int value)
    {
        BinaryPrimitives.WriteInt32BigEndian(buffer[..4], value);
        stream.Write(buffer[..4]);
    }

    private static int ReadInt32(byte[] bytes, ref int offset)
    {
        var value = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset, 4));
        offset += 4;
        return value;
    }

    private static void WriteInt64(Stream stream, Span<byte> buffer, long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(buffer[..8], value);
        stream.Write(buffer[..8]);
    }

    private static long ReadInt64(byte[] bytes, ref int offset)
    {
        var value = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(offset, 8));
        offset += 8;
        return value;
    }
}
