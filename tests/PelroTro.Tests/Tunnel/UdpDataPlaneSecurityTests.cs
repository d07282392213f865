/*
 * Checks the UDP data-plane codec, the replay windows and fragment reassembly against good and bad
 * input. Sealed datagrams are opened with the same or a different key, bit-flipped, truncated or
 * given broken header fields, and each case must produce a specific UdpDatagramError. Sequence
 * numbers go through the credential store's security state and a bare AntiReplayWindow to prove
 * that replays are refused and that reordering within the window is accepted. Fragments of one
 * packet are fed out of order to a reassembler, and a leftover partial assembly is swept after its
 * timeout.
 */
using System.Security.Cryptography;
using PelroTro.Protocol.DataPlane;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.DataPlane;
using Xunit;

namespace PelroTro.Tests.Tunnel;

public sealed class UdpDataPlaneSecurityTests
{
    private static readonly Guid Session = Guid.NewGuid();
    /// <summary>
    /// A fresh random 32-byte key is made on each run and shared by every test that seals or opens
    /// here.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Every header field except sequence, length and type is fixed, timestamp included, so two
    /// calls with equal arguments give equal headers, which the round-trip test compares.
    /// </summary>
    private static UdpDataPlaneHeader Header(ulong sequence, int length, UdpDataPlanePacketType type = UdpDataPlanePacketType.DataPacket) =>
        new(type, UdpDataPlaneFlags.UnreliablePayload, Session, 7, sequence, 1_700_000_000_000, 0, 0, 1, (ushort)length);

    [Fact]
    public void SealedDatagramOpensWithItsHeaderAndPayload()
    {
        var payload = RandomNumberGenerator.GetBytes(300);
        var datagram = UdpDataPlaneCodec.Seal(Key, Header(42, payload.Length), payload);

        Assert.True(UdpDataPlaneCodec.TryOpen(Key, datagram, out var header, out var opened, out var error));
        Assert.Equal(UdpDatagramError.None, error);
        Assert.Equal(payload, opened);
        Assert.Equal(Header(42, payload.Length), header);
    }

    [Theory]
    [InlineData(5)]    // packet type byte of the authenticated header
    [InlineData(30)]   // sequence number
    [InlineData(60)]   // ciphertext
    [InlineData(-1)]   // authentication tag
    public void TamperedDatagramIsRefused(int offset)
    {
        var datagram = UdpDataPlaneCodec.Seal(Key, Header(1, 100), new byte[100]);
        // XOR with 0x04 flips one bit. The offset -1 stands for the last byte of the datagram.
        datagram[offset < 0 ? datagram.Length - 1 : offset] ^= 0x04;

        // The header bytes at 5 and 30 also fail with AuthenticationFailed rather than a parse
        // error, so those fields are covered by the tag. On failure the plaintext comes back
        // empty.
        Assert.False(UdpDataPlaneCodec.TryOpen(Key, datagram, out _, out var plaintext, out var error));
        Assert.Empty(plaintext);
        Assert.Equal(UdpDatagramError.AuthenticationFailed, error);
    }

    [Fact]
    public void DatagramSealedWithAnotherKeyIsRefused()
    {
        var datagram = UdpDataPlaneCodec.Seal(RandomNumberGenerator.GetBytes(32), Header(1, 10), new byte[10]);
        Assert.False(UdpDataPlaneCodec.TryOpen(Key, datagram, out _, out _, out var error));
        Assert.Equal(UdpDatagramError.AuthenticationFailed, error);
    }

