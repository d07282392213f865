/*
 * Holds the fields of one parsed TCP segment and its payload, and exposes the control flags as
 * booleans.
 */
using System.Net;

namespace PelroTro.Core.Routing;

public readonly record struct TcpSegmentInfo(
    IPAddress Source,
    IPAddress Destination,
    ushort SourcePort,
    ushort DestinationPort,
    uint SequenceNumber,
    uint AcknowledgementNumber,
    byte Flags,
    ushort WindowSize,
    byte[] Payload)
{
    /// <summary>
    /// Masks follow the TCP flag byte: FIN 0x01, SYN 0x02, RST 0x04, ACK 0x10.
    /// </summary>
    public bool IsSyn => (Flags & 0x02) != 0;

    public bool IsAck => (Flags & 0x10) != 0;

    public bool IsFin => (Flags & 0x01) != 0;

    public bool IsRst => (Flags & 0x04) != 0;
}
