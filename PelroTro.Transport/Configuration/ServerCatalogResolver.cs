/*
 * Loads, migrates and saves the JSON server catalog that decides which server the transport
 * connects to. Both public calls hold a cross-process named mutex keyed by the catalog path, then
 * read the file, creating it first if it is absent. ResolveActiveServer also runs two migrations,
 * writes the file back only when one changed it, and picks the active entry, falling back to the
 * configured ServerBaseUrl. A read or parse failure never overwrites the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// JSON-контракт каталога. Транспорт читает его напрямую, не образуя зависимость
/// Transport -> Infrastructure. Инфраструктурное окно использует тот же файл и
/// тот же контракт для списка серверов.
/// </summary>
public sealed class ServerCatalogResolver : IServerCatalogResolver
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private IOptions<ServerCatalogOptions> _options;
    private ILogger<ServerCatalogResolver> _logger;

    /// <summary>
    /// Owns a mutex that AcquireCatalogLease has already acquired. A mutex belongs to the thread
    /// that acquired it, so the lease must be disposed on that same thread; the synchronous using
    /// blocks here do that.
    /// </summary>
    private sealed class CatalogLease : IDisposable
    {
        private Mutex _mutex;

        public CatalogLease(Mutex mutex) => _mutex = mutex;

        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }

    public ServerCatalogResolver(
        IOptions<ServerCatalogOptions> options,
        ILogger<ServerCatalogResolver> logger)
    {
        _options = options;
        _logger = logger;
    }

    public ServerCatalogDocument Load()
    {
        using var _ = AcquireCatalogLease();
        return LoadCore();
    }

    /// <summary>
    /// Must run under the lease. A JSON null literal deserializes to null and becomes a
    /// JsonException, so it takes the same path as malformed JSON or an I/O error and ends as
    /// InvalidDataException.
    /// </summary>
    private ServerCatalogDocument LoadCore()
    {
        var path = ResolvePath(_options.Value.FileName);
        EnsureFile(path);

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ServerCatalogDocument>(json, JsonOptions)
                ?? throw new JsonException("Server catalog is empty.");
        }
        catch (Exception exception)
        {
            // Файл мог быть поврежден, но это пользовательские/развернутые данные.
            // Нельзя перезаписывать неизвестный URL безопасным значением из кода:
            // потеря конфигурации задержит доменное падение еще и на восстановление.
            _logger.LogError(exception, "Server catalog cannot be loaded; migration and connection are stopped without replacing it. Path={Path}", path);
            throw new InvalidDataException("Не удалось прочитать каталог серверов. Файл сохранён без изменений; подключение остановлено.", exception);
        }
    }

    public ServerCatalogEntry ResolveActiveServer(ServerConnectionOptions fallback)
    {
        using var _ = AcquireCatalogLease();
        var catalog = LoadCore();
        // The compound |= still runs the second migration when the first returned true, and a
        // single Persist covers both.
        var migrationChanged = MigrateKnownLegacyPrimary(catalog, fallback);
        migrationChanged |= MigratePublicReleaseProfile(catalog, fallback);
        if (migrationChanged) Persist(catalog);

        // The stored ActiveServerId wins only if that entry is enabled. Otherwise the enabled
        // entry with the lowest Priority is taken. For example, a disabled active id with enabled
        // entries at priorities 2 and 1 yields the priority-1 entry.
        var active = catalog.Servers.FirstOrDefault(server =>
            server.Enabled && string.Equals(server.Id, catalog.ActiveServerId, StringComparison.OrdinalIgnoreCase));
        active ??= catalog.Servers
            .Where(server => server.Enabled)
            .OrderBy(server => server.Priority)
            .FirstOrDefault();

        // Пустой, но валидный каталог не должен поднимать другой адрес.
        // Подключение и обновление должны остановиться до явного выбора сервера.
        if (active is not null && !string.IsNullOrWhiteSpace(active.BaseUrl))
            return active;

        // Reached when no enabled entry exists or the chosen entry has a blank BaseUrl. Another
        // enabled entry is not tried, and the configured ServerBaseUrl is returned as it is.
        return new ServerCatalogEntry
        {
            Id = "fallback",
            Name = "ServerBaseUrl из appsettings.json",
            BaseUrl = fallback.ServerBaseUrl,
            Enabled = true,
            Priority = 999
        };
    }

    /// <summary>
    /// Rewrites only entries whose Id is primary in any case and whose URL hash is in the
    /// configured legacy set, pointing them at the configured URL. It does nothing when the option
    /// is off, when no configured URL exists, or when no legacy URLs or hashes are given.
    /// ActiveServerId is left unchanged.
    /// </summary>
    private bool MigrateKnownLegacyPrimary(
        ServerCatalogDocument catalog,
        ServerConnectionOptions fallback)
    {
        // Миграция не может быть универсальной: `primary` с другим URL может
        // быть собственным production-сервером пользователя. Совпадение ID + URL
        // — достаточный и гарантированный признак устаревшего pre-release endpoint.
        if (!_options.Value.MigrateKnownLegacyPrimary
            || string.IsNullOrWhiteSpace(fallback.ServerBaseUrl)
            || (_options.Value.LegacyPrimaryBaseUrls.Length == 0 && _options.Value.LegacyPrimaryBaseUrlSha256.Length == 0))
        {
            return false;
        }

        var legacyUrls = NormalizeUrlIdentitySet(_options.Value.LegacyPrimaryBaseUrls, _options.Value.LegacyPrimaryBaseUrlSha256);

        var changed = false;
        foreach (var server in catalog.Servers.Where(server =>
            string.Equals(server.Id, "primary", StringComparison.OrdinalIgnoreCase)
            && legacyUrls.Contains(BaseUrlIdentity(server.BaseUrl))))
        {
            var previousHash = BaseUrlIdentity(server.BaseUrl)[..12];
            server.BaseUrl = fallback.ServerBaseUrl;
            server.Name = "PelroTro production";
            changed = true;
            _logger.LogWarning(
                "Migrated known legacy PelroTro primary server to the configured production control plane. PreviousBaseUrlRef={PreviousBaseUrlRef}; BaseUrl={BaseUrl}",
                previousHash,
                server.BaseUrl);
        }

        return changed;
    }

    /// <summary>
    /// Runs once per PublicProfileMigrationId, which it records in AppliedMigrations. It ensures an
    /// enabled production entry, disables known legacy staging and public-fallback entries, and
    /// moves the active id to production when needed. Past the guard it always returns true, so the
    /// recorded id is persisted even if no entry changed.
    /// </summary>
    private bool MigratePublicReleaseProfile(
        ServerCatalogDocument catalog, ServerConnectionOptions fallback)
    {
        var options = _options.Value;
        // Миграция неизвестных пользовательских каталогов отсутствовала ранее.
        // Заполняем поле лениво и без принудительной записи файла.
        catalog.AppliedMigrations ??= [];
        var migrationId = options.PublicProfileMigrationId?.Trim() ?? string.Empty;
        if (!options.PublicReleaseProfile
            || migrationId.Length == 0
            || catalog.AppliedMigrations.Contains(migrationId, StringComparer.Ordinal))
        {
            return false;
        }

        var productionId = string.IsNullOrWhiteSpace(options.ProductionServerId)
            ? "primary"
            : options.ProductionServerId.Trim();
        var production = catalog.Servers.FirstOrDefault(server =>
            string.Equals(server.Id, productionId, StringComparison.OrdinalIgnoreCase));

        var productionAdded = false;
        if (production is null)
        {
            production = new ServerCatalogEntry
            {
                Id = productionId,
                Name = "PelroTro production",
                BaseUrl = fallback.ServerBaseUrl,
                Enabled = true,
                Priority = 1
            };
            catalog.Servers.Add(production);
            productionAdded = true;
        }

        var knownStagingIds = NormalizeSet(options.KnownLegacyStagingServerIds);
        var knownStagingUrls = NormalizeUrlIdentitySet(
            options.KnownLegacyStagingBaseUrls,
            options.KnownLegacyStagingBaseUrlSha256);
        var knownFallbackIds = NormalizeSet(options.KnownLegacyPublicFallbackServerIds);
        var knownFallbackUrls = NormalizeUrlIdentitySet(
            options.KnownLegacyPublicFallbackBaseUrls,
            options.KnownLegacyPublicFallbackBaseUrlSha256);
        var activeWasDeprecated = false;
        var disabledCount = 0;
        foreach (var server in catalog.Servers)
        {
            var identity = server.Id.Trim();
            // An entry counts as legacy only when both its trimmed Id and its URL hash match the
            // same category. A known staging Id paired with an unknown URL is left alone.
            var isKnownStaging = knownStagingIds.Contains(identity)
                && knownStagingUrls.Contains(BaseUrlIdentity(server.BaseUrl));
            var isKnownFallback = knownFallbackIds.Contains(identity)
                && knownFallbackUrls.Contains(BaseUrlIdentity(server.BaseUrl));
            if (!isKnownStaging && !isKnownFallback) continue;

            // The flag is raised even for an entry that is already disabled, so a catalog still
            // pointing at a disabled legacy entry is moved to production.
            if (string.Equals(catalog.ActiveServerId, server.Id, StringComparison.OrdinalIgnoreCase))
                activeWasDeprecated = true;
            if (!server.Enabled) continue;
            server.Enabled = false;
            disabledCount++;
        }

        production.Enabled = true;
        production.Name = "PelroTro production";
        if (string.IsNullOrWhiteSpace(production.BaseUrl))
            production.BaseUrl = fallback.ServerBaseUrl;

        // A blank active id is filled too, so after this migration the catalog always names a
        // non-blank active id.
        if (activeWasDeprecated || string.IsNullOrWhiteSpace(catalog.ActiveServerId))
            catalog.ActiveServerId = production.Id;
        // Ordered-priority failover is set only when production is active, failover is enabled in
        // the options and fallback URLs are listed.
        if (string.Equals(catalog.ActiveServerId, production.Id, StringComparison.OrdinalIgnoreCase)
            && fallback.AutoFailoverEnabled
            && fallback.FallbackBaseUrls.Length > 0)
        {
            catalog.FailoverPolicy = ServerFailoverPolicy.OrderedPriority;
        }

        catalog.AppliedMigrations.Add(migrationId);
        _logger.LogInformation(
            "Public server catalog migration applied. MigrationId={MigrationId}; ActiveMovedToProduction={ActiveMovedToProduction}; DisabledKnownLegacyEntries={DisabledKnownLegacyEntries}; ProductionEntryAdded={ProductionEntryAdded}",
            migrationId,
            activeWasDeprecated,
            disabledCount,
            productionAdded);
        return true;
    }

    private static HashSet<string> NormalizeSet(IEnumerable<string> values)
        => (values ?? Array.Empty<string>())
            .Select(value => value?.Trim() ?? string.Empty)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A hash entry is accepted only as 64 hex characters, the length of a SHA-256 hex string, and
    /// is lower-cased. Plain URLs are hashed with BaseUrlIdentity, so both forms compare in one
    /// ordinal set.
    /// </summary>
    private static HashSet<string> NormalizeUrlIdentitySet(IEnumerable<string> values, IEnumerable<string> hashes)
    {
        var identities = (hashes ?? Array.Empty<string>())
            .Select(value => value?.Trim() ?? string.Empty)
            .Where(value => value.Length == 64 && value.All(Uri.IsHexDigit))
            .Select(value => value.ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        foreach (var value in values ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            identities.Add(BaseUrlIdentity(value));
        }
        return identities;
    }

    /// <summary>
    /// Surrounding spaces and trailing slashes do not change the identity, but letter case or any
    /// other difference does, and null hashes the same as an empty string.
    /// </summary>
    private static string BaseUrlIdentity(string? value)
        // URL placeholder'ов содержит инфраструктурный префикс. Каталог/пакет не
        // публикуют его прямо и сравнивают стабильную нормализованную идентичность.
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeBaseUrl(value)))).ToLowerInvariant();

    /// <summary>
    /// The JSON goes to a uniquely named temp file beside the catalog, which is then moved over the
    /// catalog. If the write or the move fails, the temp file is deleted.
    /// </summary>
    private void Persist(ServerCatalogDocument catalog)
    {
        var path = ResolvePath(_options.Value.FileName);
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(catalog, JsonOptions));
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    private IDisposable AcquireCatalogLease()
    {
        // Upper-casing the full path makes differently cased spellings of one path share a mutex,
        // and hashing keeps path characters out of its name. The Local prefix scopes the mutex to
        // the current session.
        var path = Path.GetFullPath(ResolvePath(_options.Value.FileName)).ToUpperInvariant();
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
        var mutex = new Mutex(false, "Local\\PelroTro.ServerCatalog." + key);
        try
        {
            try
            {
                // Waits at most 10 seconds. An AbandonedMutexException still gives this thread
                // ownership, so execution falls through to the lease.
                if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                    throw new IOException("Server catalog is busy.");
            }
            catch (AbandonedMutexException)
            {
                // Предыдущий процесс завершился, не освободив mutex. Текущий поток
                // получает lease и перечитывает файл; частичной JSON-записи нет,
                // потому что запись выполняется атомарным temp+rename.
            }
            return new CatalogLease(mutex);
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    private static string NormalizeBaseUrl(string? value)
        => (value ?? string.Empty).Trim().TrimEnd('/');

    private static string ResolvePath(string fileName)
    {
        if (Path.IsPathRooted(fileName)) return fileName;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro",
            fileName);
    }

    /// <summary>
    /// Leaves an existing file untouched. Otherwise it creates the directory, then copies a
    /// same-named file from the application base directory, or failing that writes a
    /// default-constructed document.
    /// </summary>
    private static void EnsureFile(string path)
    {
        if (File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Если владелец диска положил официальный каталог рядом с exe,
        // берём его. Иначе пишем пустой каталог: appsettings остаётся последним fallback.
        var alongsideFile = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(path));
        if (File.Exists(alongsideFile))
        {
            File.Copy(alongsideFile, path);
            return;
        }

        var document = new ServerCatalogDocument();
        var json = JsonSerializer.Serialize(document, JsonOptions);
        File.WriteAllText(path, json);
    }
}
