/*
 * Buffers incoming IPv4 packets by priority on top of the UDP frame scheduler. TryEnqueue wraps
 * each packet in a data-type frame, and reads unwrap it back into a QueuedIncomingIpv4. The result
 * is four bounded lanes with the scheduler's burst rules, depth gauges and drop counters. A full
 * lane rejects the packet and counts a drop; nothing ever blocks the writer.
 */
namespace PelroTro.Transport.DataPlane;

public sealed record QueuedIncomingIpv4(
    byte[] Packet,
    UdpSendPriority Priority,
    DateTimeOffset EnqueuedAtUtc);

public sealed class BoundedIncomingIpv4Queue
{
    private readonly BoundedUdpPriorityQueue _scheduler;

    public BoundedIncomingIpv4Queue(
        int controlCapacity,
        int criticalCapacity,
        int acknowledgementCapacity,
        int dataCapacity,
        int criticalBurstLimit = 4,
        int acknowledgementBurstLimit = 8)
    {
        _scheduler = new BoundedUdpPriorityQueue(
            controlCapacity,
            criticalCapacity,
            acknowledgementCapacity,
            dataCapacity,
            criticalBurstLimit,
            acknowledgementBurstLimit);
    }

    public long ControlDepth => _scheduler.ControlDepth;
    public long CriticalDepth => _scheduler.CriticalDepth;
    public long AcknowledgementDepth => _scheduler.AcknowledgementDepth;
    public long DataDepth => _scheduler.DataDepth;
    public long TotalDepth => _scheduler.TotalDepth;
    public long MaxDepth => _scheduler.MaxDepth;
    public long Drops => _scheduler.DroppedTotal;

    public bool TryEnqueue(byte[] packet, UdpSendPriority priority, DateTimeOffset now)
    {
        // Only the payload, priority and timestamp are read back by Convert; the packet type and
        // the three numeric constructor arguments are fixed here and never used on this path.
        var frame = new UdpOutboundFrame(
            PelroTro.Protocol.DataPlane.UdpDataPlanePacketType.Data,
            packet,
            0u,
            0,
            1);
        // Passing DateTimeOffset.MinValue as now makes the scheduler stamp the frame with the
        // current UTC time instead.
        return _scheduler.TryEnqueue(new QueuedUdpFrame(frame, priority, now));
    }

    public async ValueTask<QueuedIncomingIpv4> ReadAsync(CancellationToken cancellationToken) =>
        Convert(await _scheduler.ReadAsync(cancellationToken).ConfigureAwait(false));

    public bool TryRead(out QueuedIncomingIpv4? packet)
    {
        // The scheduler sets queued to a non-null frame whenever it returns true, which the
        // null-forgiving operator relies on.
        if (_scheduler.TryRead(out var queued))
        {
            packet = Convert(queued!);
            return true;
        }

        packet = null;
        return false;
    }

    public void Complete() => _scheduler.Complete();

    private static QueuedIncomingIpv4 Convert(QueuedUdpFrame frame) => new(
        frame.Frame.Payload,
        frame.Priority,
        frame.EnqueuedAtUtc);
}
