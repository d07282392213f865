/*
 * Seals and opens data-plane datagrams with AES-256-GCM. Each datagram is a 56-byte big-endian
 * header, then the ciphertext, then a 16-byte tag. Seal writes the header and encrypts the payload
 * with the header as associated data. TryOpen first validates the header through TryParseHeader
 * and only then decrypts. Both build the 12-byte nonce the same way in WriteNonce, so a datagram
 * opens only under the same key, KeyId and Sequence it was sealed with.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using PelroTro.Protocol.DataPlane;

namespace PelroTro.Transport.DataPlane;

/// <summary>AES-256-GCM codec for validated v1 data-plane datagrams.</summary>
public static class UdpDataPlaneCodec
{
    public static byte[] Seal(ReadOnlySpan<byte> key, UdpDataPlaneHeader header, ReadOnlySpan<byte> plaintext)
    {
        if (key.Length != 32 || plaintext.Length > 1128 || header.PayloadLength != plaintext.Length)
        {
            throw new ArgumentException("UDP datagram key or payload length is invalid.");
        }

        // The size is the header, the ciphertext (same length as the plaintext) and the tag. For
        // example, a 100-byte payload gives 172 bytes.
        var datagram = new byte[56 + plaintext.Length + 16];
        WriteHeader(datagram.AsSpan(0, 56), header);
        Span<byte> nonce = stackalloc byte[12];
        // The nonce depends only on KeyId and Sequence, so each Sequence must be used once per
        // key; a repeated pair would reuse a GCM nonce.
        WriteNonce(nonce, header.KeyId, header.Sequence);
        using var aes = new AesGcm(key, 16);
        // Passing the header as associated data authenticates it without encrypting it, so any
        // change to a header byte makes TryOpen fail.
        aes.Encrypt(nonce, plaintext, datagram.AsSpan(56, plaintext.Length), datagram.AsSpan(56 + plaintext.Length, 16), datagram.AsSpan(0, 56));
        return datagram;
    }

    public static bool TryOpen(
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> datagram,
        out UdpDataPlaneHeader header,
        out byte[] plaintext,
        out UdpDatagramError error)
    {
        plaintext = Array.Empty<byte>();
        // Decryption runs only after structural checks pass, so the slices below are known to fit
        // the datagram exactly.
        if (!TryParseHeader(datagram, out header, out error))
        {
            return false;
        }

        // A key of the wrong size is reported as an authentication failure, not as a separate
        // error.
        if (key.Length != 32)
        {
            error = UdpDatagramError.AuthenticationFailed;
            return false;
        }

        plaintext = new byte[header.PayloadLength];
        Span<byte> nonce = stackalloc byte[12];
        WriteNonce(nonce, header.KeyId, header.Sequence);
        try
        {
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(
                nonce,
                datagram.Slice(56, header.PayloadLength),
                datagram.Slice(56 + header.PayloadLength, 16),
                plaintext,
                datagram[..56]);
            error = UdpDatagramError.None;
            return true;
        }
        catch (CryptographicException)
        {
            // Clears the output so a failed open never exposes partially decrypted bytes.
            plaintext = Array.Empty<byte>();
            error = UdpDatagramError.AuthenticationFailed;
            return false;
        }
    }

    public static bool TryParseHeader(ReadOnlySpan<byte> datagram, out UdpDataPlaneHeader header, out UdpDatagramError error)
    {
        header = default;
        // The 72-byte minimum is a 56-byte header plus a 16-byte tag with an empty payload. The
        // 1200-byte maximum is 56 + 1128 + 16.
        if (datagram.Length < 72 ||
            datagram.Length > 1200)
        {
            error = UdpDatagramError.InvalidLength;
            return false;
        }

        if (BinaryPrimitives.ReadUInt32BigEndian(datagram[..4]) != 1196180531u)
        {
            error = UdpDatagramError.InvalidMagic;
            return false;
        }

        if (datagram[4] != 1)
        {
            error = UdpDatagramError.UnsupportedVersion;
            return false;
        }

        if (!Enum.IsDefined((UdpDataPlanePacketType)datagram[5]))
        {
            error = UdpDatagramError.InvalidType;
            return false;
        }

        var flags = (UdpDataPlaneFlags)BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(6, 2));
        // Exactly one reliability flag must be set. Both flags set, or neither, gives a value
        // outside the two allowed ones and is rejected. Other flag bits are not checked.
        var reliability = flags & (UdpDataPlaneFlags.ReliablePayload | UdpDataPlaneFlags.UnreliablePayload);
        if (reliability is not (UdpDataPlaneFlags.ReliablePayload or UdpDataPlaneFlags.UnreliablePayload))
        {
            error = UdpDatagramError.InvalidFlags;
            return false;
        }

        var fragmentIndex = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(48, 2));
        var fragmentCount = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(50, 2));
        // The index is zero-based, so a count of 3 allows indices 0 to 2. Bytes 54 and 55 are
        // reserved and must be zero.
        if (fragmentCount == 0 || fragmentIndex >= fragmentCount || datagram[54] != 0 || datagram[55] != 0)
        {
            error = UdpDatagramError.InvalidFragment;
            return false;
        }

        var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(52, 2));
        // The declared length must account for every byte. For example, a length of 100 requires a
        // datagram of exactly 172 bytes.
        if (payloadLength > 1128 ||
            56 + payloadLength + 16 != datagram.Length)
        {
            error = UdpDatagramError.PayloadLengthMismatch;
            return false;
        }

        header = new UdpDataPlaneHeader(
            (UdpDataPlanePacketType)datagram[5],
            flags,
            new Guid(datagram.Slice(8, 16), bigEndian: true),
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(24, 4)),
            BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(28, 8)),
            BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(36, 8)),
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(44, 4)),
            fragmentIndex,
            fragmentCount,
            payloadLength);
        error = UdpDatagramError.None;
        return true;
    }

    private static void WriteHeader(Span<byte> destination, UdpDataPlaneHeader header)
    {
        // Zeroing first leaves reserved bytes 54 and 55 at zero, which TryParseHeader requires.
        destination.Clear();
        BinaryPrimitives.WriteUInt32BigEndian(destination[..4], 1196180531u);
        destination[4] = 1;
        destination[5] = (byte)header.PacketType;
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(6, 2), (ushort)header.Flags);
        // The big-endian Guid layout matches the one TryParseHeader reads back.
        if (!header.SessionId.TryWriteBytes(destination.Slice(8, 16), bigEndian: true, out var written) || written != 16)
        {
            throw new InvalidOperationException("SessionId could not be encoded.");
        }
        BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(24, 4), header.KeyId);
        BinaryPrimitives.WriteUInt64BigEndian(destination.Slice(28, 8), header.Sequence);
        BinaryPrimitives.WriteUInt64BigEndian(destination.Slice(36, 8), header.TimestampUnixMs);
        BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(44, 4), header.FragmentId);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(48, 2), header.FragmentIndex);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(50, 2), header.FragmentCount);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(52, 2), header.PayloadLength);
    }

    private static void WriteNonce(Span<byte> nonce, uint keyId, ulong sequence)
    {
        // The 4-byte KeyId followed by the 8-byte Sequence fills the 12-byte GCM nonce exactly.
        BinaryPrimitives.WriteUInt32BigEndian(nonce[..4], keyId);
        BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4, 8), sequence);
    }
}
