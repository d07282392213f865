/*
 * Builds HTTP clients that a maintenance tool uses to fetch release files for one role, "engineer"
 * or "gateway", with an existing installation key. Each request goes through an outer
 * ReleaseHandler, then ServerFailoverHttpMessageHandler, then an inner ReleaseHandler, then the
 * socket transport. The outer instance carries no key and rejects any caller-set Authorization
 * header. The inner instance checks the request again as the failover handler passes it on, and
 * only it attaches the key. Both instances allow only GET or HEAD on role-scoped or /releases/
 * paths.
 */
using PelroTro.Core.Configuration;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

/// <summary>Role-bound release client for maintenance tools that do not own an authenticated installation.</summary>
public sealed class InstalledInstallerHttpClientFactory : IAuthenticatedUpdateChannelHttpClientFactory, IServerHttpClientFactory
{
    private readonly IServerEndpointSelector _selector;
    private readonly ServerConnectionOptions _server;
    private readonly ILoggerFactory _logging;
    private readonly string _role;
    private readonly string _secret;
    private readonly Func<TimeSpan, HttpMessageHandler> _transport;

    public InstalledInstallerHttpClientFactory(
        IServerEndpointSelector selector,
        IOptions<ServerConnectionOptions> server,
        ILoggerFactory logging,
        string role,
        string existingSecret)
        : this(selector, server, logging, role, existingSecret, timeout => ServerSocketsHandlerFactory.Create(server.Value, timeout))
    {
    }

    internal InstalledInstallerHttpClientFactory(
        IServerEndpointSelector selector,
        IOptions<ServerConnectionOptions> server,
        ILoggerFactory logging,
        string role,
        string existingSecret,
        Func<TimeSpan, HttpMessageHandler> transport)
    {
        if (role is not ("engineer" or "gateway")) throw new ArgumentException("Unknown installer role.", nameof(role));
        // The key must be exactly 64 characters, each a digit or a lowercase a–f letter; uppercase
        // hex is rejected.
        if (existingSecret.Length != 64 || existingSecret.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw new ArgumentException("Invalid existing installation key.", nameof(existingSecret));
        _selector = selector;
        _server = server.Value;
        _logging = logging;
        _role = role;
        _secret = existingSecret;
        _transport = transport;
    }

    public HttpClient Create(TimeSpan timeout)
    {
        // The transport's own timeout comes from EndpointProbeTimeoutMs, clamped to 1000–30000 ms,
        // so 500 becomes 1000. The timeout passed in applies only to the whole HttpClient call.
        var inner = _transport(TimeSpan.FromMilliseconds((short)Math.Clamp(_server.EndpointProbeTimeoutMs, 1000, 30000)));
        var boundInner = new ReleaseHandler(_server, _role, _secret, inner);
        var failover = new ServerFailoverHttpMessageHandler(_selector, _logging.CreateLogger<ServerFailoverHttpMessageHandler>(), boundInner);
        var outer = new ReleaseHandler(_server, _role, null, failover);
        return new HttpClient(outer) { Timeout = timeout };
    }

    private sealed class ReleaseHandler(ServerConnectionOptions server, string role, string? secret, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var target = request.RequestUri;
            // Bodyless GET/HEAD only, to an absolute URI with no user info or fragment, which
            // UpdatePackageTrustPolicy must accept against the configured server and optional
            // plain-HTTP LAN origin.
            if ((request.Method != HttpMethod.Get && request.Method != HttpMethod.Head) || request.Content is not null || target is null || !target.IsAbsoluteUri || target.UserInfo.Length != 0 || target.Fragment.Length != 0 || !UpdatePackageTrustPolicy.IsTrustedPackageUri(server.ServerBaseUrl, target.AbsoluteUri, server.InsecureHttpCompatibilityOrigin, server))
                throw new InvalidOperationException("Installer transport rejected the method or origin.");

            var roleScope = $"/api/test-updates/v1/{role}/";
            var isAuthenticatedRelease = target.AbsolutePath.StartsWith(roleScope, StringComparison.Ordinal);
            if (isAuthenticatedRelease)
            {
                // For role "gateway", "/api/test-updates/v1/gateway/manifest.json" yields the name
                // "manifest.json".
                var name = target.AbsolutePath[roleScope.Length..];
                var metadata = name is "manifest.json" or "manifest.json.sig";
                // A package name is 5–200 characters, ends in ".exe", and uses only ASCII letters,
                // digits, '-', '.' and '_'. A '/' fails, so nested paths are refused, and
                // "setup_1.2.exe" passes.
                var package = name.Length is > 4 and <= 200 && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
                if (target.Query.Length != 0 || !(metadata || package)) throw new InvalidOperationException("Installer transport rejected the protected resource.");
            }
            else if (!target.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Installer transport is restricted to release resources for its role.");
            }

            if (secret is null)
            {
                if (request.Headers.Authorization is not null) throw new InvalidOperationException("Installer transport does not accept caller authorization.");
            }
            else
            {
                // Assigning null strips any header, so /releases/ requests reach the server
                // without the key.
                request.Headers.Authorization = isAuthenticatedRelease ? new("Device", secret) : null;
            }
            return base.SendAsync(request, token);
        }
    }
}
