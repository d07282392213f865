/*
 * Keeps one signed-in cloud account session and uses it to call the portal's HTTP API: password or
 * browser login, identity and status lookup, computer binding, history, cloud profile load and
 * save, and logout. `_session`, `_accountPresentation` and `_sessionVersion` are shared state and
 * change together under `_sessionLock`. Most account calls take a snapshot of the session and
 * version before sending and check it again afterwards, so a result that arrives after a login,
 * logout or 401 has replaced the session is rejected rather than applied. Each session change is
 * written to the token store, and `AccountStateChanged` is raised after the lock is released.
 * Response bodies are read with per-endpoint size limits, and HTTP failures are turned into
 * user-facing exceptions by `EnsureSuccessAsync`.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelroTro.Transport.Cloud;

public sealed class EngineerCloudService : IDisposable, IEngineerCloudProfileClient
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching; `Disallow` makes any JSON
    /// property with no matching member fail deserialization with a `JsonException`, for
    /// presentations, history and envelopes alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly HttpClient _client;
    private readonly IEngineerAccountTokenStore _store;
    /// <summary>
    /// Null when signed out. It is only replaced as a whole record (`with` copies), never changed
    /// in place, so a snapshot taken under the lock stays consistent.
    /// </summary>
    private EngineerAccountSession? _session;
    private EngineerAccountPresentation? _accountPresentation;
    /// <summary>
    /// Incremented by `SaveLoginSession`, `LogoutAsync` and `ClearSessionIfCurrent`. Account-id
    /// updates do not increment it, so in-flight requests for the same token stay valid. It is read
    /// through `Interlocked` so `SessionVersion` works outside the lock.
    /// </summary>
    private long _sessionVersion;
    private readonly object _sessionLock = new();

    public EngineerCloudService(
        Uri origin,
        IEngineerAccountTokenStore store,
        HttpMessageHandler? handler = null,
        string? insecureHttpCompatibilityOrigin = null,
        IServerEndpointSelector? endpointSelector = null)
    {
        if (!(origin.IsAbsoluteUri
                && origin.Scheme == Uri.UriSchemeHttps
                && origin.UserInfo == ""
                && origin.AbsolutePath == "/"
                && origin.Query == ""
                && origin.Fragment == "")
            && !InsecureHttpCompatibilityPolicy.Allows(origin, insecureHttpCompatibilityOrigin))
            throw new ArgumentException(
                "Для облачного аккаунта требуется HTTPS или точный HTTP compatibility origin.",
                nameof(origin));
        _store = store;
        // A previously stored session is restored at once, and the version starts at 0 regardless.
        _session = store.Load();
        // Redirects are not followed, so a 3xx reply reaches `EnsureSuccessAsync` as a failure.
        // Without cookies, authentication rests only on the Bearer header each method sets.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // When failover is used, the default or supplied handler becomes its inner handler; the
        // failover handler's logging is discarded.
        if (endpointSelector is not null)
            handler = new ServerFailoverHttpMessageHandler(
                endpointSelector,
                NullLogger<ServerFailoverHttpMessageHandler>.Instance,
                handler);
        // Every send uses `ResponseHeadersRead`, so this timeout covers the exchange up to the
        // response headers. Body reads in `ReadBoundedAsync` are bounded by the cancellation token
        // and the size limit.
        _client = new HttpClient(handler)
        {
            BaseAddress = origin,
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// These three read `_session` without the lock; the values may already be stale when used.
    /// </summary>
    public string? AccountLogin => _session?.Login;
    public string? AccountId => _session?.AccountId;
    public bool IsSignedIn => _session is not null;
    public long SessionVersion => Interlocked.Read(ref _sessionVersion);
    public EngineerAccountPresentation? AccountPresentation
    {
        get { lock (_sessionLock) return _accountPresentation; }
    }
    public event Action? AccountStateChanged;

    /// <summary>
    /// The constructor may have accepted an HTTP compatibility origin, so the HTTPS root check is
    /// repeated here and throws for such an origin. The rooted relative paths replace the base
    /// path, and the fragment picks the page section.
    /// </summary>
    public Uri GetAccountWebsiteUri(bool recoverPassword = false)
    {
        var baseAddress = _client.BaseAddress
            ?? throw new InvalidOperationException("Не задан адрес сервера аккаунта.");
        if (baseAddress.Scheme != Uri.UriSchemeHttps
            || baseAddress.UserInfo != ""
            || baseAddress.AbsolutePath != "/"
            || baseAddress.Query != ""
            || baseAddress.Fragment != "")
            throw new InvalidOperationException("Для управления аккаунтом на сайте требуется HTTPS-сервер PelroTro.");
        return new Uri(baseAddress, recoverPassword ? "/portal/api/account/browser#forgot" : "/account#security");
    }

    /// <summary>
    /// The login is trimmed before its 3–40 length check; the password is checked untrimmed at
    /// 1–256. For example, `"  ab "` trims to length 2 and is rejected. The version is captured
    /// before sending, so a sign-in or sign-out that finishes during this request makes
    /// `SaveLoginSession` refuse the result.
    /// </summary>
    public async Task LoginAsync(string login, string password, CancellationToken cancellationToken = default)
    {
        if (login.Trim().Length is < 3 or > 40 || password.Length is < 1 or > 256)
            throw new InvalidOperationException("Введите логин и пароль аккаунта.");
        var version = SessionVersion;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/portal/api/login")
        {
            Content = JsonContent.Create(new { login = login.Trim(), password })
        };
        request.Headers.Add("X-PelroTro-Client", "1");
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response);
        var session = ParseAccountSession(await ReadBoundedAsync(response, 16 * 1024, cancellationToken));
        SaveLoginSession(session, version, cancellationToken);
    }

    /// <summary>
    /// The browser authorization produces the same login payload as the password route. Unlike
    /// password login, this route also requires the account id to be a GUID before the session is
    /// committed.
    /// </summary>
    public async Task<EngineerAccountSession> LoginWithBrowserAsync(
        Func<Uri, CancellationToken, Task> openBrowser,
        string role = "engineer",
        CancellationToken cancellationToken = default)
    {
        var version = SessionVersion;
        var session = ParseAccountSession(await BrowserAccountAuthorization
            .AuthorizeAsync(_client, openBrowser, role, cancellationToken)
            .ConfigureAwait(false));
        if (!Guid.TryParse(session.AccountId, out _))
            throw new InvalidDataException("Сервер не подтвердил идентификатор аккаунта.");
        SaveLoginSession(session, version, cancellationToken);
        return session;
    }

    /// <summary>
    /// A missing `accessToken`, `user` or `login` throws from `GetProperty`. The token must be
    /// exactly 64 hex characters and the login must not be blank. `id` is optional and becomes a
    /// null account id.
    /// </summary>
    private static EngineerAccountSession ParseAccountSession(byte[] payload)
    {
        using var document = JsonDocument.Parse(payload);
        var token = document.RootElement.GetProperty("accessToken").GetString();
        var responseLogin = document.RootElement.GetProperty("user").GetProperty("login").GetString();
        if (token?.Length != 64 || !token.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(responseLogin))
            throw new InvalidDataException("Сервер вернул некорректный ответ входа.");
        var accountId = document.RootElement.GetProperty("user").TryGetProperty("id", out var id)
            ? id.GetString()
            : null;
        return new EngineerAccountSession(responseLogin, token, accountId);
    }

    /// <summary>
    /// Works as a compare-and-set against the version captured before the request. Cancellation is
    /// checked inside the lock, so a cancelled call never commits. The store is written before
    /// memory, so if `Save` throws, the old in-memory session remains. The presentation is cleared
    /// because it described the previous session.
    /// </summary>
    private void SaveLoginSession(
        EngineerAccountSession session,
        long expectedVersion,
        CancellationToken cancellationToken)
    {
        lock (_sessionLock)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (expectedVersion != SessionVersion)
                throw new InvalidOperationException("Аккаунт изменился во время входа. Повторите вход.");
            _store.Save(session);
            _session = session;
            _accountPresentation = null;
            Interlocked.Increment(ref _sessionVersion);
        }
        AccountStateChanged?.Invoke();
    }

    public Task<EngineerCloudEnvelope> GetAsync(CancellationToken cancellationToken = default)
        => SendProfileAsync(new HttpRequestMessage(HttpMethod.Get, "/portal/api/cloud-profile"), cancellationToken);

    public async Task<string> ResolveAccountIdAsync(CancellationToken cancellationToken = default)
    {
        return (await ResolveAccountIdentityAsync(cancellationToken)).AccountId;
    }

    /// <summary>
    /// Asks `/me` for the account and requires a GUID id, then writes that id into the current
    /// session if the version has not moved. The display name is trimmed and kept only at 1–80
    /// characters; a name of spaces trims to empty and becomes null.
    /// </summary>
    internal async Task<(string AccountId, string? DisplayName)> ResolveAccountIdentityAsync(
        CancellationToken cancellationToken)
    {
        var version = SessionVersion;
        using var response = await SendAccountAsync(
            new HttpRequestMessage(HttpMethod.Get, "/portal/api/me"), cancellationToken);
        using var document = JsonDocument.Parse(await ReadBoundedAsync(response, 16 * 1024, cancellationToken));
        var user = document.RootElement.GetProperty("user");
        var accountId = user.GetProperty("id").GetString();
        if (!Guid.TryParse(accountId, out _))
            throw new InvalidDataException("Сервер не подтвердил идентификатор аккаунта.");
        lock (_sessionLock)
        {
            if (version != SessionVersion)
                throw new InvalidOperationException("Аккаунт изменился во время синхронизации.");
            var session = _session ?? throw new InvalidOperationException("Войдите в аккаунт.");
            var updated = session with { AccountId = accountId };
            _store.Save(updated);
            _session = updated;
        }
        var displayName = user.TryGetProperty("displayName", out var name) && name.ValueKind == JsonValueKind.String
            ? name.GetString()?.Trim()
            : null;
        // The `!` holds because `Guid.TryParse` already rejected a null id.
        return (accountId!, displayName is { Length: > 0 and <= 80 } ? displayName : null);
    }

    /// <summary>
    /// Uses its own send path instead of `SendAccountAsync` so that every failure after the
    /// snapshot can hide the stored status level. If no session exists, it throws before the `try`,
    /// and the presentation is left untouched. The session is checked again after the headers,
    /// after the body, after validation, and once more under the lock in
    /// `AcceptAccountPresentation`.
    /// </summary>
    public async Task<EngineerAccountPresentation> RefreshAccountPresentationAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            "/portal/api/account/presentation");
        EngineerAccountSession session;
        long version;
        lock (_sessionLock)
        {
            session = _session ?? throw new InvalidOperationException("Войдите в аккаунт.");
            version = SessionVersion;
        }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        try
        {
            using var response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Checked before the status code is looked at, so a 401 meant for a replaced session
            // cannot act on the new one.
            CheckAccountSession(session, version, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                ClearSessionIfCurrent(session);
                throw new InvalidOperationException("Вход не выполнен или истёк. Проверьте данные аккаунта.");
            }
            await EnsureSuccessAsync(response).ConfigureAwait(false);
            // A presentation is capped at 2 KB.
            var payload = await ReadBoundedAsync(response, 2 * 1024, cancellationToken).ConfigureAwait(false);
            CheckAccountSession(session, version, cancellationToken);
            var presentation = JsonSerializer.Deserialize<EngineerAccountPresentation>(
                payload,
                JsonOptions) ?? throw new InvalidDataException("Presentation не получен.");
            presentation.Validate();
            CheckAccountSession(session, version, cancellationToken);
            AcceptAccountPresentation(presentation, session, version, cancellationToken);
            return presentation;
        }
        catch (OperationCanceledException)
        {
            InvalidateAccountLevelIfCurrent(session, version);
            throw;
        }
        catch (ObjectDisposedException)
        {
            InvalidateAccountLevelIfCurrent(session, version);
            throw;
        }
        catch (HttpRequestException network)
        {
            InvalidateAccountLevelIfCurrent(session, version);
            throw new InvalidOperationException("Маршрут статусов не отвечает. Старый статус скрыт до успешной проверки.", network);
        }
        catch (IOException network)
        {
            InvalidateAccountLevelIfCurrent(session, version);
            throw new InvalidOperationException("Маршрут статусов не отвечает. Старый статус скрыт до успешной проверки.", network);
        }
        catch (InvalidDataException invalid)
        {
            InvalidateAccountLevelIfCurrent(session, version);
            throw new InvalidOperationException("Сервер вернул неполный статус. Старый статус скрыт до успешной проверки.", invalid);
        }
    }

    /// <summary>
    /// Both must match: the version detects login, logout or 401 clearing, and the token comparison
    /// also fails once no session is present.
    /// </summary>
    private void CheckAccountSession(
        EngineerAccountSession expected,
        long version,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sessionLock)
        {
            CheckAccountSessionLocked(expected, version);
        }
    }

    private void CheckAccountSessionLocked(EngineerAccountSession expected, long version)
    {
        if (version != SessionVersion || expected.AccessToken != _session?.AccessToken)
            throw new InvalidOperationException("Аккаунт изменился во время запроса.");
    }

    /// <summary>
    /// If the session already has an account id, the presentation must carry the same id; otherwise
    /// this throws `InvalidDataException`, which the caller's catch turns into a hidden level. The
    /// adopt-and-persist branch below therefore runs only when the stored id is null. `changed`
    /// uses record value equality, so identical refreshes raise no event.
    /// </summary>
    private void AcceptAccountPresentation(
        EngineerAccountPresentation presentation,
        EngineerAccountSession expected,
        long version,
        CancellationToken cancellationToken)
    {
        bool changed;
        lock (_sessionLock)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CheckAccountSessionLocked(expected, version);
            var current = _session ?? throw new InvalidOperationException("Аккаунт изменился во время запроса.");
            if (current.AccountId is not null && current.AccountId != presentation.AccountId)
                throw new InvalidDataException("Сервер не подтвердил идентификатор текущего аккаунта.");
            if (current.AccountId != presentation.AccountId)
            {
                var updated = current with { AccountId = presentation.AccountId };
                _store.Save(updated);
                _session = updated;
            }
            changed = _accountPresentation != presentation;
            _accountPresentation = presentation;
        }
        if (changed)
            AccountStateChanged?.Invoke();
    }

    /// <summary>
    /// Returns silently if the session or version has moved, so a late failure cannot touch a newer
    /// account's state. Only `Level` is cleared and the rest of the presentation is kept. The event
    /// fires only if a level was actually removed.
    /// </summary>
    private void InvalidateAccountLevelIfCurrent(
        EngineerAccountSession expected,
        long version)
    {
        var changed = false;
        lock (_sessionLock)
        {
            if (version != SessionVersion ||
                expected.AccessToken != _session?.AccessToken)
            {
                return;
            }
            if (_accountPresentation?.Level is not null)
            {
                _accountPresentation = _accountPresentation with { Level = null };
                changed = true;
            }
        }
        if (changed)
            AccountStateChanged?.Invoke();
    }

    /// <summary>
    /// Binds with whatever session is current at send time. The response body is never read;
    /// success means only that `SendAccountAsync`'s status check passed.
    /// </summary>
    public async Task BindComputerAsync(
        string deviceId,
        string deviceToken,
        string? name,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || deviceToken.Length != 64
            || deviceToken.Any(static ch => !Uri.IsHexDigit(ch)))
            throw new InvalidDataException("Не удалось подтвердить установку этого компьютера.");
        var request = new HttpRequestMessage(HttpMethod.Post, "/portal/api/account/computers");
        request.Content = JsonContent.Create(
            new { deviceId, deviceToken, name });
        using var response = await SendAccountAsync(request, cancellationToken);
    }

    /// <summary>
    /// The caller supplies the account id and version it observed earlier. For example, a caller
    /// that read version 3 and resolved its id gets a rejection if a logout has since moved the
    /// version to 4, or if the session now holds a different id.
    /// </summary>
    public async Task BindComputerAsync(
        string deviceId,
        string deviceToken,
        string? name,
        string accountId,
        long sessionVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (string.IsNullOrWhiteSpace(deviceId) || deviceToken.Length != 64
            || deviceToken.Any(static ch => !Uri.IsHexDigit(ch)))
            throw new InvalidDataException("Не удалось подтвердить установку этого компьютера.");
        EngineerAccountSession session;
        lock (_sessionLock)
        {
            cancellationToken.ThrowIfCancellationRequested();
            session = _session ?? throw new InvalidOperationException("Войдите в аккаунт.");
            if (sessionVersion != SessionVersion || accountId != session.AccountId)
                throw new InvalidOperationException("Аккаунт изменился во время запроса.");
        }
        var request = new HttpRequestMessage(HttpMethod.Post, "/portal/api/account/computers")
        {
            Content = JsonContent.Create(new { deviceId, deviceToken, name })
        };
        using var response = await SendAccountAsync(request, session, sessionVersion, cancellationToken);
    }

    /// <summary>
    /// History is capped at 1 MB of JSON and 1000 items, and `Scope` must equal the expected
    /// literal exactly or the result is rejected.
    /// </summary>
    public async Task<EngineerAccountHistory> GetHistoryAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAccountAsync(
            new HttpRequestMessage(HttpMethod.Get, "/portal/api/account/history"), cancellationToken);
        var history = JsonSerializer.Deserialize<EngineerAccountHistory>(
            await ReadBoundedAsync(response, 1024 * 1024, cancellationToken), JsonOptions)
                ?? throw new InvalidDataException("История аккаунта не получена.");
        if (history.Items is null || history.Items.Count > 1000 || history.Scope != "sessions-after-link")
            throw new InvalidDataException("Сервер вернул неизвестный формат истории.");
        return history;
    }

    /// <summary>
    /// `EscapeDataString` keeps the id a single path segment; for example, `a/b` is sent as
    /// `a%2Fb`.
    /// </summary>
    public async Task UnbindComputerAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        using var response = await SendAccountAsync(new HttpRequestMessage(
            HttpMethod.Delete,
            "/portal/api/account/computers/" + Uri.EscapeDataString(deviceId)), cancellationToken);
    }

    /// <summary>
    /// Snapshots the session and version. The request is disposed here only when there is no
    /// session, because the overload below, which would otherwise dispose it, is never reached.
    /// </summary>
    private Task<HttpResponseMessage> SendAccountAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        EngineerAccountSession session;
        long version;
        try
        {
            lock (_sessionLock)
            {
                session = _session ?? throw new InvalidOperationException("Войдите в аккаунт.");
                version = SessionVersion;
            }
        }
        catch
        {
            request.Dispose();
            throw;
        }
        return SendAccountAsync(request, session, version, cancellationToken);
    }

    /// <summary>
    /// Owns and disposes the request. The returned response belongs to the caller, and it is
    /// disposed here on any failure. On a 401 the matching session is cleared first, then
    /// `EnsureSuccessAsync` throws.
    /// </summary>
    private async Task<HttpResponseMessage> SendAccountAsync(
        HttpRequestMessage request,
        EngineerAccountSession session,
        long version,
        CancellationToken cancellationToken)
    {
        using (request)
        {
            CheckAccountSession(session, version, cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            try
            {
                CheckAccountSession(session, version, cancellationToken);
                if (response.StatusCode == HttpStatusCode.Unauthorized) ClearSessionIfCurrent(session);
                await EnsureSuccessAsync(response);
                return response;
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Optimistic concurrency: the server compares `expectedRevision`, and a 409 reply surfaces as
    /// `EngineerCloudRevisionConflictException`. The 512 KB limit (524288 bytes) applies to the
    /// whole serialized body, wrapper included, not just the profile.
    /// </summary>
    public async Task<EngineerCloudEnvelope> SaveAsync(EngineerCloudProfile profile, long expectedRevision,
        CancellationToken cancellationToken = default)
    {
        profile.Validate();
        if (expectedRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { expectedRevision, profile }, JsonOptions);
        if (payload.Length > 512 * 1024)
            throw new InvalidDataException("Облачный профиль превышает 512 КБ.");
        var request = new HttpRequestMessage(HttpMethod.Put, "/portal/api/cloud-profile")
        {
            Content = new ByteArrayContent(payload)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return await SendProfileAsync(request, cancellationToken);
    }

    /// <summary>
    /// Local sign-out happens first and unconditionally, so a failed server call still leaves the
    /// client signed out and the event already raised. A 401 from the server is tolerated because
    /// the token is already unusable there; other failures throw after local state is cleared.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        EngineerAccountSession? token;
        lock (_sessionLock)
        {
            token = _session;
            _session = null;
            _accountPresentation = null;
            _store.Clear();
            Interlocked.Increment(ref _sessionVersion);
        }
        AccountStateChanged?.Invoke();
        if (token is null) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/portal/api/logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized) await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Reads `_session` and compares tokens, rather than versions, before and after the body. The
    /// 544 KB limit (557056 bytes) leaves 32 KB for the envelope around a profile of up to 512 KB.
    /// </summary>
    private async Task<EngineerCloudEnvelope> SendProfileAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using (request)
        {
            var session = _session ?? throw new InvalidOperationException("Войдите в аккаунт PelroTro.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (session.AccessToken != _session?.AccessToken)
                throw new InvalidOperationException("Аккаунт изменился во время синхронизации.");
            if (response.StatusCode == HttpStatusCode.Unauthorized) ClearSessionIfCurrent(session);
            await EnsureSuccessAsync(response);
            var envelope = JsonSerializer.Deserialize<EngineerCloudEnvelope>(
                await ReadBoundedAsync(response, 512 * 1024 + 32 * 1024, cancellationToken), JsonOptions)
                ?? throw new InvalidDataException("Облачный профиль не получен.");
            if (session.AccessToken != _session?.AccessToken)
                throw new InvalidOperationException("Аккаунт изменился во время синхронизации.");
            // Revision 0 must come with no profile, meaning nothing is stored yet, and any
            // positive revision must carry one. For example, revision 5 with a null profile is
            // rejected, as is a negative `Updated`.
            if (envelope.Revision < 0 || envelope.Updated < 0 || (envelope.Revision == 0) != (envelope.Profile is null))
                throw new InvalidDataException("Некорректная версия облачного профиля.");
            envelope.Profile?.Validate();
            return envelope;
        }
    }

    /// <summary>
    /// Completes synchronously; only 409 gets a distinct exception type, and every other failing
    /// status becomes an `InvalidOperationException` with a mapped message.
    /// </summary>
    private static Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return Task.CompletedTask;
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new EngineerCloudRevisionConflictException(
                "Облачный профиль изменён на другом устройстве. Обновите сведения и сравните изменения.");
        var reason = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Вход не выполнен или истёк. Проверьте данные аккаунта.",
            HttpStatusCode.Forbidden => "Аккаунту недоступна эта операция.",
            HttpStatusCode.NotFound => "Этот сервер пока не поддерживает облачный профиль.",
            HttpStatusCode.TooManyRequests => "Слишком много запросов. Повторите позже.",
            _ => "Облачный сервер не выполнил запрос. Локальные подключения продолжают работать."
        };
        throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// Clears only while this token is still current, so a late 401 from an old session cannot sign
    /// out a newer one. It bumps the version so in-flight snapshots fail.
    /// </summary>
    private void ClearSessionIfCurrent(EngineerAccountSession session)
    {
        lock (_sessionLock)
        {
            if (session.AccessToken != _session?.AccessToken) return;
            _store.Clear();
            _session = null;
            _accountPresentation = null;
            Interlocked.Increment(ref _sessionVersion);
        }
        AccountStateChanged?.Invoke();
    }

    /// <summary>
    /// `Content-Length` is checked up front when present, and the bytes are also counted while
    /// reading, because the header may be missing or wrong. With a 16384 limit, two full 8192
    /// chunks pass, and the first byte beyond them throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int limit,
        CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength > limit)
            throw new InvalidDataException("Ответ облачного сервера слишком большой.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var result = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if (result.Length + read > limit)
                throw new InvalidDataException("Ответ облачного сервера слишком большой.");
            await result.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Disposing the client also disposes the handler chain it was built with.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
