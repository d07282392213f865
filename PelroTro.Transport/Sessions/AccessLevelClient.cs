/*
 * Talks to the server's access API over HTTP: it binds the signed-in account, opens and aborts
 * connection attempts, resumes sessions and sets equipment IPs, and each request carries the
 * account token in a custom header. When the access options are disabled, these calls return
 * early, except ResumeAsync, which throws. Access snapshots from successful replies and from error
 * bodies pass through Accept, which records the latest one and raises SnapshotReceived. Error
 * replies are translated from a JSON "code" into user-facing messages. A small file store keeps
 * the session to resume and writes it through a temporary file.
 */
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Configuration;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTro.Transport.Sessions;

/// <summary>
/// accountToken is called again for every request, so a token obtained after construction is picked
/// up without rebuilding the client.
/// </summary>
public sealed class AccessLevelClient(
    IServerHttpClientFactory clients,
    ServerConnectionOptions server,
    AccessLevelOptions options,
    Func<string> accountToken)
{
    public bool Enabled => options.Enabled;
    public AccessSnapshotDto? LatestSnapshot { get; private set; }
    public event Action<AccessSnapshotDto>? SnapshotReceived;

    /// <summary>
    /// If the reply body deserializes to null, LatestSnapshot stays as it was, because Accept
    /// ignores null.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (!Enabled) return;
        using var client = clients.Create(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("api/access/me"));
        AddAccountProof(request);
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureAccessSuccessAsync(response, cancellationToken);
        Accept(await response.Content.ReadFromJsonAsync<AccessSnapshotDto>(cancellationToken));
    }
    /// <summary>
    /// Binds the account before posting, and sends a new random GUID in the reattach header on
    /// every call, so repeated calls never share an attempt value.
    /// </summary>
    public async Task<CreateSessionResponse> ResumeAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        if (!Enabled)
            throw new InvalidOperationException("Access session resume requires the enabled access protocol.");
        await BindAsync(cancellationToken);
        using var client = clients.Create(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint($"api/access/sessions/{sessionId}/resume")) { Content = JsonContent.Create(new { }) };
        request.Headers.Add("X-PelroTro-Reattach-Attempt", Guid.NewGuid().ToString());
        AddAccountProof(request);
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureAccessSuccessAsync(response, cancellationToken);
        // These options let enum members in CreateSessionResponse be read from their string names
        // as well as numbers.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        var result = await response.Content.ReadFromJsonAsync<CreateSessionResponse>(options, cancellationToken)
            ?? throw new InvalidDataException("Сервер не подтвердил восстановление сессии.");
        // The reply must echo the requested session id and carry a permit with ContractVersion 1
        // and Revision of at least 1; a permit with Revision 0 or a different session id is
        // rejected before any snapshot is accepted.
        if (result.SessionId != sessionId || result.AccessPermit is not { ContractVersion: 1, Revision: > 0 })
            throw new InvalidDataException("Сервер вернул неподтверждённую сессию.");
        Accept(result.Access);
        return result;
    }
    /// <summary>
    /// Checks the token itself so the user sees a sign-in hint naming the button; the success body
    /// is not read.
    /// </summary>
    public async Task BindAsync(CancellationToken cancellationToken)
    {
        if (!Enabled) return;
        var token = accountToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Для подключения с ограничениями доступа войдите в аккаунт: кнопка «Войти» в верхней панели.");
        using var client = clients.Create(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("api/access/bind"));
        request.Headers.Add("X-PelroTro-Account-Authorization", "Bearer " + token);
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureAccessSuccessAsync(response, cancellationToken);
    }
    /// <summary>
    /// Public so other components can feed snapshots obtained elsewhere into the same state and
    /// event.
    /// </summary>
    public void Accept(AccessSnapshotDto? snapshot)
    {
        if (!Enabled || snapshot is null) return;
        LatestSnapshot = snapshot;
        SnapshotReceived?.Invoke(snapshot);
    }

    public async Task<AccessPermitDto?> SetEquipmentAsync(Guid sessionId, IEnumerable<string> equipmentIps, CancellationToken cancellationToken)
    {
        if (!Enabled) return null;
        var normalized = equipmentIps.Distinct(StringComparer.Ordinal).ToArray();
        if (normalized.Length > 4096 || normalized.Any(ip => !GatewayAccessPermitStore.TryEquipmentIp(ip, out _)))
            throw new InvalidOperationException("Укажите отдельные IPv4-адреса оборудования. Подсеть не заменяет разрешение доступа к IP.");
        using var client = clients.Create(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Put, Endpoint($"api/access/sessions/{sessionId}/equipment")) { Content = JsonContent.Create(new { EquipmentIps = normalized }) };
        AddAccountProof(request);
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureAccessSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccessPermitDto>(cancellationToken);
    }

    /// <summary>
    /// Shared by the other requests; any blank token aborts before sending.
    /// </summary>
    private void AddAccountProof(HttpRequestMessage request)
    {
        var token = accountToken();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Войдите в аккаунт PelroTro перед подключением.");
        request.Headers.Add("X-PelroTro-Account-Authorization", "Bearer " + token);
    }

    /// <summary>
    /// Returns null when disabled; otherwise binds, creates a fresh attempt id and asks the server
    /// to reserve or reuse a session for the gateway.
    /// </summary>
    public async Task<AccessAttempt?> BeginAsync(string gateway, CancellationToken cancellationToken)
    {
        if (!Enabled) return null;
        await BindAsync(cancellationToken);
        var attemptId = Guid.NewGuid().ToString();
        using var client = clients.Create(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("api/access/attempts")) { Content = JsonContent.Create(new { gateway, attemptId }) };
        request.Headers.Add("X-PelroTro-Resume-Active", "1");
        AddAccountProof(request);
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureAccessSuccessAsync(response, cancellationToken);
        var snapshot = await response.Content.ReadFromJsonAsync<AccessSnapshotDto>(cancellationToken)
            ?? throw new InvalidDataException("Сервер не подтвердил попытку подключения.");
        // The snapshot's SessionId becomes the reservation id, so it must parse as a non-empty
        // GUID.
        if (!Guid.TryParse(snapshot.SessionId, out var activeSession) || activeSession == Guid.Empty)
            throw new InvalidDataException("Некорректный идентификатор попытки.");
        // If this header is present, the server is reporting an already active session, and the
        // attempt is marked Existing.
        var existing = response.Headers.TryGetValues("X-PelroTro-Active-Session", out var values);
        // Take(2) is enough to tell one value from several; the list pattern then demands exactly
        // one value, and it must equal the snapshot's session id.
        if (existing && (values!.Take(2).ToArray() is not [var value] || !Guid.TryParse(value, out var responseSession) || responseSession != activeSession))
            throw new InvalidDataException("Сервер вернул разные идентификаторы текущего сеанса.");
        Accept(snapshot);
        return new AccessAttempt(attemptId, activeSession.ToString(), gateway, existing);
    }
    /// <summary>
    /// Existing sessions are skipped so that aborting an attempt never cancels a session that was
    /// already running. Errors here are not translated and surface as HttpRequestException.
    /// </summary>
    public async Task AbortAsync(AccessAttempt attempt, CancellationToken cancellationToken)
    {
        if (!Enabled || attempt is null || attempt.Existing) return;
        using var client = clients.Create(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("api/access/sessions/" + attempt.ReservationId + "/abort-attempt"));
        AddAccountProof(request);
        using var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
    private Uri Endpoint(string path) => new(new Uri(server.ServerBaseUrl.TrimEnd('/') + "/"), path);

    /// <summary>
    /// Reads at most 4097 bytes, so a body over 4096 bytes is detected without reading the rest; a
    /// declared length over that limit skips reading entirely.
    /// </summary>
    private async Task EnsureAccessSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        string? code = null;
        if (response.Content.Headers.ContentLength is > 4096) { response.EnsureSuccessStatusCode(); return; }
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[4097];
            var length = 0;
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
                if (read == 0) break;
                length += read;
            }
            // Exactly 4097 bytes read means the body exceeded the limit, so only the status is
            // reported.
            if (length > 4096) { response.EnsureSuccessStatusCode(); return; }
            using var body = JsonDocument.Parse(buffer.AsMemory(0, length));
            if (body.RootElement.TryGetProperty("code", out var codeValue)) code = codeValue.GetString();
            // An access snapshot embedded in an error body still updates LatestSnapshot, for
            // example a cooldown state.
            if (body.RootElement.TryGetProperty("access", out var accessValue))
                Accept(JsonSerializer.Deserialize<AccessSnapshotDto>(accessValue, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        catch (JsonException) { }
        // A missing or unknown code yields null and falls through to EnsureSuccessStatusCode,
        // which throws HttpRequestException; a body that is not valid JSON takes the same path via
        // the swallowed JsonException.
        var message = code switch
        {
            "ACCOUNT_SESSION_LIMIT" => "У аккаунта уже есть активное подключение. Завершите его на другом компьютере.",
            "ACCOUNT_LOGIN_REQUIRED" or "ACCOUNT_TOKEN_REQUIRED" => "Войдите в аккаунт PelroTro для подключения.",
            "GATEWAY_OWNER_REQUIRED" or "GATEWAY_NOT_BOUND" => "Владелец Client должен однократно привязать его к аккаунту.",
            "ACCESS_PERMIT_REQUIRED" or "ACCESS_PROTOCOL_REQUIRED" => "Для этого подключения требуется обновление Engineer и Client.",
            "EQUIPMENT_IP_LIMIT" => "Уровень Free разрешает одновременно не более двух IP оборудования.",
            "FREE_GRACE" => "Лимит Free исчерпан. Можно только завершить текущую сессию; новое подключение недоступно.",
            "FREE_COOLDOWN" => "Действует 12-часовой период ожидания Free. Время следующего подключения указано в состоянии доступа.",
            "ACCOUNT_BLOCKED" => "Аккаунт заблокирован администратором.",
            "ENGINEER_BOUND_TO_ANOTHER_ACCOUNT" => "Этот Engineer уже привязан к другому аккаунту. Требуется подтверждённый перенос привязки.",
            _ => null
        };
        if (message is not null) throw new InvalidOperationException(message);
        response.EnsureSuccessStatusCode();
    }
}
/// <summary>
/// ReservationId holds the server's session id; Existing is true when BeginAsync saw the
/// active-session header.
/// </summary>
public sealed record AccessAttempt(string AttemptId, string ReservationId, string Gateway, bool Existing = false);
/// <summary>
/// Persists the session that can be resumed, as JSON at a single path.
/// </summary>
public sealed class AccessSessionResumeStore(string path)
{
    public AccessSessionResume? Load()
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
            var value = JsonSerializer.Deserialize<AccessSessionResume>(File.ReadAllText(path));
            // Only a non-empty SessionId and a GatewayId of 1 to 256 characters are accepted.
            // Files larger than 4096 bytes are ignored, and IO, permission and JSON errors also
            // yield null instead of throwing.
            return value is { SessionId: var sessionId, GatewayId: { Length: > 0 and <= 256 } } && sessionId != Guid.Empty ? value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    public void Save(AccessSessionResume state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing to "path.tmp" and then moving it over the target with overwrite means an
        // interrupted write does not leave a partial file at the target path.
        var temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(state)); File.Move(temp, path, true);
    }
    /// <summary>
    /// Succeeds silently when nothing is stored.
    /// </summary>
    public void Clear() { if (File.Exists(path)) File.Delete(path); }
}
/// <summary>
/// SiteId is saved and loaded but not checked by Load.
/// </summary>
public sealed record AccessSessionResume(Guid SessionId, Guid SiteId, string GatewayId);
