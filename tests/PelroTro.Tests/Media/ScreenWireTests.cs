/*
 * Tests for ScreenWire framing, ScreenRegions tile deltas and ScreenH264Validator. The framing
 * tests write packets to a MemoryStream, or hand-build a header with Header, and read them back to
 * check round trips and refusals. The H.264 tests build Annex B access units from scratch.
 * BitWriter emits bit fields and Exp-Golomb codes, Nal adds the stop bit and emulation-prevention
 * bytes, and AccessUnit puts a start code in front of each NAL.
 */
using System.Buffers.Binary;
using PelroTro.Transport.Screen;
using Xunit;

namespace PelroTro.Tests.Media;

public class ScreenWireTests
{
    [Fact]
    public async Task FrameSurvivesRoundTrip()
    {
        using var stream = new MemoryStream();
        var payload = new byte[] { 0, 0, 0, 1, 0x65, 0x88 };
        // A frame and a Hello written back to back must be read back in the same order from one
        // stream.
        await ScreenWire.WriteAsync(stream, new ScreenPacket(ScreenMessageKind.Frame, 42, payload), CancellationToken.None);
        await ScreenWire.WriteAsync(stream, ScreenWire.Json(ScreenMessageKind.Hello, new ScreenHello(ScreenWire.Version, ScreenCapabilities.View, "H264")), CancellationToken.None);
        stream.Position = 0;

        var frame = await ScreenWire.ReadAsync(stream, CancellationToken.None);
        var hello = ScreenWire.Parse<ScreenHello>(await ScreenWire.ReadAsync(stream, CancellationToken.None), ScreenMessageKind.Hello);

        Assert.Equal((ScreenMessageKind.Frame, 42L), (frame.Kind, frame.Sequence));
        Assert.Equal(payload, frame.Payload);
        Assert.Equal("H264", hello.Codec);
        ScreenWire.RequireViewOnly(hello, requireSurface: false);
    }

