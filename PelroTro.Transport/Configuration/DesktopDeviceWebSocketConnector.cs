/*
 * Opens ClientWebSockets that carry Device authorization from DesktopDeviceSession, with at most
 * one endpoint switch. CreateFeatureUri turns an HTTP origin into a validated ws or wss URI.
 * ConnectAuthenticatedAsync tries twice and invalidates the session after a first 401. For other
 * failures, IsTransportFailure decides whether ConnectAsync asks the endpoint selector for another
 * origin. It decides partly from a status code stored in the exception's Data.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;

namespace PelroTro.Transport.Configuration;

/// <summary>Connects WebSockets with Device authorization and endpoint failover.</summary>
public sealed class DesktopDeviceWebSocketConnector(
    DesktopDeviceSession session,
    IServerEndpointSelector? endpointSelector = null)
{
    /// <summary>
    /// When set, this replaces socket creation and receives the target, the authorization value,
    /// the keep-alive interval and the token. It is called after authorization has been fetched.
    /// </summary>
    internal Func<Uri, string, TimeSpan, CancellationToken, Task<ClientWebSocket>>? ConnectOverride { get; init; }

    public void ValidateApiOrigin(Uri origin)
    {
        session.ValidateTarget(new Uri(origin, "api/health"));
    }

    public Uri CreateFeatureUri(Uri origin, string path, string query)
    {
        var builder = new UriBuilder(origin)
        {
            Scheme = origin.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = path,
            Query = query,
            Fragment = ""
        };
        var uri = builder.Uri;
        session.ValidateTarget(uri);
        return uri;
    }

    public async Task<ClientWebSocket> ConnectAsync(
        Uri target,
        TimeSpan keepAliveInterval,
        CancellationToken cancellationToken,
        bool allowEndpointFailover = true,
        HttpMessageInvoker? transport = null)
    {
        try
        {
            return await ConnectAuthenticatedAsync(target, keepAliveInterval, cancellationToken, transport).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (transport is null
                  && allowEndpointFailover
                  && endpointSelector is not null
                  && !cancellationToken.IsCancellationRequested
                  && IsTransportFailure(exception))
        {
            // Failover is skipped when the caller supplied a transport, when it is disabled or
            // there is no selector, after cancellation, or for failures IsTransportFailure
            // rejects.
            var selected = await endpointSelector.HandleTransportFailureAsync(
                target,
                cancellationToken).ConfigureAwait(false);
            // The new URI keeps the original path and the query, with its leading "?" trimmed. If
            // the selector returns the same origin, the original exception is rethrown instead.
            var selectedTarget = CreateFeatureUri(
                selected,
                target.AbsolutePath,
                target.Query.TrimStart('?'));
            if (InsecureHttpCompatibilityPolicy.SameOrigin(target, selectedTarget))
            {
                throw;
            }

            // This connection is not wrapped in a failover handler, so there is at most one
            // endpoint switch.
            return await ConnectAuthenticatedAsync(
                selectedTarget,
                keepAliveInterval,
                cancellationToken,
                null).ConfigureAwait(false);
        }
    }

    private static bool IsTransportFailure(Exception exception)
    {
        if (exception is DesktopDeviceAuthenticationException { Permanent: true })
        {
            return false;
        }

        // Example: a WebSocketException recorded with 503 counts as a transport failure, while one
        // with 403 does not. An HttpRequestException with no status, or with 0, 200, 502, 503 or
        // 504, also counts.
        var statusCode = exception is HttpRequestException http
            ? http.StatusCode is { } status ? (int?)status : null
            : exception.Data["PelroTro.WebSocketStatus"] as int?;
        return (exception is HttpRequestException
                || exception is WebSocketException
                || exception is TaskCanceledException)
               && statusCode is null or 0
                   or (int)HttpStatusCode.OK
                   or (int)HttpStatusCode.BadGateway
                   or (int)HttpStatusCode.ServiceUnavailable
                   or (int)HttpStatusCode.GatewayTimeout;
    }

    private async Task<ClientWebSocket> ConnectAuthenticatedAsync(
        Uri target,
        TimeSpan keepAliveInterval,
        CancellationToken cancellationToken,
        HttpMessageInvoker? transport)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Authorization is fetched on each attempt, so the second attempt uses the value
            // obtained after invalidation.
            var authorization = await session.AuthorizationAsync(target, cancellationToken).ConfigureAwait(false);
            if (ConnectOverride is not null)
            {
                return await ConnectOverride(target, authorization, keepAliveInterval, cancellationToken).ConfigureAwait(false);
            }

            var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = keepAliveInterval;
            // This makes HttpStatusCode readable after a failed handshake, which the 401 checks
            // and the stored status rely on.
            socket.Options.CollectHttpResponseDetails = true;
            socket.Options.SetRequestHeader("Authorization", authorization);
            try
            {
                await socket.ConnectAsync(target, transport, cancellationToken).ConfigureAwait(false);
                return socket;
            }
            catch (WebSocketException) when (attempt == 0 && IsAuthenticationRejection(socket))
            {
                socket.Dispose();
                await session.InvalidateAfterUnauthorizedAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (WebSocketException exception) when (IsAuthenticationRejection(socket))
            {
                // A 401 on the second attempt marks the session as failed and throws a permanent
                // exception, which IsTransportFailure then excludes from failover.
                var statusCode = socket.HttpStatusCode;
                socket.Dispose();
                await session.MarkAuthenticationFailedAsync(cancellationToken).ConfigureAwait(false);
                throw new DesktopDeviceAuthenticationException(
                    "AUTH_FAILED: защищённый WebSocket повторно отклонил Device-аутентификацию.",
                    permanent: true,
                    statusCode: statusCode,
                    innerException: exception);
            }
            catch (Exception exception)
            {
                // Other failures keep the handshake status under this Data key, which
                // IsTransportFailure reads.
                exception.Data["PelroTro.WebSocketStatus"] = (int)socket.HttpStatusCode;
                socket.Dispose();
                throw;
            }
        }

        throw new DesktopDeviceAuthenticationException(
            "AUTH_FAILED: защищённый WebSocket не принял Device-аутентификацию.",
            permanent: true);
    }

    private static bool IsAuthenticationRejection(ClientWebSocket socket)
    {
        return socket.HttpStatusCode == HttpStatusCode.Unauthorized;
    }
}
