/*
 * Sorts an IPv4 destination into multicast, broadcast or neither, and maps that kind onto the
 * Gateway's broadcast and multicast switches. A directed broadcast is recognised only as the
 * all-ones host address inside one of the published IPv4 routes passed in.
 */
using System.Net;
using System.Net.Sockets;
using PelroTro.Core.Routing;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Recognises UDP discovery destinations (limited or directed broadcast of a published route,
/// IPv4 multicast) and decides whether the Gateway policy lets them reach the LAN.
/// </summary>
public static class UdpDiscoveryClassifier
{
    public static UdpDiscoveryKind ClassifyDestination(IPAddress destination, IEnumerable<string> publishedRoutes)
    {
        if (destination.AddressFamily != AddressFamily.InterNetwork)
        {
            return UdpDiscoveryKind.None;
        }

        var bytes = destination.GetAddressBytes();
        if (bytes[0] is >= 224 and <= 239)
        {
            return UdpDiscoveryKind.Multicast;
        }

        if (destination.Equals(IPAddress.Broadcast) || IsDirectedBroadcast(destination, publishedRoutes))
        {
            return UdpDiscoveryKind.Broadcast;
        }

        return UdpDiscoveryKind.None;
    }

    public static bool IsAllowedDestination(
        IPAddress destination,
        IEnumerable<string> publishedRoutes,
        bool allowBroadcast,
        bool allowMulticast)
    {
        return ClassifyDestination(destination, publishedRoutes) switch
        {
            UdpDiscoveryKind.Broadcast => allowBroadcast,
            UdpDiscoveryKind.Multicast => allowMulticast,
            _ => false
        };
    }

    private static bool IsDirectedBroadcast(IPAddress destination, IEnumerable<string> publishedRoutes)
    {
        foreach (var route in publishedRoutes)
        {
            // Routes that fail to parse or are not IPv4 are skipped rather than rejected, as are
            // prefixes longer than 30, since /31 and /32 have no separate broadcast address.
            if (!CidrBlock.TryParse(route, out var cidr) ||
                cidr!.Network.AddressFamily != AddressFamily.InterNetwork ||
                cidr.PrefixLength > 30 ||
                !cidr.Contains(destination))
            {
                continue;
            }

            var candidate = destination.GetAddressBytes();
            var hostBits = 32 - cidr.PrefixLength;
            var hostMask = hostBits == 32 ? uint.MaxValue : (1u << hostBits) - 1;
            var value = ((uint)candidate[0] << 24) | ((uint)candidate[1] << 16) | ((uint)candidate[2] << 8) | candidate[3];
            if ((value & hostMask) == hostMask)
            {
                return true;
            }
        }

        return false;
    }
}