    [Theory]
    [InlineData(71, UdpDatagramError.InvalidLength)]
    [InlineData(0, UdpDatagramError.InvalidMagic)]
    [InlineData(4, UdpDatagramError.UnsupportedVersion)]
    [InlineData(52, UdpDatagramError.PayloadLengthMismatch)]
    public void MalformedHeaderIsRefusedBeforeDecryption(int position, UdpDatagramError expected)
    {
        // The sealed datagram is longer than 71 bytes, so cutting it down to 71 bytes must give
        // InvalidLength. The other rows flip bit 0x10 at one position, and the expected error
        // shows which header field that byte belongs to.
        var datagram = UdpDataPlaneCodec.Seal(Key, Header(1, 20), new byte[20]);
        if (expected == UdpDatagramError.InvalidLength)
        {
            datagram = datagram[..position];
        }
        else
        {
            datagram[position] ^= 0x10;
        }

        // TryParseHeader takes no key, so each of these errors comes from the header check alone.
        Assert.False(UdpDataPlaneCodec.TryParseHeader(datagram, out _, out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void ReplayedOrTooOldSequenceIsRefusedAndReorderingInsideWindowIsAccepted()
    {
        var store = new UdpSessionCredentialStore();
        var credentials = new UdpDataPlaneCredentialsDto(1, "localhost", 51830, 9,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            DateTimeOffset.UtcNow.AddMinutes(5));
        store.Set(Session, UdpEndpointRole.Engineer, credentials);
        Assert.True(store.TryGet(Session, out var credential));
        var security = credential.SecurityState;

        Assert.True(security.TryAcceptIncoming(UdpDataPlanePacketType.DataPacket, 5000));
        Assert.False(security.TryAcceptIncoming(UdpDataPlanePacketType.DataPacket, 5000));
        Assert.True(security.TryAcceptIncoming(UdpDataPlanePacketType.Fragment, 4990));
        Assert.False(security.TryAcceptIncoming(UdpDataPlanePacketType.Fragment, 4990));
        // 3976 is 1024 below the highest accepted number, 5000, so it is refused as too old even
        // though it was never seen.
        Assert.False(security.TryAcceptIncoming(UdpDataPlanePacketType.DataPacket, 5000 - 1024));
        // Control packets have their own window: the same number is fresh there.
        Assert.True(security.TryAcceptIncoming(UdpDataPlanePacketType.Ping, 5000));

        // A second store entry with the same keys shares the replay state (no replay across reconnects).
        store.Set(Session, UdpEndpointRole.Engineer, credentials);
        Assert.True(store.TryGet(Session, out var again));
        Assert.False(again.SecurityState.TryAcceptIncoming(UdpDataPlanePacketType.DataPacket, 5000));
    }

    [Fact]
    public void AntiReplayWindowSlidesForwardAcrossLargeJumps()
    {
        var window = new AntiReplayWindow(64);
        // The window is 64 wide. 1, 3 and then 2 are all accepted, so an earlier number arriving
        // after a later one is not treated as a replay.
        Assert.True(window.TryAccept(1));
        Assert.True(window.TryAccept(3));
        Assert.True(window.TryAccept(2));
        Assert.True(window.TryAccept(1000));
        // Once the window has moved up to 1000, 3 is far behind it and is refused. 999 was never
        // seen and sits inside the window, so it is accepted.
        Assert.False(window.TryAccept(3));
        Assert.True(window.TryAccept(999));
        // 936 lies 64 behind 1000 and is refused. 937 lies 63 behind and is the oldest number
        // still accepted.
        Assert.False(window.TryAccept(1000 - 64));
        Assert.True(window.TryAccept(1000 - 63));
    }

    [Fact]
    public void FragmentsReassembleOutOfOrderAndIncompleteOnesAreSwept()
    {
        var packet = RandomNumberGenerator.GetBytes(3000);
        var frames = UdpPacketFragmenter.Fragment(packet);
        // Each frame carries at most 1128 bytes. Two frames hold only 2256, so 3000 bytes need
        // three.
        Assert.Equal(3, frames.Count);
        Assert.All(frames, frame => Assert.True(frame.Payload.Length <= 1128));

        // A fixed clock keeps the sweep times below exact.
        var start = DateTimeOffset.UnixEpoch.AddDays(20000);
        var reassembler = new UdpPacketReassembler(timeout: TimeSpan.FromSeconds(2));
        byte[]? result = null;
        foreach (var index in new[] { 2, 0, 1 })
        {
            var frame = frames[index];
            var header = new UdpDataPlaneHeader(frame.PacketType, UdpDataPlaneFlags.UnreliablePayload, Session, 7, (ulong)index + 1, 0,
                frame.FragmentId, frame.FragmentIndex, frame.FragmentCount, (ushort)frame.Payload.Length);
            var done = reassembler.TryAdd(header, frame.Payload, start, out result, out var error);
            // Frames are fed in the order 2, 0, 1, and only the last one, index 1, completes the
            // packet.
            Assert.Equal(index == 1, done);
            Assert.Equal(ReassemblyError.None, error);
        }

        Assert.Equal(packet, result);
        // The finished assembly is released, so the same FragmentId can later start a new one.
        Assert.Equal(0, reassembler.BufferedAssemblies);

        var first = frames[0];
        var firstHeader = new UdpDataPlaneHeader(first.PacketType, UdpDataPlaneFlags.UnreliablePayload, Session, 7, 10, 0,
            first.FragmentId, 0, first.FragmentCount, (ushort)first.Payload.Length);
        Assert.False(reassembler.TryAdd(firstHeader, first.Payload, start, out _, out _));
        Assert.False(reassembler.TryAdd(firstHeader, first.Payload, start, out _, out var duplicate));
        Assert.Equal(ReassemblyError.Duplicate, duplicate);
        Assert.Equal(1, reassembler.BufferedAssemblies);
        Assert.Equal(0, reassembler.SweepExpired(start.AddSeconds(1)));
        // With a 2-second timeout, an assembly 1 second old is kept. At exactly 2 seconds it is
        // swept, and its buffered bytes are freed.
        Assert.Equal(1, reassembler.SweepExpired(start.AddSeconds(2)));
        Assert.Equal(0, reassembler.BufferedBytes);
    }
}
