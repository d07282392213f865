/*
 * Splits an IPv4 packet into UDP data-plane frames and rebuilds it on the receiving side. Packets
 * up to 1128 bytes go out whole as a DataPacket. Longer ones become Fragment frames, each starting
 * with a 12-byte prefix (the total length, then the first 8 bytes of the packet's SHA-256 hash)
 * followed by up to 1116 data bytes. UdpPacketReassembler groups fragments by session, key id,
 * flags and fragment id and buffers them under one lock within count, byte and age limits. It
 * returns the packet once every index has arrived and the rebuilt bytes match the hash prefix.
 */
using PelroTro.Protocol.DataPlane;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PelroTro.Transport.DataPlane;

public sealed record UdpOutboundFrame(
    UdpDataPlanePacketType PacketType,
    byte[] Payload,
    uint FragmentId = 0,
    ushort FragmentIndex = 0,
    ushort FragmentCount = 1);

public static class UdpPacketFragmenter
{
    /// <summary>
    /// Prefix of every fragment payload: a 4-byte big-endian total length plus 8 hash bytes, 12
    /// bytes in all.
    /// </summary>
    private const int MetadataBytes = sizeof(uint) + sizeof(ulong);
    public const int FragmentDataBytes = 1116;

    public static IReadOnlyList<UdpOutboundFrame> Fragment(ReadOnlySpan<byte> ipv4Packet)
    {
        if (ipv4Packet.Length == 0 || ipv4Packet.Length > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(ipv4Packet));
        var maxUnfragmentedBytes = FragmentDataBytes + MetadataBytes;
        // The threshold equals one full fragment payload, 1116 + 12 = 1128, so a packet that would
        // fit in one fragment's space is sent whole.
        if (ipv4Packet.Length <= maxUnfragmentedBytes)
            return [new UdpOutboundFrame(UdpDataPlanePacketType.DataPacket, ipv4Packet.ToArray())];

        // Ceiling division, for example 3000 bytes gives (3000 + 1115) / 1116 = 3 fragments at
        // offsets 0, 1116 and 2232, the last holding 768 bytes.
        var fragmentCount = checked((ushort)((ipv4Packet.Length + FragmentDataBytes - 1) / FragmentDataBytes));
        Span<byte> idBytes = stackalloc byte[sizeof(uint)];
        RandomNumberGenerator.Fill(idBytes);
        var fragmentId = BinaryPrimitives.ReadUInt32BigEndian(idBytes);
        // Zero is the fragment id that unfragmented frames carry by default, so a random zero is
        // moved to 1.
        if (fragmentId == 0) fragmentId = 1;
        // The whole packet is hashed once, and every fragment repeats the same 8-byte prefix so
        // the reassembler can catch mixed or altered pieces.
        Span<byte> packetHash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(ipv4Packet, packetHash);

        var frames = new List<UdpOutboundFrame>(fragmentCount);
        for (ushort index = 0; index < fragmentCount; index++) {
            var offset = index * FragmentDataBytes;
            var length = Math.Min(FragmentDataBytes, ipv4Packet.Length - offset);
            var payload = new byte[MetadataBytes + length];
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(0, sizeof(uint)), (uint)ipv4Packet.Length);
            packetHash[..sizeof(ulong)].CopyTo(payload.AsSpan(sizeof(uint), sizeof(ulong)));
            ipv4Packet.Slice(offset, length).CopyTo(payload.AsSpan(MetadataBytes));
            frames.Add(new(UdpDataPlanePacketType.Fragment, payload, fragmentId, index, fragmentCount));
        }
        return frames;
    }
}

/// <summary>
/// Holds partial packets between calls, and all state changes happen under _gate.
/// </summary>
public sealed class UdpPacketReassembler
{
    private readonly int _maxAssemblies;
    private readonly int _maxBytes;
    private readonly TimeSpan _timeout;
    private readonly Dictionary<ReassemblyKey, ReassemblyState> _states = [];
    private readonly object _gate = new();
    private int _bufferedBytes;

    public UdpPacketReassembler(int maxAssemblies = 256, int maxBytes = 4 * 1024 * 1024, TimeSpan? timeout = null)
    { _maxAssemblies = maxAssemblies; _maxBytes = maxBytes; _timeout = timeout ?? TimeSpan.FromSeconds(2); }

    public int BufferedAssemblies { get { lock (_gate) return _states.Count; } }
    public int BufferedBytes { get { lock (_gate) return _bufferedBytes; } }

