using System.Net;

namespace PelroTro.Core.RawL3;

/// <summary>
/// Non-owning metadata view of the preserved IPv4 packet buffer.
/// </summary>
public readonly record struct RawIpv4PacketView(
    IPAddress SourceAddress,
    IPAddress DestinationAddress,
    RawIpProtocol Protocol,
    int HeaderLength,
    int TotalLength,
    int TransportOffset,
    int TransportLength,
    ushort SourcePortOrIdentifier,
    ushort DestinationPort,
    /// <summary>
    /// Gets TCP flags when applicable.
    /// </summary>
    byte TcpFlags,
    /// <summary>
    /// Gets the ICMP type when applicable.
    /// </summary>
    byte IcmpType
)
{
    /// <summary>
    /// Gets whether the packet is TCP.
    /// </summary>
    public bool IsTcp => Protocol == RawIpProtocol.Tcp;

    /// <summary>
    /// Gets whether the packet is UDP.
    /// </summary>
    public bool IsUdp => Protocol == RawIpProtocol.Udp;

    /// <summary>
    /// Gets whether the packet is a normal ICMP echo request/reply.
    /// </summary>
    public bool IsIcmpEcho =>
        Protocol == RawIpProtocol.Icmp && IcmpType is 0 or 8;
}
