/*
 * Queries and sets the gateway owner on the server: GetAsync reads the owner status, and BindAsync
 * posts a bind with an account token in a custom header. Both build the endpoint from the
 * configured base URL and go through SendAsync. SendAsync turns 404, 409, 401 and 403 into
 * InvalidOperationException with a user message and reads at most 16384 body bytes. It accepts a
 * status only for protocol 1, and only with a GUID account id when an owner is bound.
 * CreateDeviceLinkClient returns a device-link client only when there is a device session and the
 * base URL uses HTTPS.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Diagnostics;
using System.Net;

namespace PelroTro.Transport.Cloud;

/// <summary>
/// Missing fields take these defaults when deserialized, so a response without accessProtocol gets
/// 0 and SendAsync rejects it.
/// </summary>
public sealed record GatewayOwnerStatus(
    bool OwnerBound,
    string? AccountId = null,
    string? Level = null,
    int AccessProtocol = 0);

public sealed class GatewayOwnershipClient
{
    private readonly IServerHttpClientFactory _clients;
    private readonly ServerConnectionOptions _server;
    private readonly AccessLevelOptions _options;
    private readonly DesktopDeviceSession? _deviceSession;

    public GatewayOwnershipClient(
        IServerHttpClientFactory clients,
        ServerConnectionOptions server,
        AccessLevelOptions options,
        DesktopDeviceSession? deviceSession = null)
    {
        _clients = clients;
        _server = server;
        _options = options;
        _deviceSession = deviceSession;
    }

    public bool Enabled => _options.Enabled;

    public AccountDeviceLinkClient? CreateDeviceLinkClient()
    {
        var apiBase = new Uri(_server.ServerBaseUrl.TrimEnd('/') + "/");
        // Returns null rather than throwing when no device session was given or the base URL is
        // not HTTPS.
        if (_deviceSession is null || apiBase.Scheme != Uri.UriSchemeHttps) return null;
        return new AccountDeviceLinkClient(apiBase, _deviceSession.AuthorizationAsync);
    }

    public async Task<GatewayOwnerStatus> GetAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("api/access/gateway-owner"));
        return await SendAsync(request, cancellationToken);
    }

    public async Task<GatewayOwnerStatus> BindAsync(
        string accountToken,
        CancellationToken cancellationToken = default)
    {
        // Exactly 64 hex digits are required; any other token fails before a request is built.
        if (accountToken is null || accountToken.Length != 64 || !accountToken.All(Uri.IsHexDigit))
            throw new InvalidOperationException("Сначала войдите в аккаунт владельца.");
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("api/access/gateway-bind"))
        {
            Content = JsonContent.Create(new { })
        };
        request.Headers.Add("X-PelroTro-Account-Authorization", "Bearer " + accountToken);
        var status = await SendAsync(request, cancellationToken);
        // A success response that still reports no owner counts as a failed bind.
        if (!status.OwnerBound)
            throw new InvalidDataException("Сервер не подтвердил владельца Client.");
        return status;
    }

    /// <summary>
    /// Trimming every trailing slash and adding one leaves exactly one, so a relative path resolves
    /// under the base's last segment; without it, a base ending in /api would have api replaced by
    /// the path.
    /// </summary>
    private Uri Endpoint(string path) =>
        new(new Uri(_server.ServerBaseUrl.TrimEnd('/') + "/"), path);

    private async Task<GatewayOwnerStatus> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using var client = _clients.Create(TimeSpan.FromSeconds(15));
        // Reading only the headers first lets the status checks run before any body is read, and
        // leaves the body to the bounded reader.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException(
                "Этот сервер пока не поддерживает регистрацию Client в аккаунте. Привязка не подтверждена.");
        // The body is read only to choose a message: a string code of LEGACY_OPERATIONAL_OWNER
        // gives the legacy-owner text, while any other code, no code, bad JSON or an oversized
        // body gives the generic one.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            string? code = null;
            try
            {
                using var problem = JsonDocument.Parse(await ReadBoundedAsync(response, cancellationToken));
                if (problem.RootElement.TryGetProperty("code", out var codeProperty) &&
                    codeProperty.ValueKind == JsonValueKind.String)
                    code = codeProperty.GetString();
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException) { }
            throw new InvalidOperationException(code == "LEGACY_OPERATIONAL_OWNER"
                ? "Client уже связан с объектом в кабинете. Требуется подтверждённый перенос владельца; новая привязка не выполнена."
                : "Client уже принадлежит другому аккаунту или привязка недоступна. Требуется подтверждённый перенос владельца.");
        }
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Сервер не подтвердил аккаунт владельца или установку Client. Повторите вход.");
        response.EnsureSuccessStatusCode();
        // A JSON null body deserializes to null and is treated as an unconfirmed owner state.
        var result = JsonSerializer.Deserialize<GatewayOwnerStatus>(
                         await ReadBoundedAsync(response, cancellationToken),
                         new JsonSerializerOptions(JsonSerializerDefaults.Web)) ??
            throw new InvalidDataException("Сервер не подтвердил состояние владельца.");
        cancellationToken.ThrowIfCancellationRequested();
        if (result.AccessProtocol != 1 ||
            (result.OwnerBound && !Guid.TryParse(result.AccountId, out _)))
            throw new InvalidDataException("Сервер не подтвердил состояние владельца.");
        return result;
    }

    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength is > 16384)
            throw new InvalidDataException("Некорректный ответ привязки Client.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var block = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(block, cancellationToken)) > 0)
        {
            // The limit is checked before writing, so the buffer never passes 16384 bytes even
            // without a Content-Length; for example, 16000 bytes buffered plus a 4096-byte block
            // fails.
            if (buffer.Length + count > 16384)
                throw new InvalidDataException("Некорректный ответ привязки Client.");
            buffer.Write(block, 0, count);
        }
        return buffer.ToArray();
    }
}
