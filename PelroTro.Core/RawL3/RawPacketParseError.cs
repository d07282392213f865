/*
 * Ways raw IPv4 packet parsing can fail; None, the zero value, means no error.
 */
namespace PelroTro.Core.RawL3;

public enum RawPacketParseError
{
    None = 0,
    TooShort,
    NotIpv4,
    InvalidHeaderLength,
    InvalidTotalLength,
    FragmentedIpv4NotSupported,
    UnsupportedProtocol,
    InvalidTransportHeader,
    UnsupportedIcmp
}
