using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using PelroTro.Core.Identity;

namespace PelroTro.Windows.Identity;

/// <summary>
/// Identity of this Windows installation, derived from its MachineGuid: "gw_" + 24 hex digits, and a
/// nine-digit display ID ("123 456 789") people can read out. The machine GUID itself never leaves the host.
/// </summary>
public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    private readonly Lazy<DeviceIdentity> _identity;

    public WindowsDeviceIdentityProvider()
        : this(ReadMachineGuid)
    {
    }

    internal WindowsDeviceIdentityProvider(Func<string?> readMachineGuid)
        => _identity = new Lazy<DeviceIdentity>(() => Create(readMachineGuid() ?? ReadFallbackId(), Environment.MachineName));

    public DeviceIdentity GetIdentity() => _identity.Value;

    public static DeviceIdentity Create(string machineGuid, string machineName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineGuid);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("PelroTro.Device.v1\n" + machineGuid.Trim().ToLowerInvariant()));
        var deviceId = "gw_" + Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
        var number = BinaryPrimitives.ReadUInt64BigEndian(hash.AsSpan(12, 8)) % 1_000_000_000UL;
        var digits = number.ToString("D9", CultureInfo.InvariantCulture);
        return new DeviceIdentity(deviceId, $"{digits[..3]} {digits[3..6]} {digits[6..]}", machineName);
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string is { Length: > 0 } value ? value : null;
    }

    // Without a MachineGuid, a random ID kept in the user's profile stands in for it.
    private static string ReadFallbackId()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelroTro", "device-id");
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
        {
            return existing.ToString("D");
        }

        var created = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, created);
        return created;
    }
}
