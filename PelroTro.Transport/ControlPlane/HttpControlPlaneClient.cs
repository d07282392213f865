/*
 * Sends control-plane calls as JSON over HTTP to paths resolved against one base URI, which the
 * constructor builds once. Most calls go through PostRequiredAsync, PostAsync or
 * PostWithoutResponseAsync, which throw on a non-success status. Gateway publication runs under a
 * semaphore and can reuse a previous result. A waiting caller whose request hashes the same as an
 * accepted publication that finished meanwhile gets that response back. A 401, 403 or 409
 * rejection is cached and rethrown to every later publication. Session creation turns 409
 * conflicts into coded exceptions and checks that the response matches the request.
 */
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Models;
using PelroTro.Core.Sessions;
using PelroTro.Protocol.Auth;
using PelroTro.Protocol.Control;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.ControlPlane;

/// <summary>
/// Клиент control-plane поверх HTTP REST API сервера PelroTro.
///
/// Реализует контракт <see cref="IControlPlaneClient"/>: логин по
/// учётным данным, регистрация Site-шлюза, heartbeat, список площадок
/// и создание/закрытие сеансов. Адрес сервера берётся из конфигурации
/// <see cref="ServerConnectionOptions"/>; все DTO — из
/// <see cref="PelroTro.Protocol.Control"/> и
/// <see cref="PelroTro.Protocol.Auth"/>.
/// </summary>
public sealed class HttpControlPlaneClient : IControlPlaneClient, ILatestGatewayRegistrationPublisher
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums are
    /// written as strings. Every request and the registration fingerprint use these options, so
    /// changing them also changes fingerprints.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    /// <summary>
    /// Lets only one gateway publication run at a time, and guards the publication fields below.
    /// </summary>
    private readonly SemaphoreSlim _gatewayPublication = new(1, 1);
    private readonly LocalGatewayGuard _localGatewayGuard;
    /// <summary>
    /// Incremented after each registration response is read, whether it is accepted or not. A
    /// caller compares it with the value it saw before waiting.
    /// </summary>
    private long _gatewayPublicationGeneration;
    /// <summary>
    /// Hex SHA-256 of the last published request's JSON. It is kept only when the server accepted
    /// that request and is null otherwise.
    /// </summary>
    private string? _lastGatewayFingerprint;
    private RegisterGatewayResponse? _lastGatewayResponse;
    /// <summary>
    /// Nothing in this class clears it once it is set, so every later publication throws this same
    /// instance.
    /// </summary>
    private DesktopDeviceAuthenticationException? _gatewayRejection;

    /// <summary>
    /// Создаёт клиент control-plane.
    /// </summary>
    /// <param name="httpClient">
    /// HTTP-клиент; его базовый адрес нормализуется в конструкторе.
    /// </param>
    /// <param name="serverOptions">
    /// Опции подключения к серверу; источник адреса control-plane.
    /// </param>
    public HttpControlPlaneClient(
        HttpClient httpClient,
        IOptions<ServerConnectionOptions> serverOptions,
        LocalGatewayGuard? localGatewayGuard = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(serverOptions);

        _httpClient = httpClient;
        // When no guard is passed, the field stays null and CreateSessionAsync skips the
        // local-gateway check.
        _localGatewayGuard = localGatewayGuard;
        _baseUri = CreateBaseUri(serverOptions.Value.ServerBaseUrl);
    }

    /// <inheritdoc />
    public async Task<LoginResponse> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        return await PostRequiredAsync<LoginRequest, LoginResponse>(
            "/api/auth/login",
            request,
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<RegisterGatewayResponse> RegisterGatewayAsync(
        RegisterGatewayRequest request,
        CancellationToken cancellationToken = default)
        => PublishGatewayAsync(() => request, cancellationToken);

    /// <inheritdoc />
    public async Task<RegisterGatewayResponse> PublishGatewayAsync(
        Func<RegisterGatewayRequest> currentRequest,
        CancellationToken cancellationToken = default)
    {
        // Read before waiting on the semaphore. Example: callers A and B both read 5. A publishes
        // and raises the value to 6. B then enters, sees 6 ≠ 5, and if its fingerprint equals A's
        // accepted one, returns A's response without sending anything.
        var observedGeneration = Volatile.Read(ref _gatewayPublicationGeneration);
        await _gatewayPublication.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_gatewayRejection is not null)
            {
                throw _gatewayRejection;
            }

            // The delegate is invoked inside the lock, so the request reflects state at send time
            // rather than at the moment the caller queued.
            var request = currentRequest();
            var fingerprint = Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions)));
            // A caller that did not wait behind another completed publication always sends, even
            // with an identical fingerprint.
            if (observedGeneration != _gatewayPublicationGeneration &&
                fingerprint == _lastGatewayFingerprint &&
                _lastGatewayResponse is { Accepted: true } current)
            {
                return current;
            }

            using var message = new HttpRequestMessage(HttpMethod.Post, BuildUri("/api/gateway/register"))
            {
                Content = JsonContent.Create(request, options: JsonOptions),
            };
            // Attaches the caller's token to the request options under this key, where message
            // handlers in the HttpClient pipeline can read it.
            message.Options.Set(RegistrationHttpDiagnostic.CallerCancellationKey, cancellationToken);
            using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden
                or System.Net.HttpStatusCode.Conflict)
            {
                // Stored before it is thrown, so the rejection outlives this call and blocks all
                // further publications.
                _gatewayRejection = new DesktopDeviceAuthenticationException(
                    "AUTH_FAILED: сервер отклонил регистрацию Client.",
                    true,
                    response.StatusCode);
                throw _gatewayRejection;
            }
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<RegisterGatewayResponse>(
                    JsonOptions,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("Control plane returned an empty gateway registration response.");
            // A rejected response (Accepted false) clears the fingerprint, so no waiting caller
            // can reuse it. Exceptions above leave the fingerprint, the response and the
            // generation unchanged.
            _lastGatewayFingerprint = result.Accepted ? fingerprint : null;
            _lastGatewayResponse = result;
            Interlocked.Increment(ref _gatewayPublicationGeneration);
            return result;
        }
        finally
        {
            // Released in finally so that a rejection, an HTTP error or a cancellation does not
            // block later publishers.
            _gatewayPublication.Release();
        }
    }

    /// <inheritdoc />
    public Task<HeartbeatResponse> SendHeartbeatAsync(
        HeartbeatRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostRequiredAsync<HeartbeatRequest, HeartbeatResponse>(
            "/api/gateway/heartbeat",
            request,
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<EngineerHeartbeatResponse> SendEngineerHeartbeatAsync(
        EngineerHeartbeatRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostRequiredAsync<EngineerHeartbeatRequest, EngineerHeartbeatResponse>(
            "/api/engineer/heartbeat",
            request,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SiteStatusDto>> GetSitesAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            BuildUri("/api/sites"),
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // A JSON null body gives an empty list instead of null.
        return await response.Content
            .ReadFromJsonAsync<List<SiteStatusDto>>(JsonOptions, cancellationToken) ?? [];
    }

    /// <summary>
    /// Получает снимок сеансов выбранного Site-шлюза через
    /// GET <c>/api/gateway/sessions?gatewayId=...</c>.
    /// </summary>
    public async Task<IReadOnlyList<GatewaySessionDto>> GetGatewaySessionsAsync(
        string gatewayId,
        CancellationToken cancellationToken = default)
    {
        // The id is escaped so that characters such as '&' or spaces cannot change the query
        // string.
        var path = $"/api/gateway/sessions?gatewayId={Uri.EscapeDataString(gatewayId)}";
        using var response = await _httpClient.GetAsync(BuildUri(path), cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content
            .ReadFromJsonAsync<List<GatewaySessionDto>>(JsonOptions, cancellationToken) ?? [];
    }

    /// <inheritdoc />
    public async Task<CreateSessionResponse> CreateSessionAsync(
        CreateSessionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Runs before any request is built, so a failing check never reaches the server.
        _localGatewayGuard?.EnsureRemote(request.GatewayId);
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            BuildUri("/api/sessions"))
        {
            Content = JsonContent.Create(request, options: JsonOptions),
        };
        // Resume-Active is always "1". Reattach-Attempt gets a fresh GUID on each call, so two
        // calls never share that value.
        message.Headers.Add("X-PelroTro-Resume-Active", "1");
        message.Headers.Add("X-PelroTro-Reattach-Attempt", Guid.NewGuid().ToString());
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // A 409 is mapped to a user message using the first X-PelroTro-Conflict value. A missing
        // header gives null and the default message.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var reason = response.Headers.TryGetValues(
                "X-PelroTro-Conflict",
                out var values)
                    ? values.FirstOrDefault()
                    : null;
            var message409 = reason switch
            {
                "CLIENT_BUSY" => "Клиент занят другим сеансом. Повторите подключение после его завершения.",
                "ENGINEER_SESSION_LIMIT" => "Закройте один из трёх открытых сеансов и повторите подключение.",
                "CLIENT_OFFLINE" => "Клиент сейчас не в сети. Повторите подключение, когда он появится.",
                "SESSION_RESUME_UNAVAILABLE" => "Предыдущий сеанс ещё открыт. Дождитесь его завершения и повторите подключение.",
                _ => "Сервер отклонил подключение. Обновите сведения о клиенте и проверьте открытые сеансы."
            };
            var exception = new HttpRequestException(message409, null, response.StatusCode);
            // Carries the known conflict code, or "SESSION_CONFLICT" for any other or absent
            // reason, so callers can branch without parsing the message text.
            exception.Data["sessionConflict"] = reason is "CLIENT_BUSY"
                or "ENGINEER_SESSION_LIMIT"
                or "CLIENT_OFFLINE"
                or "SESSION_RESUME_UNAVAILABLE"
                    ? reason
                    : "SESSION_CONFLICT";
            throw exception;
        }
        response.EnsureSuccessStatusCode();

        var result = await response.Content
            .ReadFromJsonAsync<CreateSessionResponse>(JsonOptions, cancellationToken);
        // The result is accepted only if it is non-null, has a non-empty id and is in the Active
        // state. When a resume was requested, its id must parse and equal the returned id, and a
        // returned GatewayId or MasterDeviceId must match the request. Because && binds tighter
        // than ||, a ResumeSessionId such as "abc" fails even when the server replied
        // successfully.
        if (result is null ||
            result.SessionId == Guid.Empty ||
            result.State != SessionState.Active ||
            request.ResumeSessionId is { } requestedSessionId &&
                (!Guid.TryParse(requestedSessionId, out var requested) ||
                result.SessionId != requested) ||
            result.GatewayId is not null && result.GatewayId != request.GatewayId ||
            result.MasterDeviceId is not null && result.MasterDeviceId != request.MasterDeviceId)
        {
            throw new InvalidDataException("Сервер не подтвердил подключение к выбранному клиенту.");
        }
        return result;
    }

    /// <inheritdoc />
    public async Task DisconnectSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Guid.ToString yields only hex digits and hyphens, so escaping leaves it unchanged. The
        // body is null, so no content is posted.
        using var response = await _httpClient.PostAsync(
            BuildUri($"/api/sessions/{Uri.EscapeDataString(sessionId.ToString())}/disconnect"),
            null,
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <inheritdoc />
    public Task CloseSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => DisconnectSessionAsync(sessionId, cancellationToken);

    /// <inheritdoc />
    public Task SendSessionTelemetryAsync(
        Guid sessionId,
        SessionTelemetryRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostWithoutResponseAsync(
            $"/api/sessions/{Uri.EscapeDataString(sessionId.ToString())}/telemetry",
            request,
            cancellationToken);
    }

    /// <inheritdoc />
    public Task ReportSessionEventAsync(
        Guid sessionId,
        SessionEventRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostWithoutResponseAsync(
            $"/api/sessions/{Uri.EscapeDataString(sessionId.ToString())}/events",
            request,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Network errors and timeouts (a TaskCanceledException the caller did not request) report
        // false. Cancellation by the caller still propagates.
        try
        {
            using var response = await _httpClient.GetAsync(
                BuildUri("/api/health"),
                cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a JSON null body into an exception that names the path, for calls whose contract needs
    /// a response.
    /// </summary>
    private async Task<TResponse> PostRequiredAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        CancellationToken cancellationToken)
    {
        var response = await PostAsync<TRequest, TResponse>(path, request, cancellationToken);
        if (response is null)
        {
            throw new InvalidOperationException(
                $"Control plane returned an empty response for {path}.");
        }

        return response;
    }

    private async Task<TResponse?> PostAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        CancellationToken cancellationToken)
    {
        // The response is disposed on return. A non-success status throws before deserialization,
        // and a body that is JSON null yields default.
        using var response = await _httpClient.PostAsJsonAsync(
            BuildUri(path),
            request,
            JsonOptions,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content
            .ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Used by telemetry and event reports. Only the status code is checked, and any body is
    /// ignored.
    /// </summary>
    private async Task PostWithoutResponseAsync<TRequest>(
        string path,
        TRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            BuildUri(path),
            request,
            JsonOptions,
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private Uri BuildUri(string path)
    {
        return new Uri(_baseUri, path.TrimStart('/'));
    }

    private static Uri CreateBaseUri(string? value)
    {
        // A blank setting falls back to port 8080 on localhost. The trailing slash added below
        // keeps the last path segment when relative paths are resolved. A non-absolute value makes
        // the Uri constructor throw UriFormatException.
        var normalized = string.IsNullOrWhiteSpace(value)
            ? "http://localhost:8080"
            : value;
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }

        return new Uri(normalized, UriKind.Absolute);
    }
}
