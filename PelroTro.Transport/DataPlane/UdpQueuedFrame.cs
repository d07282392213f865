using PelroTro.Protocol.DataPlane;

namespace PelroTro.Transport.DataPlane;

/// <summary>
/// An outbound UDP data-plane frame waiting in a bounded transmit queue.
/// </summary>
public sealed record QueuedUdpFrame(
    UdpOutboundFrame Frame,
    UdpSendPriority Priority,
    DateTimeOffset EnqueuedAtUtc = default);
