/*
 * Reads update and server connection settings from appsettings.json next to the executable. If a
 * per-user server catalog file exists, it points those settings at the catalog's active server.
 * Load sets the product name from the role and resolves the catalog path: rooted names are used as
 * given, other names go under roaming AppData\PelroTro. The path is checked with
 * InstallerPackagePathPolicy and the file is capped at 1 MiB before ApplyActiveServer edits both
 * option objects in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using PelroTro.Privileged;

namespace PelroTro.Windows.Privileged;

internal static class InstallerMigrationConfiguration
{
    internal static (UpdateOptions Updates, ServerConnectionOptions Server) Load(PrivilegedRole role)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        // Web defaults match property names case-insensitively in camelCase, and the string enum
        // converter lets enum values appear by name in the JSON.
        var serialization = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };
        var updates = document.RootElement.GetProperty("Updates").Deserialize<UpdateOptions>(serialization)
            ?? throw new InvalidDataException("Отсутствуют параметры обновления.");
        var server = document.RootElement.GetProperty("ServerConnection").Deserialize<ServerConnectionOptions>(serialization)
            ?? throw new InvalidDataException("Отсутствуют параметры сервера.");
        // A missing or null ServerCatalog section falls back to a default ServerCatalogOptions, so
        // the catalog file name then comes from that type's defaults.
        var catalogReference = document.RootElement.TryGetProperty("ServerCatalog", out var reference)
            ? reference.Deserialize<ServerCatalogOptions>(serialization) ?? new ServerCatalogOptions()
            : new ServerCatalogOptions();
        updates.ProductName = role == PrivilegedRole.Engineer ? "PelroTro Engineer" : "PelroTro Client";
        var catalog = Path.IsPathRooted(catalogReference.FileName)
            ? catalogReference.FileName
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", catalogReference.FileName);
        // Without a catalog file the appsettings values are returned unchanged except for
        // ProductName.
        if (File.Exists(catalog))
        {
            InstallerPackagePathPolicy.RequireLocalFile(catalog);
            using var stream = new FileStream(catalog, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size check uses the opened stream, so it applies to the file actually being
            // read; 1_048_576 bytes is 1 MiB.
            if (stream.Length > 1_048_576) throw new InvalidDataException("Каталог серверов слишком велик.");
            var serialized = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            serialized.Converters.Add(new JsonStringEnumConverter());
            ApplyActiveServer(JsonSerializer.Deserialize<ServerCatalogDocument>(stream, serialized)
                ?? throw new InvalidDataException("Каталог серверов пуст."), server, updates);
        }
        return (updates, server);
    }

    internal static void ApplyActiveServer(ServerCatalogDocument catalog, ServerConnectionOptions server, UpdateOptions updates)
    {
        // No match, or only disabled matches, throws InvalidDataException; more than one enabled
        // entry with the same id (compared case-insensitively) makes SingleOrDefault throw.
        var entry = catalog.Servers.SingleOrDefault(value => value.Enabled && string.Equals(value.Id, catalog.ActiveServerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Не найден выбранный сервер PelroTro.");
        // The entry must be an absolute URL with no user info and no fragment.
        if (!Uri.TryCreate(entry.BaseUrl, UriKind.Absolute, out var origin) || origin.UserInfo.Length != 0 || origin.Fragment.Length != 0)
            throw new InvalidDataException("Недопустимый адрес выбранного сервера.");
        // A null FallbackBaseUrls counts as empty, and values that do not parse as absolute URIs
        // are skipped rather than failing.
        var managed = new[] { server.ServerBaseUrl }.Concat(server.FallbackBaseUrls ?? [])
            .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null)
            .Any(value => value is not null && InsecureHttpCompatibilityPolicy.SameOrigin(value, origin));
        // When the chosen server shares no origin with any configured base or fallback URL,
        // failover, fallback addresses, the fixed connect IP and the insecure-HTTP origin are
        // cleared, so settings for the configured servers are not applied to a different one.
        if (!managed)
        {
            server.AutoFailoverEnabled = false;
            server.FallbackBaseUrls = [];
            server.FallbackConnectIpAddress = "";
            server.InsecureHttpCompatibilityOrigin = "";
        }
        var manifest = new Uri(updates.ManifestUrl, UriKind.Absolute);
        updates.ManifestUrl = new Uri(new Uri(origin.GetLeftPart(UriPartial.Authority)), manifest.PathAndQuery).AbsoluteUri;
        // The entry's BaseUrl string is stored as written, not normalized.
        server.ServerBaseUrl = entry.BaseUrl;
    }
}
