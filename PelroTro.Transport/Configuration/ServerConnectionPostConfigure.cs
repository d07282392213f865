using PelroTro.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Связывает Transport с инфраструктурным каталогом без нового project reference.
/// При смене выбранного сервера корректирует уже созданные настройки Options.
/// </summary>
public sealed class ServerConnectionPostConfigure : IPostConfigureOptions<ServerConnectionOptions>
{
    private readonly IServerCatalogResolver _resolver;
    private readonly ILogger<ServerConnectionPostConfigure> _logger;

    public ServerConnectionPostConfigure(IServerCatalogResolver resolver, ILogger<ServerConnectionPostConfigure> logger)
    {
        _resolver = resolver;
        _logger = logger;
    }

    /// <summary>
    /// ServerBaseUrl is assigned last, because the origin check must compare against the
    /// appsettings value. Any URL that fails to parse, active or configured, counts as no match and
    /// clears the failover settings.
    /// </summary>
    public void PostConfigure(string? name, ServerConnectionOptions options)
    {
        var active = _resolver.ResolveActiveServer(options);

        // Не заменяем уже заданный ServerBaseUrl на пустую строку.
        if (string.IsNullOrWhiteSpace(active.BaseUrl)) return;

        // Failover-настройки сохраняются, только если выбранный сервер совпадает
        // по origin с основным или одним из резервных адресов.
        var secondaryCandidates = new[] { options.ServerBaseUrl }
            .Concat(options.FallbackBaseUrls ?? Array.Empty<string>())
            .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null)
            .ToArray();
        var activeUri = Uri.TryCreate(active.BaseUrl, UriKind.Absolute, out var parsedActiveUri)
            ? parsedActiveUri
            : null;
        var sameCompatibilityOrigin = activeUri != null
            && secondaryCandidates.Any(uri => uri != null
                && InsecureHttpCompatibilityPolicy.SameOrigin(uri, activeUri));
        if (!sameCompatibilityOrigin)
        {
            options.AutoFailoverEnabled = false;
            options.FallbackBaseUrls = Array.Empty<string>();
            options.FallbackConnectIpAddress = string.Empty;
            options.InsecureHttpCompatibilityOrigin = string.Empty;
            // With the failover settings cleared, the health check falls back to the default path.
            options.HealthCheckPath = "api/health";
        }

        options.ServerBaseUrl = active.BaseUrl;
        _logger.LogInformation(
            "Active PelroTro server selected. ServerId={ServerId}; Name={Name}; BaseUrl={BaseUrl}",
            active.Id, active.Name, active.BaseUrl);
    }
}
