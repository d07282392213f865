/*
 * Builds HttpClient instances whose requests go through endpoint failover and are limited to
 * unauthenticated reads of public release files. Create stacks PublicReleaseHandler over
 * ServerFailoverHttpMessageHandler over a sockets handler. That handler is built from
 * ServerConnectionOptions, and options.Value is read again on each call.
 */
using PelroTro.Core.Configuration;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

public sealed class BootstrapInstallerHttpClientFactory : IServerHttpClientFactory
{
    private readonly IServerEndpointSelector endpointSelector;
    private readonly IOptions<ServerConnectionOptions> options;
    private readonly ILoggerFactory loggerFactory;

    public BootstrapInstallerHttpClientFactory(
        IServerEndpointSelector endpointSelector,
        IOptions<ServerConnectionOptions> options,
        ILoggerFactory loggerFactory)
    {
        this.endpointSelector = endpointSelector;
        this.options = options;
        this.loggerFactory = loggerFactory;
    }

    public HttpClient Create(TimeSpan timeout)
    {
        // The configured probe timeout is clamped to 1 to 30 seconds, so 500 ms becomes 1000 ms
        // and 60000 ms becomes 30000 ms. The timeout argument applies to the whole client instead.
        var probeTimeout = TimeSpan.FromMilliseconds(Math.Clamp(options.Value.EndpointProbeTimeoutMs, 1000, 30000));
        var socketsHandler = ServerSocketsHandlerFactory.Create(options.Value, probeTimeout);
        var failoverHandler = new ServerFailoverHttpMessageHandler(
            endpointSelector,
            loggerFactory.CreateLogger<ServerFailoverHttpMessageHandler>(),
            socketsHandler);
        return new HttpClient(new PublicReleaseHandler(options.Value, failoverHandler)) { Timeout = timeout };
    }

    private sealed class PublicReleaseHandler(ServerConnectionOptions server, HttpMessageHandler inner)
        : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var target = request.RequestUri;
            // The handler throws before the request reaches the failover handler for any of these:
            // a method other than GET or HEAD, a missing URI, a path not under "/releases/", any
            // Authorization header, or a URI the trust policy rejects.
            if ((request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
                || target?.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal) != true
                || request.Headers.Authorization is not null
                || !UpdatePackageTrustPolicy.IsTrustedPackageUri(
                    server.ServerBaseUrl,
                    target.AbsoluteUri,
                    server.InsecureHttpCompatibilityOrigin,
                    server))
            {
                throw new InvalidOperationException("Bootstrap transport is restricted to unauthenticated public release resources.");
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
