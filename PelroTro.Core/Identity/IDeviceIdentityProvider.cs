/*
 * Supplies a DeviceIdentity through one parameterless GetIdentity call.
 */
namespace PelroTro.Core.Identity;

public interface IDeviceIdentityProvider
{
    DeviceIdentity GetIdentity();
}
