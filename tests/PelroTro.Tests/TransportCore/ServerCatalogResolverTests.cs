/*
 * Tests how the resolver reads the local server catalog, migrates known legacy entries, and picks
 * the active server when configured options are the fallback. Each test writes `servers.json` in
 * web JSON form, builds a resolver over it, and checks both the resolved server and what a later
 * `Load` finds in the file. A migration that applies is written back to disk.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using Xunit;

namespace PelroTro.Tests.TransportCore;

public sealed class ServerCatalogResolverTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("pelrotro-catalog-").FullName;
    private string CatalogPath => Path.Combine(_directory, "servers.json");

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Shared configured connection: production as primary, one backup, automatic failover on.
    /// </summary>
    private static readonly ServerConnectionOptions Configured = new()
    {
        ServerBaseUrl = "https://production.test/",
        FallbackBaseUrls = ["https://backup.test/"],
        AutoFailoverEnabled = true,
    };

    private ServerCatalogResolver Resolver(Action<ServerCatalogOptions> configure)
    {
        // The SHA-256 lists start empty, so each test's matches come only from the URL lists it
        // sets in `configure`.
        var options = new ServerCatalogOptions
        {
            FileName = CatalogPath,
            LegacyPrimaryBaseUrlSha256 = [],
            KnownLegacyStagingBaseUrlSha256 = [],
            KnownLegacyPublicFallbackBaseUrlSha256 = [],
        };
        configure(options);
        return new ServerCatalogResolver(Options.Create(options), NullLogger<ServerCatalogResolver>.Instance);
    }

    /// <summary>
    /// Web defaults write camelCase names, the same shape the resolver reads back.
    /// </summary>
    private void WriteCatalog(string? activeId, params ServerCatalogEntry[] servers)
        => File.WriteAllText(CatalogPath, JsonSerializer.Serialize(
            new ServerCatalogDocument { ActiveServerId = activeId, Servers = servers.ToList() },
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    private static ServerCatalogEntry Entry(string id, string url, int priority = 10) => new() { Id = id, Name = id, BaseUrl = url, Priority = priority };

    /// <summary>
    /// Row one moves: the id is `primary` and the URL equals the legacy URL once the trailing slash
    /// is ignored. Row two keeps its own URL under the `primary` id. Row three keeps the legacy URL
    /// under a different id.
    /// </summary>
    [Theory]
    [InlineData("primary", "https://legacy.test", "https://production.test/")]
    [InlineData("primary", "https://own-server.test/", "https://own-server.test/")]
    [InlineData("mine", "https://legacy.test/", "https://legacy.test/")]
    public void Legacy_primary_moves_only_when_both_id_and_url_match(string id, string url, string expected)
    {
        WriteCatalog(id, Entry(id, url));
        var resolver = Resolver(options =>
        {
            options.MigrateKnownLegacyPrimary = true;
            options.LegacyPrimaryBaseUrls = ["https://legacy.test/"];
        });

        Assert.Equal(expected, resolver.ResolveActiveServer(Configured).BaseUrl);
        // The migration is persisted: a fresh `Load` sees the rewritten URL in the only catalog
        // entry.
        Assert.Equal(expected, resolver.Load().Servers.Single().BaseUrl);
    }

    [Fact]
    public void Public_profile_disables_known_staging_moves_active_to_production_once()
    {
        // `own` has priority 50 against the default 10 on `staging`.
        WriteCatalog("staging", Entry("staging", "https://staging.test/"), Entry("own", "https://own.test/", 50));
        Action<ServerCatalogOptions> profile = options =>
        {
            options.PublicReleaseProfile = true;
            options.KnownLegacyStagingBaseUrls = ["https://staging.test"];
        };

        // The staging URL matches the known staging list once the trailing slash is ignored. That
        // entry is disabled and the active server becomes a `primary` entry at the configured
        // production URL.
        var active = Resolver(profile).ResolveActiveServer(Configured);
        var migrated = Resolver(profile).Load();

        Assert.Equal("primary", active.Id);
        Assert.Equal("https://production.test/", active.BaseUrl);
        // The profile also switches the failover policy to ordered priority and records the
        // migration by name, leaving the unrelated `own` entry enabled.
        Assert.Equal(ServerFailoverPolicy.OrderedPriority, migrated.FailoverPolicy);
        Assert.False(migrated.Servers.Single(server => server.Id == "staging").Enabled);
        Assert.True(migrated.Servers.Single(server => server.Id == "own").Enabled);
        Assert.Equal(["public-production-profile-v1"], migrated.AppliedMigrations);

        // The migration is recorded: a user who later re-enables staging keeps it.
        migrated.Servers.Single(server => server.Id == "staging").Enabled = true;
        migrated.ActiveServerId = "staging";
        File.WriteAllText(CatalogPath, JsonSerializer.Serialize(migrated, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        Assert.Equal("staging", Resolver(profile).ResolveActiveServer(Configured).Id);
    }

    [Fact]
    public void Empty_catalog_falls_back_to_the_configured_url_and_a_corrupt_one_stops()
    {
        var resolver = Resolver(_ => { });
        // With no catalog file the configured base URL is used.
        Assert.Equal("https://production.test/", resolver.ResolveActiveServer(Configured).BaseUrl);

        File.WriteAllText(CatalogPath, "{ not json");
        // A file that exists but cannot be parsed stops resolution with `InvalidDataException`
        // rather than silently falling back.
        Assert.Throws<InvalidDataException>(() => resolver.ResolveActiveServer(Configured));
        // The unreadable file is left untouched on disk.
        Assert.Equal("{ not json", File.ReadAllText(CatalogPath));
    }
}