    /// <summary>
    /// Each row is a header the reader must reject. No body follows, so getting
    /// InvalidDataException rather than EndOfStreamException shows the check uses the header alone.
    /// </summary>
    [Theory]
    [InlineData(ScreenMessageKind.Frame, 1L, ScreenWire.MaxFrameBytes + 1)]
    [InlineData(ScreenMessageKind.Hello, 0L, 16 * 1024 + 1)]
    [InlineData(ScreenMessageKind.Frame, 0L, 16)]
    [InlineData(ScreenMessageKind.FrameConsumed, 3L, 1)]
    public async Task HeaderOutsideLimitsIsRefused(ScreenMessageKind kind, long sequence, int length)
    {
        using var stream = new MemoryStream(Header(kind, sequence, length));
        await Assert.ThrowsAsync<InvalidDataException>(() => ScreenWire.ReadAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task TruncatedFrameEndsTheStream()
    {
        using var stream = new MemoryStream();
        // The header promises 100 bytes, but only 40 follow.
        stream.Write(Header(ScreenMessageKind.Frame, 7, 100));
        stream.Write(new byte[40]);
        stream.Position = 0;
        await Assert.ThrowsAsync<EndOfStreamException>(() => ScreenWire.ReadAsync(stream, CancellationToken.None));
    }

    [Fact]
    public void ChangedTilesRoundTripThroughRegions()
    {
        var previous = new ScreenVideoFrame(256, 128, new byte[256 * 128 * 4]);
        var bgra = (byte[])previous.Bgra.Clone();
        // Changes one byte, the blue byte of the pixel at column 130, row 70, so exactly one tile
        // differs.
        bgra[(70 * 256 + 130) * 4] = 200;
        var current = new ScreenVideoFrame(256, 128, bgra);
        // The encoding is tied to sequence 9. Decoding against the same previous frame must
        // rebuild the change, a different sequence is refused, and identical frames encode to an
        // empty payload.
        var payload = ScreenRegions.Encode(previous, 9, current)!;
        Assert.Equal(bgra, ScreenRegions.Decode(previous, 9, payload).Bgra);
        Assert.Throws<InvalidDataException>(() => ScreenRegions.Decode(previous, 8, payload));
        Assert.Empty(ScreenRegions.Encode(previous, 9, previous)!);
    }

    [Fact]
    public void ValidBaselineAccessUnitPasses()
    {
        var validator = new ScreenH264Validator(64, 64);
        // The second access unit carries only a slice. It passes because the validator keeps the
        // parameter sets from the first call.
        validator.Validate(AccessUnit(Sps(66, 64, 64), Pps(cabac: false), Slice()));
        validator.Validate(AccessUnit(Slice()));
    }

    [Theory]
    [InlineData("slice-before-parameter-sets")]
    [InlineData("wrong-size")]
    [InlineData("high-profile")]
    [InlineData("cabac")]
    [InlineData("no-start-code")]
    [InlineData("forbidden-bit")]
    public void BrokenStreamIsRefused(string fault)
    {
        var validator = new ScreenH264Validator(64, 64);
        // The faults are: a slice with no SPS or PPS seen, a 128-wide SPS where 64 is expected,
        // and profile 100 instead of 66. The rest are CABAC enabled in the PPS, bytes without a
        // start code, and a NAL header with the forbidden bit set.
        byte[] stream = fault switch
        {
            "slice-before-parameter-sets" => AccessUnit(Slice()),
            "wrong-size" => AccessUnit(Sps(66, 128, 64), Pps(false), Slice()),
            "high-profile" => AccessUnit(Sps(100, 64, 64), Pps(false), Slice()),
            "cabac" => AccessUnit(Sps(66, 64, 64), Pps(true), Slice()),
            "no-start-code" => [0x67, 0x42, 0x00, 0x1E, 0x01, 0x02],
            _ => AccessUnit([0xE5, 0x88, 0x80])
        };
        Assert.Throws<InvalidDataException>(() => validator.Validate(stream));
    }

    private static byte[] Header(ScreenMessageKind kind, long sequence, int length)
    {
        // The header layout is a 4-byte magic at 0, the version at 4, the kind at 6, the sequence
        // at 8 and the length at 16, all little-endian.
        var header = new byte[ScreenWire.HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x31534C47);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), ScreenWire.Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), (ushort)kind);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), sequence);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), length);
        return header;
    }

    /// <summary>
    /// Width and height are written in 16-pixel macroblocks minus one, so 64 becomes Ue(3), coded
    /// as 00100.
    /// </summary>
    private static byte[] Sps(int profile, int width, int height) => Nal(0x67, bits => bits
        .Put(profile, 8).Put(0, 8).Put(30, 8).Ue(0).Ue(0).Ue(0).Ue(0).Ue(1).Put(0, 1)
        .Ue(width / 16 - 1).Ue(height / 16 - 1).Put(1, 1).Put(1, 1).Put(0, 1).Put(0, 1));

    private static byte[] Pps(bool cabac) => Nal(0x68, bits => bits.Ue(0).Ue(0).Put(cabac ? 1 : 0, 1).Put(0, 1).Ue(0));

    private static byte[] Slice() => Nal(0x65, bits => bits.Ue(0).Ue(7).Ue(0).Put(0b1011, 4));

    private static byte[] AccessUnit(params byte[][] nals) => nals.SelectMany(nal => new byte[] { 0, 0, 0, 1 }.Concat(nal)).ToArray();

    private static byte[] Nal(byte header, Func<BitWriter, BitWriter> body)
    {
        // The trailing 1 is the RBSP stop bit, and ToArray pads the rest of the last byte with
        // zeros.
        var rbsp = body(new BitWriter()).Put(1, 1).ToArray();
        var nal = new List<byte> { header };
        var zeros = 0;
        foreach (var value in rbsp)
        {
            // Emulation prevention: after two zero bytes, any byte from 0 to 3 gets an escape byte
            // 3 in front, so 00 00 01 becomes 00 00 03 01 and the payload cannot look like a start
            // code.
            if (zeros >= 2 && value <= 3) { nal.Add(3); zeros = 0; }
            nal.Add(value);
            zeros = value == 0 ? zeros + 1 : 0;
        }
        return [.. nal];
    }

    private sealed class BitWriter
    {
        private readonly List<bool> _bits = [];
        public BitWriter Put(int value, int count)
        {
            // Writes the low count bits of value, most significant first.
            for (var bit = count - 1; bit >= 0; bit--) _bits.Add(((value >> bit) & 1) != 0);
            return this;
        }
        public BitWriter Ue(int value)
        {
            // Exp-Golomb coding: value + 1 in binary, preceded by one zero fewer than its bit
            // length. Ue(0) is 1 and Ue(7) is 0001000.
            var code = value + 1;
            var length = 32 - int.LeadingZeroCount(code);
            return Put(0, length - 1).Put(code, length);
        }
        public byte[] ToArray()
        {
            var bytes = new byte[(_bits.Count + 7) / 8];
            // Packs bits most significant first, and a partial last byte is zero-padded.
            for (var i = 0; i < _bits.Count; i++) if (_bits[i]) bytes[i / 8] |= (byte)(0x80 >> (i % 8));
            return bytes;
        }
    }
}
