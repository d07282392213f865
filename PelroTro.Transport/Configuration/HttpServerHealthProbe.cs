/*
 * Answers whether a server base address is reachable by sending a GET to a validated relative path
 * under it. Only a 200 response from that exact URI counts as healthy. Any exception, including
 * cancellation by the caller, yields false. One HttpClient, built in the constructor, serves every
 * probe until Dispose.
 */
using System.Net;
using System.Net.Http;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Проверяет доступность сервера через относительный health endpoint.
/// </summary>
public sealed class HttpServerHealthProbe : IServerHealthProbe, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly TimeSpan _timeout;
    private readonly string _healthCheckPath;

    public HttpServerHealthProbe(
        IOptions<ServerConnectionOptions> options,
        HttpMessageHandler? handler = null)
    {
        _healthCheckPath = options.Value.HealthCheckPath.TrimStart('/');
        if (string.IsNullOrWhiteSpace(_healthCheckPath)
            || _healthCheckPath.Contains(":")
            || _healthCheckPath.StartsWith('/'))
        {
            throw new ArgumentException("Health check must be a relative server path.");
        }

        // A configured 500 becomes 1000 ms and 60000 becomes 30000 ms. The same value goes to the
        // handler factory and cancels each probe.
        _timeout = TimeSpan.FromMilliseconds(Math.Clamp(options.Value.EndpointProbeTimeoutMs, 1000, 30000));
        if (handler == null)
        {
            var sockets = ServerSocketsHandlerFactory.Create(options.Value, _timeout);
            // A zero pooled-connection lifetime keeps probes from reusing an earlier pooled
            // connection.
            sockets.PooledConnectionLifetime = TimeSpan.Zero;
            handler = sockets;
        }
        _httpClient = new HttpClient(handler)
        {
            // Время ограничивается отдельно для каждой проверки.
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<bool> IsHealthyAsync(Uri baseUri, CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_timeout);

            // URI resolution rules apply: a base ending in /app/ gives /app/api/health, while a
            // base ending in /app with no slash gives /api/health.
            var requestUri = new Uri(baseUri, _healthCheckPath);

            using var response = await _httpClient.GetAsync(requestUri, timeoutCts.Token).ConfigureAwait(false);
            // Following a redirect changes the request message's URI, so a 200 reached by redirect
            // is not counted as healthy.
            return response.StatusCode == HttpStatusCode.OK && response.RequestMessage?.RequestUri == requestUri;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
        => _httpClient.Dispose();

}
