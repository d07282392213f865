/*
 * Client for the server's SFTP tunnel endpoints. It reads host status, creates, looks up, readies
 * and deletes channels, polls, and opens the channel WebSocket. Each HTTP call builds a new
 * HttpClient against the endpoint selector's current base address, so a changed endpoint takes
 * effect on the next call. Channel ids, keys and roles are checked before any request is sent.
 * EnsureSuccess turns every non-success response into an HttpRequestException with a localized
 * message and the status code. Plain-HTTP origins work only through the optional device WebSocket
 * connector.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Sftp;

public sealed class SftpTunnelApi(
    IServerHttpClientFactory clients,
    IServerEndpointSelector endpoints,
    DesktopDeviceWebSocketConnector? deviceWebSockets = null)
{
    public async Task<SftpHostStatus> StatusAsync(Guid sessionId, CancellationToken token)
    {
        using var client = CreateClient();
        // The session id goes into the query in the hyphenated "D" format.
        using var response = await client.GetAsync($"api/sftp/status?sessionId={sessionId:D}", token);
        EnsureSuccess(response);
        // A JSON null body counts as a failure rather than giving a default status.
        return await response.Content.ReadFromJsonAsync<SftpHostStatus>(token)
            ?? throw new IOException("Клиент не сообщил состояние SFTP.");
    }

    public async Task<SftpChannel> CreateAsync(Guid sessionId, string clientPublicKey, CancellationToken token)
    {
        // Both checks run before a client is created, so invalid input never produces a request.
        if (sessionId == Guid.Empty || !SftpProtocolValidation.IsPublicKey(clientPublicKey)) throw new ArgumentException("Некорректные параметры SFTP.");
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync(
            "api/sftp/channels",
            new { sessionId, clientPublicKey },
            token);
        EnsureSuccess(response);
        return await ReadChannelAsync(response, token);
    }

    public async Task<SftpChannel> ChannelAsync(string channelId, CancellationToken token)
    {
        ValidateChannelId(channelId);
        using var client = CreateClient();
        // The channel id is appended to the query as is, after ValidateChannelId has accepted it.
        using var response = await client.GetAsync("api/sftp/channel?channelId=" + channelId, token);
        EnsureSuccess(response);
        return await ReadChannelAsync(response, token);
    }

    public async Task ReadyAsync(string channelId, string hostKeySha256, CancellationToken token)
    {
        ValidateChannelId(channelId);
        if (!SftpProtocolValidation.IsHostKeySha256(hostKeySha256)) throw new ArgumentException("Некорректный ключ SFTP.");
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync(
            "api/sftp/ready",
            new { channelId, hostKeySha256 },
            token);
        EnsureSuccess(response);
    }

    public async Task<SftpPollResponse> PollAsync(SftpPollRequest request, CancellationToken token)
    {
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync("api/sftp/poll", request, token);
        EnsureSuccess(response);
        // Unlike the status and channel reads, a null body here gives an empty response instead of
        // an error.
        return await response.Content.ReadFromJsonAsync<SftpPollResponse>(token) ?? new([]);
    }

    public async Task DeleteAsync(string channelId, CancellationToken token)
    {
        ValidateChannelId(channelId);
        using var client = CreateClient();
        using var response = await client.DeleteAsync("api/sftp/channels?channelId=" + channelId, token);
        EnsureSuccess(response);
    }

    public async Task<ClientWebSocket> ConnectAsync(string channelId, string role, CancellationToken token)
    {
        ValidateChannelId(channelId);
        if (role is not ("gateway" or "master")) throw new ArgumentException("Некорректная роль SFTP.");
        // For example, an http base without a connector throws InvalidOperationException here,
        // while an https base without one passes this check and fails at the next statement with
        // an authentication error.
        if (!endpoints.CurrentBaseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && deviceWebSockets is null)
            throw new InvalidOperationException("Для SFTP по HTTP требуется явно разрешённый compatibility origin.");
        var connector = deviceWebSockets ?? throw new DesktopDeviceAuthenticationException(
            "AUTH_FAILED: SFTP WebSocket не получил Device-auth provider.", true);
        var uri = connector.CreateFeatureUri(endpoints.CurrentBaseUri, "/ws/sftp",
            $"channelId={channelId}&role={role}");
        // The connector gets a 15-second connect timeout, separate from the 10-second HTTP client
        // timeout.
        return await connector.ConnectAsync(
            uri, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
    }

    private HttpClient CreateClient()
    {
        // Only non-HTTPS origins need the connector's ValidateApiOrigin approval; without a
        // connector they throw before any client is built.
        if (!endpoints.CurrentBaseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            (deviceWebSockets ?? throw new InvalidOperationException("Для SFTP по HTTP требуется явно разрешённый compatibility origin."))
                .ValidateApiOrigin(endpoints.CurrentBaseUri);
        // The caller owns the returned client and disposes it with using after its single request.
        var client = clients.Create(TimeSpan.FromSeconds(10));
        client.BaseAddress = endpoints.CurrentBaseUri;
        return client;
    }

    private static async Task<SftpChannel> ReadChannelAsync(
        HttpResponseMessage response,
        CancellationToken token) =>
        await response.Content.ReadFromJsonAsync<SftpChannel>(token)
            ?? throw new IOException("Сервер не сообщил параметры канала SFTP.");

    private static void ValidateChannelId(string channelId)
    {
        if (!SftpProtocolValidation.IsChannelId(channelId))
            throw new ArgumentException("Некорректный канал SFTP.");
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // Any status code not listed here falls back to the generic temporarily-unavailable
        // message.
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Устройство не зарегистрировано на сервере SFTP.",
            HttpStatusCode.Forbidden => "Доступ к файлам отозван или сессия завершена.",
            HttpStatusCode.NotFound => "SFTP недоступен на выбранном сервере или канал завершён.",
            HttpStatusCode.Conflict => "Клиент ещё не готов к передаче файлов.",
            _ => "Сервер SFTP временно недоступен."
        };
        // The status code is kept on the exception together with the message, and the response
        // body is never read.
        throw new HttpRequestException(message, null, response.StatusCode);
    }
}
