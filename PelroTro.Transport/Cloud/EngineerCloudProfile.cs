/*
 * Defines the cloud profile payload, which holds engineer settings and a list of clients with IPv4
 * routes, plus the envelope that carries it with revision and update stamps. Validate checks the
 * whole tree before use and throws InvalidDataException at the first broken rule: version 1, a
 * known theme and palette, at most 1000 clients, unique digit-only display ids, and at most 64
 * routes per client.
 */
using System.Net;
using System.Net.Sockets;
using System.Linq;
namespace PelroTro.Transport.Cloud;

public sealed record EngineerCloudProfile(int Version, string EngineerName, string Palette, string Theme,
    IReadOnlyList<EngineerCloudClient> Clients)
{
    public void Validate()
    {
        if (Version != 1 || string.IsNullOrWhiteSpace(EngineerName) || EngineerName.Length > 80
            || Theme is not ("Dark" or "Light")
            || Palette is not ("pelrotro" or "north" or "emerald" or "amethyst" or "amber" or "signal-lime")
            || Clients is null || Clients.Count > 1000)
            throw new InvalidDataException("Недопустимые настройки облачного профиля.");
        // The ordinal set makes a duplicate display id fail when Add returns false. Ids are
        // compared exactly as given, without whitespace normalization.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var client in Clients)
        {
            if (client is null || client.DisplayId is null || client.DisplayId.Length < 6 || client.DisplayId.Length > 16 ||
                !client.DisplayId.All(static c => c is >= '0' and <= '9') || !ids.Add(client.DisplayId) ||
                client.Name is null || client.Name.Length > 120 || client.Routes is null || client.Routes.Count > 64)
                throw new InvalidDataException("Недопустимый список клиентов в облачном профиле.");
            foreach (var route in client.Routes)
            {
                var parts = route?.Destination?.Split('/');
                if (parts is not { Length: 2 } || !IPAddress.TryParse(parts[0], out var ip) ||
                    ip.AddressFamily != AddressFamily.InterNetwork || !int.TryParse(parts[1], out var prefix)
                    || prefix is < 0 or > 32 || route?.Note is { Length: > 500 })
                    throw new InvalidDataException("Недопустимый маршрут в облачном профиле.");
            }
        }
    }

    /// <summary>
    /// Removes every whitespace character, so "123 456" becomes "123456"; a null value throws from
    /// Where.
    /// </summary>
    public static string NormalizeDisplayId(string value) => string.Concat(value.Where(static c => !char.IsWhiteSpace(c)));
}

public sealed record EngineerCloudClient(string DisplayId, string Name, bool Favorite,
    IReadOnlyList<EngineerCloudRoute> Routes, bool Discovery,
    bool? Broadcast, bool? Multicast);

public sealed record EngineerCloudRoute(string Destination, string? Note, bool? AutomaticPrefix = null);

public sealed record EngineerCloudEnvelope(long Revision, long Updated, EngineerCloudProfile Profile);
