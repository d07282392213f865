/*
 * Wraps the server's RDP HTTP endpoints and the RDP WebSocket join for both the host side and the
 * engineer side. Every HTTP call builds a fresh client with a 10-second timeout against the
 * currently selected server and turns non-success codes into HttpRequestException with a readable
 * message. Channel ids are validated before they are sent and after the server returns one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Rdp;

/// <summary>
/// RDP route of the PelroTro server: the client reports host readiness and picks up channels,
/// the engineer asks for a channel, and both ends join it by WebSocket.
/// </summary>
public sealed class RdpTunnelApi(
    IServerHttpClientFactory clients,
    IServerEndpointSelector endpoints,
    DesktopDeviceWebSocketConnector? deviceWebSockets = null)
{
    public async Task<RdpHostStatus> StatusAsync(Guid sessionId, CancellationToken token)
    {
        using var client = CreateClient();
        using var response = await client.GetAsync($"api/rdp/status?sessionId={sessionId:D}", token).ConfigureAwait(false);
        EnsureSuccess(response);
        // A null JSON body becomes an IOException instead of a null status.
        return await response.Content.ReadFromJsonAsync<RdpHostStatus>(token).ConfigureAwait(false)
            ?? throw new IOException("Клиент не сообщил состояние RDP.");
    }

    public async Task<RdpChannel> CreateAsync(Guid sessionId, CancellationToken token)
    {
        if (sessionId == Guid.Empty) throw new ArgumentException("Некорректная сессия RDP.", nameof(sessionId));
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync("api/rdp/channels", new { sessionId }, token).ConfigureAwait(false);
        EnsureSuccess(response);
        var channel = await response.Content.ReadFromJsonAsync<RdpChannel>(token).ConfigureAwait(false)
            ?? throw new IOException("Сервер не создал канал RDP.");
        // The server-issued id passes the same check as caller ids, because it is later placed
        // into query strings.
        ValidateChannelId(channel.ChannelId);
        return channel;
    }

    public async Task<RdpPollResponse> PollAsync(RdpPollRequest request, CancellationToken token)
    {
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync("api/rdp/poll", request, token).ConfigureAwait(false);
        EnsureSuccess(response);
        // A null body is treated as an empty poll result.
        return await response.Content.ReadFromJsonAsync<RdpPollResponse>(token).ConfigureAwait(false) ?? new([]);
    }

    public async Task DeleteAsync(string channelId, CancellationToken token)
    {
        ValidateChannelId(channelId);
        using var client = CreateClient();
        using var response = await client.DeleteAsync("api/rdp/channels?channelId=" + Uri.EscapeDataString(channelId), token).ConfigureAwait(false);
        EnsureSuccess(response);
    }

    public async Task<ClientWebSocket> ConnectAsync(string channelId, string ownerRole, CancellationToken token)
    {
        ValidateChannelId(channelId);
        // Only the literals gateway and master are accepted, and the role goes into the query
        // string unescaped.
        if (ownerRole is not ("gateway" or "master")) throw new ArgumentException("Некорректная роль RDP.", nameof(ownerRole));
        // With no device WebSocket connector, the join fails with an authentication exception
        // instead of a null reference.
        var connector = deviceWebSockets ?? throw new DesktopDeviceAuthenticationException(
            "AUTH_FAILED: RDP WebSocket не получил Device-auth provider.", true);
        var uri = connector.CreateFeatureUri(endpoints.CurrentBaseUri, "/ws/rdp",
            "channelId=" + Uri.EscapeDataString(channelId) + "&role=" + ownerRole);
        return await connector.ConnectAsync(uri, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
    }

    private HttpClient CreateClient()
    {
        // A non-HTTPS base address is allowed only if the connector accepts it as an API origin;
        // with no connector, plain HTTP throws.
        if (!endpoints.CurrentBaseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            (deviceWebSockets ?? throw new InvalidOperationException("Для RDP по HTTP требуется явно разрешённый compatibility origin."))
                .ValidateApiOrigin(endpoints.CurrentBaseUri);
        var client = clients.Create(TimeSpan.FromSeconds(10));
        client.BaseAddress = endpoints.CurrentBaseUri;
        return client;
    }

    private static void ValidateChannelId(string? channelId)
    {
        // Ids must be 1–128 characters of ASCII letters, digits, '-' or '_'; "abc-1_2" passes,
        // while "a b" or an empty string throws.
        if (channelId is not { Length: > 0 and <= 128 } || !channelId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("Некорректный канал RDP.");
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Устройство не зарегистрировано на сервере RDP.",
            HttpStatusCode.Forbidden => "Доступ к RDP отозван или сессия завершена.",
            HttpStatusCode.NotFound => "RDP недоступен на выбранном сервере или канал завершён.",
            HttpStatusCode.Conflict => "Клиент ещё не готов к RDP.",
            _ => "Сервер RDP временно недоступен."
        };
        // The status code is kept on the exception, so callers can tell 409 (client not ready)
        // from 403 (access revoked) and react differently.
        throw new HttpRequestException(message, null, response.StatusCode);
    }
}
