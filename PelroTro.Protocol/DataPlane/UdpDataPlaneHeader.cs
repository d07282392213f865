namespace PelroTro.Protocol.DataPlane;

/// <summary>
/// Открытый (аутентифицируемый как AAD) 56-байтный заголовок датаграммы data plane v1:
/// magic(4) version(1) type(1) flags(2) session(16) keyId(4) sequence(8) timestamp(8)
/// fragmentId(4) fragmentIndex(2) fragmentCount(2) payloadLength(2) reserved(2).
/// </summary>
public readonly record struct UdpDataPlaneHeader(
    UdpDataPlanePacketType PacketType,
    UdpDataPlaneFlags Flags,
    Guid SessionId,
    uint KeyId,
    ulong Sequence,
    ulong TimestampUnixMs,
    uint FragmentId,
    ushort FragmentIndex,
    ushort FragmentCount,
    ushort PayloadLength);
