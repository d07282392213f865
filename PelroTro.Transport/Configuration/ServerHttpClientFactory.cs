/*
 * Builds HttpClient instances for talking to the server, layering diagnostics, endpoint failover
 * and device authorization over a sockets handler. The factory subscribes to the device session's
 * registration event and forwards each attempt to the optional diagnostic sink; it also passes the
 * same reporter to the failover handler. ServerSocketsHandlerFactory configures the transport.
 * When both a fallback URL and a fixed IP are configured, it connects that fallback host straight
 * to the IP instead of resolving it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Cloud;
using PelroTro.Diagnostics.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

public sealed class ServerHttpClientFactory : IAuthenticatedUpdateChannelHttpClientFactory, IServerHttpClientFactory
{
    private readonly IServerEndpointSelector endpointSelector;
    private readonly IOptions<ServerConnectionOptions> options;
    private readonly ILoggerFactory loggerFactory;
    private readonly DesktopDeviceSession deviceSession;
    private readonly IDiagnosticEventSink? diagnostics;
    private readonly IEngineerAccountProofSource? accountProof;

    public ServerHttpClientFactory(IServerEndpointSelector endpointSelector, IOptions<ServerConnectionOptions> options, ILoggerFactory loggerFactory, DesktopDeviceSession deviceSession, IDiagnosticEventSink? diagnostics = null, IEngineerAccountProofSource? accountProof = null)
    {
        this.endpointSelector = endpointSelector;
        this.options = options;
        this.loggerFactory = loggerFactory;
        this.deviceSession = deviceSession;
        this.diagnostics = diagnostics;
        this.accountProof = accountProof;
        deviceSession.RegistrationAttemptCompleted += ReportRegistration;
    }

    /// <summary>
    /// Caller cancellations and accepted outcomes are tracked as info, anything else as warning;
    /// without a sink nothing is recorded.
    /// </summary>
    private void ReportRegistration(RegistrationHttpDiagnostic item) => diagnostics?.Track(
        "gateway.registration_http",
        "Registration HTTP attempt completed",
        item.CallerCancelled || item.Outcome == "accepted" ? "info" : "warning",
        deviceSession.DiagnosticRole,
        metadata: item.Metadata(),
        dataClass: "technical",
        result: item.Outcome,
        correlationId: item.CorrelationId);

    public HttpClient Create(TimeSpan timeout)
    {
        // The connect timeout reuses the probe timeout setting, clamped to 1–30 seconds.
        var connectTimeout = TimeSpan.FromMilliseconds(Math.Clamp(options.Value.EndpointProbeTimeoutMs, 1000, 30_000));
        var innerHandler = ServerSocketsHandlerFactory.Create(options.Value, connectTimeout);

        // Auth runs closest to the transport so every retried attempt carries
        // a fresh signature.
        var authHandler = new DesktopDeviceAuthorizationHandler(deviceSession, innerHandler)
        {
            AccountHistoryProof = accountProof is null ? null : accountProof.GetAccountToken
        };
        // Handler order from outside in is diagnostics, failover, authorization, sockets; the
        // failover handler gets a third of the overall timeout clamped to 1–10 s, so 30 s gives 10
        // s and 6 s gives 2 s.
        var handler = new DiagnosticHttpHandler(
            new ServerFailoverHttpMessageHandler(
                endpointSelector,
                loggerFactory.CreateLogger<ServerFailoverHttpMessageHandler>(),
                authHandler,
                TimeSpan.FromMilliseconds(Math.Clamp(timeout.TotalMilliseconds / 3, 1_000, 10_000)),
                registrationObserver: ReportRegistration),
            loggerFactory.CreateLogger<DiagnosticHttpHandler>());

        // HttpClient.Timeout bounds the whole call, including any attempts the failover handler
        // makes inside it.
        return new HttpClient(handler) { Timeout = timeout };
    }
}

internal static class ServerSocketsHandlerFactory
{
    public static SocketsHttpHandler Create(ServerConnectionOptions options, TimeSpan connectTimeout)
    {
        // Redirects and cookies are off; pooled connections are replaced every five minutes, so
        // new connections re-resolve hosts.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = connectTimeout,
            AllowAutoRedirect = false,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        // Only the first fallback URL that parses as absolute gets the fixed-IP treatment; later
        // fallbacks use normal name resolution.
        var fallback = (options.FallbackBaseUrls ?? []).Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null).FirstOrDefault(uri => uri is not null);
        // Without a parseable fallback IP the default connect behaviour is kept.
        if (fallback is null || !IPAddress.TryParse(options.FallbackConnectIpAddress, out var fallbackAddress))
        {
            return handler;
        }

        handler.ConnectCallback = async (context, cancellationToken) =>
        {
            EndPoint endpoint = string.Equals(context.DnsEndPoint.Host, fallback.Host, StringComparison.OrdinalIgnoreCase) && context.DnsEndPoint.Port == fallback.Port
                ? new IPEndPoint(fallbackAddress, fallback.Port)
                : context.DnsEndPoint;

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(endpoint, cancellationToken);
                // The stream owns the socket, so disposing the connection closes it; if connecting
                // fails, the socket is disposed here before rethrowing.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };

        return handler;
    }
}
