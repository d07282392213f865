namespace PelroTro.Core.Configuration;

/// <summary>The routes a gateway publishes: the route list, or the single legacy subnet.</summary>
public static class GatewayPublishedRoutes
{
    public static IReadOnlyList<string> Get(GatewayOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var source = options.PublishedSubnets is { Count: > 0 } routes
            ? routes
            : new List<string> { options.PublishedSubnet };
        return source
            .Where(route => !string.IsNullOrWhiteSpace(route))
            .Select(route => PublishedRouteInput.TryNormalize(route, out var normalized, out _)
                ? normalized
                : route.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Discovery (broadcast/multicast) needs at least one published IPv4 subnet, not only single hosts.</summary>
    public static bool SupportsDiscovery(IEnumerable<string> routes) =>
        routes.Any(route => PelroTro.Core.Routing.CidrBlock.TryParse(route, out var cidr) &&
            cidr!.Network.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
            cidr.PrefixLength <= 30);
}
