/*
 * Value-equal record of a device's two ids and its machine name.
 */
namespace PelroTro.Core.Identity;

public sealed record DeviceIdentity(
    string DeviceId,
    string DisplayId,
    string MachineName);
