/*
 * TCP connection stages for a NAT mapping; None is the zero default.
 */
namespace PelroTro.Core.RawL3;

public enum NatTcpState
{
    None = 0,
    SynSeen,
    Established,
    Finishing,
    Closed,
    Reset
}
