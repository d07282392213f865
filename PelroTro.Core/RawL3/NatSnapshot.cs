using System.Net;

namespace PelroTro.Core.RawL3;

/// <summary>
/// Immutable durable projection of one translation lease.
/// </summary>
public sealed record NatMappingSnapshot(
    RawIpProtocol Protocol,
    Guid LanInterfaceId,
    int LanInterfaceIndex,
    IPAddress LanAddress,
    byte LanPrefixLength,
    IPAddress OriginalSourceAddress,
    ushort OriginalSourcePortOrIdentifier,
    IPAddress OriginalDestinationAddress,
    ushort OriginalDestinationPort,
    ushort TranslatedPortOrIdentifier,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastActivityUtc,
    long OutboundPackets,
    long InboundPackets,
    long OutboundBytes,
    long InboundBytes,
    NatTcpState TcpState,
    NatMappingRemovalReason RemovalReason,
    bool AllowMultipleResponders = false);
