/*
 * The two directions a NAT packet can travel, fixed at 0 and 1.
 */
namespace PelroTro.Core.RawL3;

public enum NatPacketDirection
{
    EngineerToLan = 0,
    LanToEngineer = 1
}
