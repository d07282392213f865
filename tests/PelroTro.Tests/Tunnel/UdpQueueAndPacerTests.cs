/*
 * Tests the outbound side of the UDP data plane: the bounded priority queue that orders frames and
 * the token-bucket pacer that spaces their sending. A one-byte tag in each frame's payload lets
 * the queue tests check the drain order against a list. The pacer tests reserve byte counts at
 * fixed instants and check each wait the pacer returns.
 */
using PelroTro.Protocol.DataPlane;
using PelroTro.Transport.DataPlane;
using Xunit;

namespace PelroTro.Tests.Tunnel;

public sealed class UdpQueueAndPacerTests
{
    /// <summary>
    /// A fixed instant, so frame timestamps and pacer times never depend on the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UnixEpoch.AddDays(20000);

    private static QueuedUdpFrame Frame(UdpSendPriority priority, byte tag) =>
        new(new UdpOutboundFrame(UdpDataPlanePacketType.DataPacket, [tag]), priority, Now);

    /// <summary>
    /// Reads frames until the queue reports empty and returns their tags in the order they left.
    /// </summary>
    private static List<byte> Drain(BoundedUdpPriorityQueue queue)
    {
        var tags = new List<byte>();
        while (queue.TryRead(out var frame))
        {
            tags.Add(frame!.Frame.Payload[0]);
        }

        return tags;
    }

    [Fact]
    public void ControlGoesFirstAndCriticalBurstsYieldToWaitingData()
    {
        var queue = new BoundedUdpPriorityQueue(8, 8, 8, 8, criticalBurstLimit: 2, acknowledgementBurstLimit: 1);
        queue.TryEnqueue(Frame(UdpSendPriority.Data, 10));
        queue.TryEnqueue(Frame(UdpSendPriority.Data, 11));
        foreach (byte tag in new byte[] { 20, 21, 22 })
        {
            queue.TryEnqueue(Frame(UdpSendPriority.NetworkCritical, tag));
        }
        queue.TryEnqueue(Frame(UdpSendPriority.TcpAcknowledgement, 30));
        queue.TryEnqueue(Frame(UdpSendPriority.Control, 1));

        Assert.Equal(7, queue.TotalDepth);
        // Control (1) leaves first. The critical burst limit of 2 lets 20 and 21 out, then the
        // acknowledgement 30 and the waiting data 10 go before critical 22, and data 11 comes
        // last.
        Assert.Equal(new byte[] { 1, 20, 21, 30, 10, 22, 11 }, Drain(queue));
        Assert.Equal(0, queue.TotalDepth);
        // MaxDepth keeps the peak of 7 after the queue has drained.
        Assert.Equal(7, queue.MaxDepth);
    }

    [Fact]
    public void FullClassDropsOnlyItsOwnFrames()
    {
        var queue = new BoundedUdpPriorityQueue(1, 1, 1, 2);
        Assert.True(queue.TryEnqueue(Frame(UdpSendPriority.Data, 1)));
        Assert.True(queue.TryEnqueue(Frame(UdpSendPriority.Data, 2)));
        // The Data class fills at two frames, so the third is dropped. Control still has room,
        // which shows the drop hit only Data.
        Assert.False(queue.TryEnqueue(Frame(UdpSendPriority.Data, 3)));
        Assert.True(queue.TryEnqueue(Frame(UdpSendPriority.Control, 4)));

        Assert.Equal(1, queue.DroppedData);
        Assert.Equal(1, queue.DroppedTotal);
        Assert.Equal(new byte[] { 4, 1, 2 }, Drain(queue));
    }

    [Fact]
    public async Task ReaderWaitsForAFrameAndCompletionEndsIt()
    {
        var queue = new BoundedUdpPriorityQueue(1, 1, 1, 1);
        var read = queue.ReadAsync(CancellationToken.None).AsTask();
        Assert.False(read.IsCompleted);
        queue.TryEnqueue(Frame(UdpSendPriority.Data, 9));
        // WaitAsync stops a read that never completes from hanging the test.
        Assert.Equal(9, (await read.WaitAsync(TimeSpan.FromSeconds(5))).Frame.Payload[0]);

        queue.Complete();
        // Once the queue is completed and empty, a read throws ChannelClosedException instead of
        // waiting.
        await Assert.ThrowsAsync<System.Threading.Channels.ChannelClosedException>(
            () => queue.ReadAsync(CancellationToken.None).AsTask());
    }

    [Fact]
    public void PacerSpendsTheBurstThenMakesSendersWaitForTheRate()
    {
        var pacer = new TokenBucketPacer(bytesPerSecond: 1000, burstBytes: 1000);

        Assert.Equal(TimeSpan.Zero, pacer.Reserve(1000, Now));
        // The 1000-byte burst is already spent, so 500 more bytes at 1000 B/s cost 500 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(500), pacer.Reserve(500, Now));
        // The reserved wait is paid for: half a second after it ends 500 bytes are free again.
        Assert.Equal(TimeSpan.Zero, pacer.Reserve(500, Now.AddSeconds(1)));
        // A second reservation at the same instant has no credit left, so 100 bytes cost 100 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(100), pacer.Reserve(100, Now.AddSeconds(1)));

        pacer.SetRate(2000);
        Assert.Equal(2000, pacer.CurrentBytesPerSecond);
        // At 2000 B/s, 100 bytes cost 50 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(50), pacer.Reserve(100, Now.AddSeconds(1.1)));

        // A second sender inside a reserved wait queues behind it.
        var queued = new TokenBucketPacer(bytesPerSecond: 1000, burstBytes: 1000);
        Assert.Equal(TimeSpan.FromMilliseconds(500), queued.Reserve(1500, Now));
        // The first reservation takes 1500 bytes: the 1000-byte burst plus a 500 ms wait. The next
        // 500 bytes add 500 ms on top, so the wait is 1000 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(1000), queued.Reserve(500, Now));
    }
}
