/*
 * Validates and canonicalizes values sent over the privileged network protocol, and throws
 * ArgumentException for any rejected input instead of returning a flag. Routes and interface
 * identifiers come back in a normalized form. LAN addresses and packet batches are only checked.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using PelroTro.Core.Configuration;

namespace PelroTro.Windows.Privileged;
/// <summary>Fail-closed validator for the privileged network protocol.</summary>
public static class PrivilegedNetworkValidation
{
    public static string NormalizeRoute(string value)
    {
        if (value == null || value.Length > 64 || !PublishedRouteInput.TryNormalize(value, out string normalized, out _))
        {
            throw new ArgumentException("A bounded IPv4 subnet is required.", nameof(value));
        }
        string[] parts = normalized.Split('/');
        byte[] address = IPAddress.Parse(parts[0]).GetAddressBytes();
        bool forbidden = int.Parse(parts[1], CultureInfo.InvariantCulture) == 0 || address[0] is 0 or 127 || address[0] >= 224;
        if (forbidden)
        {
            throw new ArgumentException("Default, loopback, multicast and unspecified network routes are forbidden.", nameof(value));
        }
        return normalized;
    }
    public static string NormalizeInterface(string? value, bool allowEmpty = false)
    {
        if (allowEmpty && string.IsNullOrEmpty(value)) { return ""; }
        if (value == null || value.Length > 40 || !Guid.TryParse(value, out Guid identifier) || identifier == Guid.Empty)
        {
            throw new ArgumentException("A Windows LAN interface GUID is required.", nameof(value));
        }
        // The "B" format returns the braced form, so every accepted spelling of the same GUID maps
        // to one canonical string.
        return identifier.ToString("B");
    }
    public static void ValidateLanAddress(string? value, int prefixLength)
    {
        if (value == null || value.Length > 15 || !IPAddress.TryParse(value, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork || prefixLength is < 1 or > 32)
        {
            throw new ArgumentException("A bounded IPv4 host address and prefix are required.", nameof(value));
        }
        byte[] bytes = address.GetAddressBytes();
        if (bytes[0] is 0 or 127 || bytes[0] >= 224 || address.Equals(IPAddress.Broadcast))
        {
            throw new ArgumentException("Unspecified, loopback, broadcast and multicast addresses are forbidden.", nameof(value));
        }
    }
    public static void ValidatePackets(IReadOnlyList<byte[]> packets)
    {
        ArgumentNullException.ThrowIfNull(packets);
        if (packets.Count is < 1 or > 64)
        {
            throw new ArgumentException("Packet batch exceeds the supported bound.", nameof(packets));
        }
        int total = 0;
        foreach (byte[]? bytes in packets)
        {
            // The first byte must be 0x4N, where 4 is the version nibble and N×4 is the header
            // length in bytes, so 0x45 gives 20. The big-endian total-length field in bytes 2–3
            // must equal the array length, which rejects truncated or padded packets.
            if (bytes == null || bytes.Length is < 20 or > 65535 || bytes[0] >> 4 != 4 || (bytes[0] & 15) * 4 < 20 || (bytes[0] & 15) * 4 > bytes.Length || ((bytes[2] << 8) | bytes[3]) != bytes.Length)
            {
                throw new ArgumentException("Only complete bounded IPv4 packets are accepted.", nameof(packets));
            }
            total = checked(total + bytes.Length);
            if (total > 4 * 1024 * 1024)
            {
                throw new ArgumentException("Packet batch exceeds the byte bound.", nameof(packets));
            }
        }
    }
}
