/*
 * Picks the client LAN adapter that serves a set of requested IPv4 routes, and returns a
 * resolution record with a status, the chosen adapter, the candidates considered and a user-facing
 * message. Resolve first parses the routes, then keeps adapters that are up, look like LAN ports
 * and have connected networks covering every route. A saved preferred adapter wins if it is among
 * them; otherwise host-only adapters are dropped and physical ports are preferred over virtual
 * ones. When nothing covers the routes, it falls back to an unconfigured physical Ethernet port
 * and reports that it needs configuration.
 */
using System.Net;
using PelroTro.Core.Routing;
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Configuration;

public sealed record LanAdapterResolution(
    LanAdapterResolutionStatus Status,
    ClientLanAdapterDto? Adapter,
    IReadOnlyList<ClientLanAdapterDto> Candidates,
    string Message)
{
    /// <summary>
    /// True only for the Selected status with an adapter; NeedsConfiguration also carries an
    /// adapter but still counts as not successful.
    /// </summary>
    public bool Success => Status == LanAdapterResolutionStatus.Selected && Adapter is not null;
}

/// <summary>
/// Stateless helper; every result is computed from the snapshot and arguments of a single call.
/// </summary>
public static class RouteAwareLanAdapterSelector
{
    public static LanAdapterResolution Resolve(
        ClientLanSnapshotDto snapshot,
        IReadOnlyList<string> requestedRoutes,
        string? preferredInterfaceId = null,
        string? standardInterfaceId = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        if (!TryParseRoutes(requestedRoutes, out var routes))
        {
            return new LanAdapterResolution(
                LanAdapterResolutionStatus.InvalidRoutes,
                null,
                Array.Empty<ClientLanAdapterDto>(),
                "Проверьте адреса и маски сети. Для автовыбора нужны IPv4-маршруты /1–/32.");
        }

        // Duplicate Ids (compared case-insensitively) keep only their first occurrence, and
        // sorting by name then Id gives a stable order for the ambiguity message.
        var compatible = (snapshot.Adapters ?? Array.Empty<ClientLanAdapterDto>())
            .Where(adapter => Covers(adapter, routes))
            .GroupBy(adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(adapter => adapter.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The preferred adapter is kept even if it is host-only or virtual, because those filters
        // run only after this check.
        var preserved = compatible.FirstOrDefault(adapter =>
            string.Equals(adapter.Id, preferredInterfaceId, StringComparison.OrdinalIgnoreCase));
        if (preserved is not null)
        {
            return new LanAdapterResolution(
                LanAdapterResolutionStatus.Selected,
                preserved,
                compatible,
                $"Выбран сохранённый адаптер «{preserved.Name}»: он доступен для всех указанных маршрутов.");
        }

        // Host-only adapters are used only when they are the preserved choice above;
        // automatic selection never picks one.
        compatible = compatible.Where(adapter => !IsHostOnly(adapter)).ToArray();

        // Once any physical port is compatible, never let automatic discovery choose a virtual adapter.
        if (compatible.Any(adapter => !adapter.IsLikelyVirtual))
            compatible = compatible.Where(adapter => !adapter.IsLikelyVirtual).ToArray();

        if (compatible.Length == 1)
        {
            var selected = compatible[0];
            // A reason prefix is added only when a preferred Id was given, since reaching this
            // point means that adapter was absent or did not cover the routes.
            var reason = string.IsNullOrWhiteSpace(preferredInterfaceId)
                ? ""
                : "Сохранённый адаптер не подходит текущей сети. ";
            return new LanAdapterResolution(
                LanAdapterResolutionStatus.Selected,
                selected,
                compatible,
                reason + $"Автоматически выбран «{selected.Name}».");
        }

        if (compatible.Length > 1)
        {
            // No adapter is returned here; the caller gets the sorted candidate list and must let
            // the user choose.
            return new LanAdapterResolution(
                LanAdapterResolutionStatus.Ambiguous,
                null,
                compatible,
                "Подходят несколько адаптеров: " +
                string.Join(", ", compatible.Select(adapter => $"«{adapter.Name}»")) +
                ". Выберите нужный в разделе «Адаптеры» и повторите «Применить».");
        }

        // Fall back to a physical LAN port that is not yet configured for the requested routes.
        var candidates = (snapshot.Adapters ?? Array.Empty<ClientLanAdapterDto>())
            .Where(adapter => IsLanInterface(adapter))
            .Where(AutomaticLanConfigurationSelector.IsPhysicalEthernet)
            .Where(adapter => !IsHostOnly(adapter))
            .ToArray();
        // The standard interface wins if it is a candidate; otherwise ports that are up come
        // first, then higher Score, then lower InterfaceIndex. Candidates need not be up, so a
        // port with no cable can still be chosen.
        var preserved_ = candidates.FirstOrDefault(a => string.Equals(a.Id, standardInterfaceId, StringComparison.OrdinalIgnoreCase))
                      ?? candidates
                         .OrderByDescending(a => string.Equals(a.Status, "Up", StringComparison.OrdinalIgnoreCase))
                         .ThenByDescending(a => AutomaticLanConfigurationSelector.Score(a, null))
                         .ThenBy(a => a.InterfaceIndex)
                         .FirstOrDefault();
        if (preserved_ is not null)
        {
            var status = string.Equals(preserved_.Status, "Up", StringComparison.OrdinalIgnoreCase)
                ? "Настройте адрес порта в разделе «Адаптеры» и повторите «Применить»."
                : "Подключите кабель, настройте адрес порта в разделе «Адаптеры» и повторите «Применить».";
            return new LanAdapterResolution(
                LanAdapterResolutionStatus.NeedsConfiguration,
                preserved_,
                candidates,
                $"Выбран «{preserved_.Name}». Порт не настроен для {string.Join(", ", requestedRoutes)}. {status}");
        }

        // Reached only when no adapter covers the routes and no physical LAN port exists.
        return new LanAdapterResolution(
            LanAdapterResolutionStatus.NoMatch,
            null,
            Array.Empty<ClientLanAdapterDto>(),
            "Ни один адаптер Client не настроен для всех указанных маршрутов. " +
            "Проверьте кабель или выберите физический порт в разделе «Адаптеры».");
    }

    /// <summary>
    /// Applies the same coverage test Resolve uses to one adapter, and returns false when the
    /// routes fail to parse.
    /// </summary>
    public static bool IsCompatible(ClientLanAdapterDto adapter, IReadOnlyList<string> requestedRoutes)
        => TryParseRoutes(requestedRoutes, out var routes) && Covers(adapter, routes);

    /// <summary>
    /// Matches name or description text case-insensitively, with or without a hyphen.
    /// </summary>
    private static bool IsHostOnly(ClientLanAdapterDto adapter)
    {
        var identity = $"{adapter.Name} {adapter.Description}";
        return identity.Contains("host-only", StringComparison.OrdinalIgnoreCase) ||
               identity.Contains("host only", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLanInterface(ClientLanAdapterDto adapter)
    {
        if (adapter is null || string.IsNullOrWhiteSpace(adapter.Id))
            return false;

        // Markers are matched as substrings anywhere in name, description and type, so any adapter
        // whose text contains one of them is excluded.
        var identity = $"{adapter.Name} {adapter.Description} {adapter.Type}";
        var excluded = new[]
        {
            "PelroTro", "Loopback", "Tunnel", "Ppp", "Wintun", "WireGuard", "VPN",
            "Tailscale", "ZeroTier", "TAP-Windows", "Wi-Fi Direct", "Bluetooth"
        };
        return !excluded.Any(marker =>
            identity.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool Covers(ClientLanAdapterDto adapter, IReadOnlyList<CidrBlock> routes)
    {
        if (adapter is null ||
            !string.Equals(adapter.Status, "Up", StringComparison.OrdinalIgnoreCase) ||
            !IsLanInterface(adapter))
        {
            return false;
        }

        // Addresses that fail to parse, have an out-of-range prefix or an unusable network are
        // skipped silently instead of failing the whole adapter.
        var connected = (adapter.Ipv4Addresses ?? Array.Empty<string>())
            .Select(value => CidrBlock.TryParse(value, out var parsed) ? parsed : null)
            .Where(cidr => cidr is { PrefixLength: >= 1 and <= 32 } &&
                           IsUsableAddress(cidr.Network))
            .Cast<CidrBlock>()
            .ToArray();

        return routes.All(route => connected.Any(lan =>
            route.PrefixLength >= lan.PrefixLength && lan.Contains(route.Network)));
    }

    private static bool TryParseRoutes(IReadOnlyList<string>? requested, out IReadOnlyList<CidrBlock> routes)
    {
        var parsed = new List<CidrBlock>();
        // The out value is assigned before any check, so callers always receive a list, which may
        // be partly filled when parsing fails.
        routes = parsed;
        // Between 1 and 256 routes are accepted; null or empty input fails.
        if (requested is null or { Count: < 1 or > 256 })
            return false;

        foreach (var value in requested)
        {
            if (!CidrBlock.TryParse(value, out var cidr) || cidr is null ||
                cidr.PrefixLength < 1 || !IsUsableAddress(cidr.Network))
                return false;
            parsed.Add(cidr);
        }
        return true;
    }

    /// <summary>
    /// Accepts only 4-byte IPv4 addresses and rejects 0.x, loopback 127.x, link-local 169.254.x and
    /// everything from 224.x upward, which covers multicast and reserved space.
    /// </summary>
    private static bool IsUsableAddress(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 &&
               bytes[0] > 0 && bytes[0] < 224 && bytes[0] != 127 &&
               !(bytes[0] == 169 && bytes[1] == 254);
    }
}
