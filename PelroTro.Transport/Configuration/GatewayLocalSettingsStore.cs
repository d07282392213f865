/*
 * Reads and writes a JSON file of gateway network overrides. As an options post-configurator, it
 * layers those overrides onto GatewayOptions when the options are built. Load, Save and Update
 * share one lock, so Update's read-modify-write runs as one step within this instance, and both
 * reading and writing pass the settings through Sanitize. Plain loads turn any read or parse
 * failure into empty defaults. Update instead re-throws I/O and access errors, so an unreadable
 * file is not overwritten with defaults. PostConfigure applies only the fields that are present,
 * normalizing routes and clamping the prefix length.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Local override file for the gateway's network settings. Corrupt overrides fall
/// back to the configured values.
/// </summary>
public sealed class GatewayLocalSettingsStore : IGatewayLocalSettingsStore, IPostConfigureOptions<GatewayOptions>
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// This lock coordinates calls within this instance only; other instances or processes using
    /// the same path are not coordinated.
    /// </summary>
    private readonly object _syncRoot = new();

    public GatewayLocalSettingsStore()
        : this(null)
    {
    }

    internal GatewayLocalSettingsStore(string? settingsPath)
    {
        // GetFullPath makes a relative path absolute. Without it, SaveCore's GetDirectoryName
        // would return an empty string for a bare file name, and CreateDirectory would fail.
        SettingsPath = Path.GetFullPath(settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro",
            "gateway-settings.json"));
    }

    public string SettingsPath { get; }

    public GatewayLocalSettings Load()
    {
        lock (_syncRoot) return LoadCore();
    }

    public void Save(GatewayLocalSettings settings)
    {
        lock (_syncRoot) SaveCore(settings);
    }

    public GatewayLocalSettings Update(Func<GatewayLocalSettings, GatewayLocalSettings> update)
    {
        ArgumentNullException.ThrowIfNull(update);

        lock (_syncRoot)
        {
            // Reading with rethrowReadErrors makes a locked or unreadable file abort the update
            // instead of replacing the stored values with defaults. A null result from the
            // callback also aborts before anything is saved.
            var settings = update(LoadCore(rethrowReadErrors: true)) ??
                throw new InvalidOperationException("Gateway settings update returned null.");
            SaveCore(settings);
            return settings;
        }
    }

    private GatewayLocalSettings LoadCore(bool rethrowReadErrors = false)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new GatewayLocalSettings();
            return Sanitize(JsonSerializer.Deserialize<GatewayLocalSettings>(File.ReadAllText(SettingsPath), JsonOptions) ??
                            new GatewayLocalSettings());
        }
        catch (Exception ex) when (!rethrowReadErrors || ex is not (IOException or UnauthorizedAccessException))
        {
            // When rethrowReadErrors is false, every exception lands here. When it is true, only
            // IOException and UnauthorizedAccessException escape, so malformed JSON still yields
            // defaults that the update then overwrites.
            return new GatewayLocalSettings();
        }
    }

    private void SaveCore(GatewayLocalSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Unique temp names avoid collisions when the same settings file is saved
        // concurrently.
        var temp = $"{SettingsPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(Sanitize(settings), JsonOptions));
            // After a successful move the temp file no longer exists. The finally block therefore
            // deletes it only when serializing, writing or moving failed.
            File.Move(temp, SettingsPath, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void PostConfigure(string? name, GatewayOptions options)
    {
        // Load swallows all read errors, so a damaged file leaves the configured options
        // unchanged.
        var settings = Load();
        if (!string.IsNullOrWhiteSpace(settings.GatewayObjectName))
            options.GatewayObjectName = settings.GatewayObjectName.Trim();
        // The normalized form from TryNormalize is preferred; input it rejects is kept, trimmed,
        // rather than dropped.
        if (settings.PublishedSubnet is not null)
            options.PublishedSubnet = PublishedRouteInput.TryNormalize(settings.PublishedSubnet, out var normalized, out _)
                ? normalized
                : settings.PublishedSubnet.Trim();
        if (settings.PublishedSubnets is not null)
        {
            // Blank entries are dropped, and duplicates are removed case-insensitively after
            // normalization, keeping the first occurrence in its original order.
            options.PublishedSubnets = settings.PublishedSubnets
                .Where(route => !string.IsNullOrWhiteSpace(route))
                .Select(route => PublishedRouteInput.TryNormalize(route, out var normalizedRoute, out _)
                    ? normalizedRoute
                    : route.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The first list entry replaces the single-subnet value. For an empty list
            // FirstOrDefault is null, so the previous PublishedSubnet stays.
            options.PublishedSubnet = options.PublishedSubnets.FirstOrDefault() ?? options.PublishedSubnet;
        }
        // The legacy discovery switch applies only when neither broadcast nor
        // multicast is saved separately.
        if (settings.AllowBroadcastTraffic.HasValue || settings.AllowMulticastTraffic.HasValue)
        {
            if (settings.AllowBroadcastTraffic.HasValue)
                options.AllowBroadcastTraffic = settings.AllowBroadcastTraffic.Value;
            if (settings.AllowMulticastTraffic.HasValue)
                options.AllowMulticastTraffic = settings.AllowMulticastTraffic.Value;
        }
        else if (settings.AllowDiscoveryTraffic.HasValue)
        {
            options.AllowBroadcastTraffic = settings.AllowDiscoveryTraffic.Value;
            options.AllowMulticastTraffic = settings.AllowDiscoveryTraffic.Value;
        }
        else if (options.AllowDiscoveryTraffic)
        {
            // With no saved traffic flags, a configured discovery switch turns both kinds on. A
            // configured false does not turn off broadcast or multicast that were set elsewhere.
            options.AllowBroadcastTraffic = true;
            options.AllowMulticastTraffic = true;
        }

        // Discovery is recomputed last, so it is true exactly when either kind is allowed; for
        // example, saved broadcast false and multicast true gives discovery true.
        options.AllowDiscoveryTraffic =
            options.AllowBroadcastTraffic || options.AllowMulticastTraffic;
        if (settings.LanProbeTarget is not null)
            options.LanProbeTarget = settings.LanProbeTarget.Trim();
        if (settings.LanInterfaceId is not null)
            options.LanInterfaceId = settings.LanInterfaceId.Trim();
        if (settings.LanTemporaryAddress is not null)
            options.LanTemporaryAddress = settings.LanTemporaryAddress.Trim();
        // The prefix length is forced into 1–32, so a saved 0 becomes 1 and a saved 40 becomes 32.
        if (settings.LanTemporaryPrefixLength is not null)
            options.LanTemporaryPrefixLength = Math.Clamp(settings.LanTemporaryPrefixLength.Value, 1, 32);
    }

    private static GatewayLocalSettings Sanitize(GatewayLocalSettings settings)
    {
        // Replace an object name that was saved as double-encoded Cyrillic with the
        // default name.
        if (LooksLikeMojibake(settings.GatewayObjectName))
            settings.GatewayObjectName = "Промышленный объект";
        return settings;
    }

    /// <summary>
    /// Matches a fixed list of two-character sequences and the U+FFFD replacement character. Any
    /// match makes Sanitize substitute the default object name.
    /// </summary>
    private static bool LooksLikeMojibake(string? value)
        => !string.IsNullOrWhiteSpace(value) && (value.Contains("Рџ", StringComparison.Ordinal) ||
                                                 value.Contains("Рќ", StringComparison.Ordinal) ||
                                                 value.Contains("Рћ", StringComparison.Ordinal) ||
                                                 value.Contains("РЎ", StringComparison.Ordinal) ||
                                                 value.Contains("СЃ", StringComparison.Ordinal) ||
                                                 value.Contains("СЊ", StringComparison.Ordinal) ||
                                                 value.Contains("С‚", StringComparison.Ordinal) ||
                                                 value.Contains("Рґ", StringComparison.Ordinal) ||
                                                 value.Contains('�'));
}
