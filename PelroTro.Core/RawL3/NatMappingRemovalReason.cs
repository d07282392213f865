/*
 * Why a NAT mapping was removed; None is zero, so a default value means no reason.
 */
namespace PelroTro.Core.RawL3;

public enum NatMappingRemovalReason
{
    None = 0,
    TcpReset,
    TcpFinished,
    TcpIdleTimeout,
    UdpIdleTimeout,
    IcmpIdleTimeout,
    SessionEnded,
    RouteWithdrawn,
    InterfaceRemoved,
    CapacityEviction,
    Shutdown,
    InvalidState
}
