/*
 * Byte-sized IP protocol numbers using the standard values 1, 6 and 17.
 */
namespace PelroTro.Core.RawL3;

public enum RawIpProtocol : byte
{
    Icmp = 1,
    Tcp = 6,
    Udp = 17
}
