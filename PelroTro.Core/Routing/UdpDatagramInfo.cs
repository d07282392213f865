/*
 * Holds the addresses, ports and payload of one parsed UDP datagram.
 */
using System.Net;

namespace PelroTro.Core.Routing;

public readonly record struct UdpDatagramInfo(
    IPAddress Source,
    IPAddress Destination,
    ushort SourcePort,
    ushort DestinationPort,
    byte[] Payload);
