/*
 * Builds the HTTP and WebSocket stack for the screen protocol, where each TCP connection of the
 * inner handler is replaced by a stream over a WebSocket to the compatibility origin's
 * /ws/screen-tls path. SocketsHttpHandler then runs TLS for the configured origin over that
 * stream. TryCreate checks both origins before the constructor wires the inner handler's
 * ConnectCallback to OpenCarrierAsync. That one inner handler is shared by CreateClient, by the
 * device session's client factory and by WebSocket connects.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Screen;

/// <summary>
/// A dedicated carrier for the screen protocol: TLS to the configured origin is
/// tunnelled through a WebSocket opened to the compatibility origin.
/// </summary>
public sealed class ScreenHttpCarrier : IDisposable
{
    private readonly Uri _carrier;
    private readonly SocketsHttpHandler _inner;
    private readonly HttpMessageInvoker _transport;
    /// <summary>
    /// The tunnel's own WebSocket uses this separate plain handler; routing it through _inner would
    /// re-enter OpenCarrierAsync.
    /// </summary>
    private readonly HttpMessageInvoker _outer = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
    private readonly DesktopDeviceSession _device;
    private readonly DesktopDeviceWebSocketConnector _sockets;

    /// <summary>
    /// Returns null rather than throwing. The TLS origin must be a bare https origin on port 443
    /// with a root path and no user info, query or fragment. The compatibility origin must pass
    /// InsecureHttpCompatibilityPolicy.TryNormalize and use port 8083.
    /// </summary>
    public static ScreenHttpCarrier? TryCreate(string tlsOrigin, string compatibilityOrigin, DesktopDeviceSession device)
    {
        if (!Uri.TryCreate(tlsOrigin, UriKind.Absolute, out var origin)
            || origin.Scheme != Uri.UriSchemeHttps || origin.Port != 443
            || origin.AbsolutePath != "/" || origin.UserInfo != "" || origin.Query != "" || origin.Fragment != "")
            return null;
        if (!InsecureHttpCompatibilityPolicy.TryNormalize(compatibilityOrigin, out var carrier) || carrier.Port != 8083) return null;
        return new ScreenHttpCarrier(origin, carrier, device);
    }

    /// <summary>
    /// Lets each client from CreateClient own and dispose its handler chain without disposing the
    /// shared invoker; SendAsync only forwards.
    /// </summary>
    private sealed class SharedTransport(HttpMessageInvoker transport) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => transport.SendAsync(request, cancellationToken);
    }

    private ScreenHttpCarrier(Uri origin, Uri carrier, DesktopDeviceSession device)
    {
        Origin = origin;
        _carrier = carrier;
        // With no proxy, every connection goes through OpenCarrierAsync; the 8-second connect
        // timeout covers opening the tunnel.
        _inner = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(8), ConnectCallback = OpenCarrierAsync };
        // _inner is not owned here because Dispose releases it directly and the device session's
        // clients share it.
        _transport = new HttpMessageInvoker(_inner, disposeHandler: false);
        _device = device.ForProtectedTransport(Origin, () => new HttpClient(_inner, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(10)
        });
        _sockets = new DesktopDeviceWebSocketConnector(_device, null);
    }
    public Uri Origin { get; }
    /// <summary>
    /// The match is against the compatibility origin, not against Origin.
    /// </summary>
    public bool Supports(Uri origin) => InsecureHttpCompatibilityPolicy.SameOrigin(origin, _carrier);

    /// <summary>
    /// Each call returns a new client that the caller must dispose; requests pass the device
    /// authorization handler and then the shared tunnelled transport.
    /// </summary>
    public HttpClient CreateClient() => new(new DesktopDeviceAuthorizationHandler(
        _device, new SharedTransport(_transport)), disposeHandler: true)
    { BaseAddress = Origin, Timeout = TimeSpan.FromSeconds(10) };

    public Task<ClientWebSocket> ConnectAsync(Uri target, CancellationToken token)
        => _sockets.ConnectAsync(target, TimeSpan.FromSeconds(15), token, false, _transport);

    private async ValueTask<System.IO.Stream> OpenCarrierAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        // Refuses any endpoint other than Origin's IdnHost (case-insensitive) and port, and any
        // request scheme other than https or wss, so _inner cannot reach other hosts.
        if (context.DnsEndPoint.Port != Origin.Port || !string.Equals(context.DnsEndPoint.Host, Origin.IdnHost, StringComparison.OrdinalIgnoreCase)
            || context.InitialRequestMessage.RequestUri?.Scheme is not ("https" or "wss"))
            throw new InvalidOperationException("Screen can connect only to the configured TLS Portal.");
        // The tunnel itself is an unencrypted ws connection with the query cleared; encryption
        // comes from the TLS that _inner runs inside it.
        var carrier = new UriBuilder(_carrier) { Scheme = "ws", Path = "/ws/screen-tls", Query = "" }.Uri;
        var socket = new ClientWebSocket();
        // If the connect fails, the socket is disposed before rethrowing; on success, the returned
        // stream takes the socket.
        try
        {
            await socket.ConnectAsync(carrier, _outer, token).ConfigureAwait(false);
            return new ScreenWebSocketStream(socket);
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>
    /// Clients returned by CreateClient are not tracked and are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _transport.Dispose();
        _inner.Dispose();
        _outer.Dispose();
    }
}
