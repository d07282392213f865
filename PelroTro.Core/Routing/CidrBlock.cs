using System.Net;

namespace PelroTro.Core.Routing;

public sealed record CidrBlock(IPAddress Network, int PrefixLength)
{
    public static bool TryParse(string? value, out CidrBlock? cidr)
    {
        cidr = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address))
        {
            return false;
        }

        var maxPrefix = address.GetAddressBytes().Length * 8;
        var prefix = maxPrefix;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > maxPrefix))
        {
            return false;
        }

        cidr = new CidrBlock(new IPAddress(Mask(address.GetAddressBytes(), prefix)), prefix);
        return true;
    }

    public bool Contains(IPAddress address)
    {
        var network = Network.GetAddressBytes();
        var candidate = address.GetAddressBytes();
        return network.Length == candidate.Length &&
            Mask(network, PrefixLength).AsSpan().SequenceEqual(Mask(candidate, PrefixLength));
    }

    public override string ToString() => $"{Network}/{PrefixLength}";

    private static byte[] Mask(byte[] bytes, int prefix)
    {
        for (var i = 0; i < bytes.Length; i++)
        {
            var bits = Math.Clamp(prefix - i * 8, 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - bits));
        }

        return bytes;
    }
}
