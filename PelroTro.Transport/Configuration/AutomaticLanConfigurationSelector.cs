/*
 * Picks which LAN adapter in a client snapshot should have its IPv4 addresses published as routes,
 * or returns null when none qualifies. Select keeps adapters whose status is "Up" (any case) and
 * that IsPhysicalEthernet accepts, and derives their routes with GetRoutes. Adapters left with no
 * routes are dropped, and the rest are ordered by Score and then by lower InterfaceIndex. The
 * winner's id and routes, plus a reason text, form the decision.
 */
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Configuration;

public static class AutomaticLanConfigurationSelector
{
    public static AutomaticLanConfigurationDecision? Select(
        ClientLanSnapshotDto snapshot,
        string? preferredInterfaceId)
    {
        // The preferred bonus of 1000 is more than the 160 all other bonuses can add, so an
        // eligible preferred adapter always comes first.
        var candidates = snapshot.Adapters
            .Where(adapter => string.Equals(adapter.Status, "Up", StringComparison.OrdinalIgnoreCase)
                              && IsPhysicalEthernet(adapter))
            .Select(adapter => new
            {
                Adapter = adapter,
                Routes = GetRoutes(adapter),
                Score = Score(adapter, preferredInterfaceId)
            })
            .Where(item => item.Routes.Count > 0)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Adapter.InterfaceIndex)
            .ToArray();

        if (candidates.Length == 0)
        {
            return null;
        }

        var winner = candidates[0];
        // The preferred-id check runs before the gateway count, so a preferred adapter without
        // gateways still gets the preferred reason.
        var reason = string.Equals(
            winner.Adapter.Id,
            preferredInterfaceId,
            StringComparison.OrdinalIgnoreCase)
            ? "сохранённый ранее LAN-адаптер снова доступен"
            : winner.Adapter.Gateways.Count == 0
                ? "выбран подключённый физический Ethernet без интернет-шлюза"
                : "выбран наиболее подходящий подключённый физический Ethernet";

        return new AutomaticLanConfigurationDecision(
            winner.Adapter.Id,
            winner.Routes,
            reason);
    }

    internal static bool IsPhysicalEthernet(ClientLanAdapterDto adapter)
    {
        if (adapter.IsLikelyVirtual)
        {
            return false;
        }

        var type = adapter.Type ?? "";
        // Exclusion words are checked before "Ethernet" is looked for, so a type containing both
        // "Tunnel" and "Ethernet" is rejected. A null type counts as empty, which leaves Name or
        // Description to qualify the adapter.
        if (type.Contains("Wireless", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Tunnel", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Loopback", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Ppp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return type.Contains("Ethernet", StringComparison.OrdinalIgnoreCase)
               || adapter.Name?.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) == true
               || adapter.Description?.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Example: a preferred adapter with no gateways, Type "Ethernet", Name "Ethernet" and two IPv4
    /// addresses scores 1000+100+30+20+2 = 1152. Another with a gateway, Type "Ethernet", Name
    /// "Ethernet 2" and one address scores 30+1 = 31.
    /// </summary>
    internal static int Score(ClientLanAdapterDto adapter, string? preferredInterfaceId)
    {
        var score = 0;
        if (string.Equals(adapter.Id, preferredInterfaceId, StringComparison.OrdinalIgnoreCase))
        {
            score += 1000;
        }

        if (adapter.Gateways.Count == 0)
        {
            score += 100;
        }

        if (adapter.Type?.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) == true)
        {
            score += 30;
        }

        if (string.Equals(adapter.Name, "Ethernet", StringComparison.OrdinalIgnoreCase))
        {
            score += 20;
        }

        score += Math.Min(10, adapter.Ipv4Addresses.Count);
        return score;
    }

    private static IReadOnlyList<string> GetRoutes(ClientLanAdapterDto adapter)
    {
        var routes = new List<string>();
        foreach (var address in adapter.Ipv4Addresses)
        {
            // The link-local and loopback prefixes are tested on the text before any "/", while
            // TryNormalize gets the whole entry. Rejected entries and normalized duplicates
            // (compared ignoring case) are skipped, and first-seen order is kept.
            var value = address.Split('/', 2, StringSplitOptions.TrimEntries)[0];
            if (value.StartsWith("169.254.", StringComparison.Ordinal)
                || value.StartsWith("127.", StringComparison.Ordinal)
                || !PublishedRouteInput.TryNormalize(address, out var normalized, out _)
                || routes.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            routes.Add(normalized);
        }

        return routes;
    }
}
