/*
 * Checks the length-prefixed JSON framing shared by the privileged broker and its clients, plus
 * the size rules for startup failure reports. Frames are written to and read back from a
 * MemoryStream, so several frames share one stream and come back in the order written. The cases
 * cover round-trips, error replies that turn back into exceptions on read, a clean end of stream,
 * bad length prefixes, truncation and oversized writes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PelroTro.Privileged;
using Xunit;

namespace PelroTro.Tests.Privileged;

public sealed class BrokerContractTests
{
    private sealed record Payload(string Ticket, bool RestartHidden);

    [Fact]
    public async Task Frames_RoundTripRequestsAndRepliesInOrder()
    {
        using var stream = new MemoryStream();
        // About 7 MiB of text. The frame carrying it must still be accepted, so MaxFrameBytes lies
        // above this size.
        var large = new string('x', 7 * 1024 * 1024);
        await BrokerContract.WriteFrameAsync(stream, new BrokerContract.Request("update.apply",
            BrokerContract.Element(new Payload(large, true))), CancellationToken.None);
        await BrokerContract.WriteFrameAsync(stream, BrokerContract.Reply.Failure(
            new UnauthorizedAccessException("Нет доступа.")), CancellationToken.None);
        stream.Position = 0;

        var request = await BrokerContract.ReadFrameAsync<BrokerContract.Request>(stream, CancellationToken.None);
        Assert.Equal("update.apply", request!.Operation);
        Assert.Equal(large, request.Payload.Deserialize<Payload>(BrokerContract.Json)!.Ticket);
        // The record property RestartHidden appears as restartHidden, so the contract's JSON
        // options write camel-case names.
        Assert.True(request.Payload.GetProperty("restartHidden").GetBoolean());
        var reply = await BrokerContract.ReadFrameAsync<BrokerContract.Reply>(stream, CancellationToken.None);
        // Read on a failure reply rethrows the original exception type with its message instead of
        // returning a value.
        var error = Assert.Throws<UnauthorizedAccessException>(() => reply!.Read<Payload>());
        Assert.Equal("Нет доступа.", error.Message);
        // Reading at the end of the stream, exactly on a frame boundary, yields null rather than
        // an exception.
        Assert.Null(await BrokerContract.ReadFrameAsync<BrokerContract.Reply>(stream, CancellationToken.None));
    }

    [Fact]
    public void Reply_ReadsSuccessResult() =>
        Assert.Equal("t", BrokerContract.Reply.Success(BrokerContract.Element(new Payload("t", false))).Read<Payload>().Ticket);

    [Theory]
    [InlineData(BrokerContract.MaxFrameBytes + 1L)]
    [InlineData(0L)]
    [InlineData(uint.MaxValue)]
    public async Task ReadFrame_RefusesInvalidLength(long length)
    {
        // A 4-byte little-endian length followed by zeros. The length alone must trigger
        // InvalidDataException when it is zero, over the limit, or 4,294,967,295.
        var frame = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)length);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BrokerContract.ReadFrameAsync<BrokerContract.Request>(new MemoryStream(frame), CancellationToken.None));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(10)]
    public async Task ReadFrame_RefusesTruncatedFrame(int keep)
    {
        using var whole = new MemoryStream();
        await BrokerContract.WriteFrameAsync(whole, new BrokerContract.Request("power.enable",
            BrokerContract.Element(new { })), CancellationToken.None);
        // Keeping 2 bytes cuts inside the length prefix and 10 bytes cuts inside the body. Both
        // raise EndOfStreamException, unlike the clean end that returns null.
        var cut = new MemoryStream(whole.ToArray()[..keep]);
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            BrokerContract.ReadFrameAsync<BrokerContract.Request>(cut, CancellationToken.None));
    }

    /// <summary>
    /// As JSON, a string of MaxFrameBytes characters needs two more bytes for its quotes, so it
    /// exceeds the limit and is refused.
    /// </summary>
    [Fact]
    public async Task WriteFrame_RefusesOversizedMessage() =>
        await Assert.ThrowsAsync<InvalidDataException>(() => BrokerContract.WriteFrameAsync(Stream.Null,
            new string('x', BrokerContract.MaxFrameBytes), CancellationToken.None));

    /// <summary>
    /// An empty code or one containing a space or '!' fails, 17 frames fail, and a 201-character
    /// frame fails. Sixteen frames of 200 characters (3,200 in all) also fail although each count
    /// and length is within those limits, so a total budget applies as well.
    /// </summary>
    [Theory]
    [InlineData("System.InvalidOperationException", 3, 80, true)]
    [InlineData("", 1, 10, false)]
    [InlineData("bad code!", 1, 10, false)]
    [InlineData("Code", 17, 10, false)]
    [InlineData("Code", 8, 201, false)]
    [InlineData("Code", 16, 200, false)]
    public void StartupFailureReport_KeepsReportWithinBudget(string code, int frames, int frameLength, bool valid) =>
        Assert.Equal(valid, StartupFailureReport.IsValid(new(code, Enumerable.Repeat(new string('F', frameLength), frames).ToArray())));
}
