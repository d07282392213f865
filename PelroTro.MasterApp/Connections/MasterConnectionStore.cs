/*
 * Keeps connection profiles in a JSON file under the runtime base directory and caches them in
 * memory from the first access on. Each public method takes one lock, fills the cache through
 * EnsureLoaded, and returns or stores clones, so callers never hold cached objects. Each upsert or
 * update rewrites the whole file through SaveCore. Profiles are matched by gateway id, ignoring
 * case.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Runtime;
using PelroTro.MasterApp.ViewModels;
using Microsoft.Extensions.Options;

namespace PelroTro.MasterApp.Connections;

public sealed class MasterConnectionStore : IMasterConnectionStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and relaxed escaping writes
    /// non-ASCII characters as they are rather than as escapes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly RuntimePathBuilder _runtimePathBuilder;
    private readonly IOptions<RuntimePathsOptions> _runtimePathsOptions;
    private readonly object _syncRoot;
    /// <summary>
    /// Null until the first successful load, and read or changed only under _syncRoot.
    /// </summary>
    private List<MasterConnectionProfile>? _profiles;

    public MasterConnectionStore(RuntimePathBuilder runtimePathBuilder, IOptions<RuntimePathsOptions> runtimePathsOptions)
    {
        _runtimePathBuilder = runtimePathBuilder;
        _runtimePathsOptions = runtimePathsOptions;
        _syncRoot = new object();
    }

    private string StorePath => Path.Combine(_runtimePathBuilder.EnsureCreated(_runtimePathsOptions.Value).BaseDirectory, "master-connections.json");

    public IReadOnlyList<MasterConnectionProfile> Load()
    {
        lock (_syncRoot)
        {
            EnsureLoaded();
            // The caller gets copies, so its edits reach the cache and the file only through
            // Update.
            return _profiles!.Select(Clone).ToArray();
        }
    }

    public MasterConnectionProfile? FindByGatewayId(string gatewayId)
    {
        // A blank id returns null without loading the file.
        if (string.IsNullOrWhiteSpace(gatewayId))
        {
            return null;
        }

        lock (_syncRoot)
        {
            EnsureLoaded();
            var found = _profiles!.FirstOrDefault(item => string.Equals(item.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase));
            return found is null ? null : Clone(found);
        }
    }

    public MasterConnectionProfile UpsertFromSite(SiteItemViewModel site, bool markOpened = false, bool markConnected = false)
    {
        lock (_syncRoot)
        {
            EnsureLoaded();
            var profiles = _profiles!;
            var profile = profiles.FirstOrDefault(item => string.Equals(item.GatewayId, site.GatewayId, StringComparison.OrdinalIgnoreCase));
            // A new gateway gets its LocalName from the server name. Later upserts refresh only
            // the fields set below and never touch LocalName, favorite, routes or traffic flags.
            if (profile is null)
            {
                profile = new MasterConnectionProfile
                {
                    GatewayId = site.GatewayId,
                    DisplayId = site.GatewayDisplayId,
                    ServerName = site.ServerName,
                    LocalName = site.ServerName,
                    AddedAtUtc = DateTimeOffset.UtcNow
                };
                profiles.Add(profile);
            }

            profile.DisplayId = site.GatewayDisplayId;
            profile.ServerName = site.ServerName;
            profile.LastPublishedSubnet = site.PublishedSubnet;
            profile.LastSeenAtUtc = site.LastSeenUtc;
            if (markOpened)
            {
                profile.LastOpenedAtUtc = DateTimeOffset.UtcNow;
            }

            if (markConnected)
            {
                profile.LastConnectedAtUtc = DateTimeOffset.UtcNow;
            }

            // Saves even when nothing changed, so each call rewrites the file.
            SaveCore();
            return Clone(profile);
        }
    }

    public void Update(MasterConnectionProfile profile)
    {
        lock (_syncRoot)
        {
            EnsureLoaded();
            // Replaces the whole stored profile with a copy, or appends one for an unknown gateway
            // id, leaving the caller's object detached from the cache.
            var index = _profiles!.FindIndex(item => string.Equals(item.GatewayId, profile.GatewayId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                _profiles.Add(Clone(profile));
            }
            else
            {
                _profiles[index] = Clone(profile);
            }

            SaveCore();
        }
    }

    private void EnsureLoaded()
    {
        if (_profiles is not null)
        {
            return;
        }

        try
        {
            // A missing file means no profiles yet, and the first save creates it.
            if (!File.Exists(StorePath))
            {
                _profiles = [];
                return;
            }

            var document = JsonSerializer.Deserialize<MasterConnectionDocument>(File.ReadAllText(StorePath), JsonOptions);
            _profiles = document?.Connections ?? [];
        }
        catch (JsonException)
        {
            // Unparseable JSON is kept as a .damaged copy and the store starts empty, so the next
            // save overwrites the original. Read errors other than JsonException propagate and
            // leave the cache null, so the next call retries.
            File.Copy(StorePath, StorePath + ".damaged", overwrite: true);
            _profiles = [];
        }
    }

    private void SaveCore()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // Favorites come first, then the latest of connected, else opened, else last-seen time.
        // For example, a profile opened at 10:00 and seen at 12:00 ranks by 10:00, below a
        // never-opened profile seen at 11:00. Only the file is sorted; the cached list keeps its
        // insertion order.
        var document = new MasterConnectionDocument
        {
            Connections = _profiles!
                .OrderByDescending(item => item.IsFavorite)
                .ThenByDescending(item => item.LastConnectedAtUtc ?? item.LastOpenedAtUtc ?? item.LastSeenAtUtc)
                .ToList()
        };

        File.WriteAllText(StorePath, JsonSerializer.Serialize(document, JsonOptions));
    }

    /// <summary>
    /// Deep copy, with new route objects in a new list, so no list is shared between the cache and
    /// callers.
    /// </summary>
    private static MasterConnectionProfile Clone(MasterConnectionProfile profile)
    {
        return new MasterConnectionProfile
        {
            GatewayId = profile.GatewayId,
            DisplayId = profile.DisplayId,
            ServerName = profile.ServerName,
            LocalName = profile.LocalName,
            LastPublishedSubnet = profile.LastPublishedSubnet,
            Routes = profile.Routes.Select(route => new MasterConnectionRoute
            {
                Destination = route.Destination,
                Note = route.Note
            }).ToList(),
            AllowDiscoveryTraffic = profile.AllowDiscoveryTraffic,
            AllowBroadcastTraffic = profile.AllowBroadcastTraffic,
            AllowMulticastTraffic = profile.AllowMulticastTraffic,
            IsFavorite = profile.IsFavorite,
            AddedAtUtc = profile.AddedAtUtc,
            LastSeenAtUtc = profile.LastSeenAtUtc,
            LastOpenedAtUtc = profile.LastOpenedAtUtc,
            LastConnectedAtUtc = profile.LastConnectedAtUtc
        };
    }

    /// <summary>
    /// Root object of the file, holding a single connections array.
    /// </summary>
    private sealed class MasterConnectionDocument
    {
        public List<MasterConnectionProfile> Connections { get; set; } = [];
    }
}