    /// <summary>
    /// Returns true only when this fragment completes a packet. A false result with error None
    /// means the fragment was stored and more are awaited.
    /// </summary>
    public bool TryAdd(UdpDataPlaneHeader header, ReadOnlySpan<byte> payload, DateTimeOffset now, out byte[]? packet, out ReassemblyError error)
    {
        packet = null;
        if (header.PacketType != UdpDataPlanePacketType.Fragment) { error = ReassemblyError.NotFragment; return false; }
        // The payload must hold the 12-byte prefix, the count must be 2 to 256, and the index must
        // be below the count.
        if (payload.Length < sizeof(uint) + sizeof(ulong) || header.FragmentCount < 2 || header.FragmentCount > 256 || header.FragmentIndex >= header.FragmentCount)
        { error = ReassemblyError.InvalidMetadata; return false; }
        var totalLength = BinaryPrimitives.ReadUInt32BigEndian(payload[..sizeof(uint)]);
        if (totalLength is 0 or > ushort.MaxValue) { error = ReassemblyError.InvalidMetadata; return false; }
        var hash = Convert.ToHexString(payload.Slice(sizeof(uint), sizeof(ulong)));
        var data = payload[(sizeof(uint) + sizeof(ulong))..];
        // Flags are part of the key, so the same fragment id under different flags builds separate
        // packets.
        var key = new ReassemblyKey(header.SessionId, header.KeyId, header.Flags, header.FragmentId);
        lock (_gate) {
            // Expired assemblies are swept on every add, which frees capacity before the limits
            // below are checked.
            SweepExpiredCore(now);
            if (!_states.TryGetValue(key, out var state)) {
                if (_states.Count >= _maxAssemblies) { error = ReassemblyError.CapacityExceeded; return false; }
                state = new(checked((int)totalLength), hash, header.FragmentCount, now);
                _states.Add(key, state);
            }
            else if (state.TotalLength != totalLength || state.Hash != hash || state.Fragments.Length != header.FragmentCount) {
                // A fragment whose length, hash or count disagrees with the first one drops the
                // whole assembly.
                RemoveState(key, state); error = ReassemblyError.InconsistentMetadata; return false;
            }
            if (state.Fragments[header.FragmentIndex] is not null) { error = ReassemblyError.Duplicate; return false; }
            // Exceeding the byte budget discards this whole assembly, not just this fragment.
            if (_bufferedBytes + data.Length > _maxBytes) { RemoveState(key, state); error = ReassemblyError.CapacityExceeded; return false; }
            state.Fragments[header.FragmentIndex] = data.ToArray();
            state.Received++;
            state.BufferedBytes += data.Length;
            _bufferedBytes += data.Length;
            if (state.Received != state.Fragments.Length) { error = ReassemblyError.None; return false; }
            var assembled = new byte[state.TotalLength];
            var offset = 0;
            foreach (var fragment in state.Fragments) {
                // Rejects fragments whose combined size overruns the declared total length.
                if (fragment is null || offset + fragment.Length > assembled.Length) { RemoveState(key, state); error = ReassemblyError.InvalidMetadata; return false; }
                fragment.CopyTo(assembled, offset);
                offset += fragment.Length;
            }
            // State is released before the hash check, so nothing stays buffered for this key
            // whatever the outcome.
            RemoveState(key, state);
            // Fragments summing to less than the declared length are also reported as a hash
            // mismatch.
            if (offset != assembled.Length || !HashMatches(assembled, state.Hash)) { error = ReassemblyError.HashMismatch; return false; }
            packet = assembled;
            error = ReassemblyError.None;
            return true;
        }
    }

    public int SweepExpired(DateTimeOffset now)
    {
        lock (_gate) return SweepExpiredCore(now);
    }

    private int SweepExpiredCore(DateTimeOffset now)
    {
        // Age counts from the first fragment's arrival, so later fragments never extend the
        // deadline, which defaults to two seconds.
        var expired = _states.Where(item => now - item.Value.CreatedAtUtc >= _timeout).ToArray();
        foreach (var item in expired) RemoveState(item.Key, item.Value);
        return expired.Length;
    }

    private void RemoveState(ReassemblyKey key, ReassemblyState state)
    {
        // Subtracts only when the key was present, so a repeated removal cannot subtract the same
        // bytes twice.
        if (_states.Remove(key)) _bufferedBytes -= state.BufferedBytes;
    }

    private static bool HashMatches(byte[] packet, string expected)
    {
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(packet, hash);
        // Compares only the first 8 hash bytes, as hex, matching what the fragmenter sends.
        return string.Equals(Convert.ToHexString(hash[..sizeof(ulong)]), expected, StringComparison.Ordinal);
    }

    private readonly record struct ReassemblyKey(Guid SessionId, uint KeyId, UdpDataPlaneFlags Flags, uint FragmentId);

    /// <summary>
    /// Fragments is indexed by fragment index, and a null slot means that index has not arrived
    /// yet.
    /// </summary>
    private sealed class ReassemblyState(int totalLength, string hash, ushort fragmentCount, DateTimeOffset createdAtUtc)
    {
        public int TotalLength { get; } = totalLength;
        public string Hash { get; } = hash;
        public byte[]?[] Fragments { get; } = new byte[fragmentCount][];
        public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;
        public int Received { get; set; }
        public int BufferedBytes { get; set; }
    }
}
