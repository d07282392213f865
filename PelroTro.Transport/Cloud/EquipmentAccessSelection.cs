/*
 * Checks equipment routes as single IPv4 addresses written with a /32 mask and throws on any other
 * form. It then counts distinct addresses against a maximum and returns them sorted as strings.
 */
using System.Net;
using System.Net.Sockets;

namespace PelroTro.Transport.Cloud;

public static class EquipmentAccessSelection
{
    public static IReadOnlyList<string> ExactIps(IEnumerable<string> routes, int maximum)
    {
        // A zero or negative maximum returns an empty list without reading routes.
        if (maximum <= 0) return [];
        var ips = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in routes)
        {
            var parts = item.Split('/', StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || parts[1] != "32" || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                throw new InvalidOperationException($"Ваш уровень разрешает {maximum} IP оборудования одновременно. Укажите конкретные IP с маской /32; подсеть целиком недоступна.");
            // The parsed address's text is stored, so duplicate addresses written differently
            // count once.
            ips.Add(address.ToString());
        }
        if (ips.Count == 0 || ips.Count > maximum)
            throw new InvalidOperationException($"Одновременно можно использовать не более {maximum} IP оборудования. Укажите конкретные IP с маской /32.");
        return ips.OrderBy(value => value, StringComparer.Ordinal).ToArray();
    }
}
