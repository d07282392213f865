/*
 * Obtains a Device authorization header value for the desktop app by registering its device id and
 * each configured role with an approved server origin, then hands that value out while the
 * registration is fresh. Registration, invalidation and failure marking all run under one
 * semaphore, so attempts never overlap. Each approved origin keeps its own expiry, retry time and
 * failure count, while the header value and State are shared by all origins. Callers check a URI
 * with ValidateTarget or RequiresDeviceAuthorization, call AuthorizationAsync for the header, and
 * call InvalidateAfterUnauthorizedAsync or MarkAuthenticationFailedAsync when the server later
 * rejects it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelroTro.Diagnostics;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Desktop-local Device authorization state; obtains and holds authorization only.
/// </summary>
public sealed class DesktopDeviceSession
{
    private readonly Uri _origin;
    private readonly string _deviceId;
    private readonly string[] _roles;
    private readonly Func<string> _getSecret;
    private readonly Func<HttpClient> _createClient;
    private readonly TimeProvider _time;
    /// <summary>
    /// Held across the HTTP round trips, so concurrent callers wait for one attempt's result
    /// instead of each registering.
    /// </summary>
    private readonly SemaphoreSlim _registration = new(1, 1);
    /// <summary>
    /// Approved origins keyed by normalized AbsoluteUri (scheme, authority and a trailing slash),
    /// compared case-insensitively; filled only in the constructor, so lookups never add entries.
    /// </summary>
    private readonly Dictionary<string, OriginRegistration> _origins =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One header value shared by all origins; set on success and cleared on invalidation or
    /// permanent rejection.
    /// </summary>
    private string? _authorization;
    /// <summary>
    /// Holds a DesktopDeviceAuthenticationState as an int so Volatile can read and write it,
    /// letting State be read without the semaphore.
    /// </summary>
    private int _state;

    /// <summary>
    /// Per-origin timing: RegisteredUntil ends reuse of the cached header for this origin,
    /// RetryAfter blocks new attempts until it passes, and Failures (capped at 5) sets the backoff
    /// length.
    /// </summary>
    private sealed class OriginRegistration
    {
        public OriginRegistration(Uri origin) => Origin = origin;
        public Uri Origin { get; }
        public DateTimeOffset RegisteredUntil { get; set; }
        public DateTimeOffset RetryAfter { get; set; }
        public int Failures { get; set; }
    }

    public DesktopDeviceSession(Uri origin, string deviceId, IEnumerable<string> roles,
        Func<string> getSecret, Func<HttpClient>? createClient = null, TimeProvider? timeProvider = null,
        string? insecureHttpCompatibilityOrigin = null, IEnumerable<Uri>? fallbackOrigins = null)
    {
        // Accepts an absolute HTTPS root on port 443 with no user info, path, query or fragment,
        // or whatever InsecureHttpCompatibilityPolicy allows for the configured compatibility
        // origin.
        if (!((origin.IsAbsoluteUri && origin.Scheme == Uri.UriSchemeHttps && origin.Port == 443
            && string.IsNullOrEmpty(origin.UserInfo) && origin.AbsolutePath == "/" && origin.Query == ""
            && origin.Fragment == "") || InsecureHttpCompatibilityPolicy.Allows(origin, insecureHttpCompatibilityOrigin)))
            throw new ArgumentException("Desktop registration requires HTTPS on port 443 or the exact configured HTTP compatibility origin.", nameof(origin));
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // Reduced to scheme and authority plus a slash, so it matches the keys RegistrationFor
        // builds.
        _origin = new(origin.GetLeftPart(UriPartial.Authority) + '/');
        _origins.Add(_origin.AbsoluteUri, new(_origin));
        foreach (Uri candidate in fallbackOrigins ?? [])
        {
            // Same rule as the primary origin; a single bad fallback makes construction throw.
            if (!((candidate.IsAbsoluteUri && candidate.Scheme == Uri.UriSchemeHttps && candidate.Port == 443
                && candidate.UserInfo == "" && candidate.AbsolutePath == "/" && candidate.Query == ""
                && candidate.Fragment == "")
                || InsecureHttpCompatibilityPolicy.Allows(candidate, insecureHttpCompatibilityOrigin)))
                throw new ArgumentException("Invalid Device-auth fallback origin.", nameof(fallbackOrigins));
            var safeFallback = new Uri(candidate.GetLeftPart(UriPartial.Authority) + '/');
            // TryAdd skips a fallback that normalizes to the primary or an earlier fallback, so
            // duplicates cause no error.
            _origins.TryAdd(safeFallback.AbsoluteUri, new(safeFallback));
        }
        _deviceId = deviceId;
        // Duplicates are dropped before the check below, so gateway listed twice yields one role
        // and one registration request.
        _roles = [.. roles.Distinct(StringComparer.Ordinal)];
        if (_roles.Length == 0 || _roles.Any(role => role is not ("master" or "gateway")))
            throw new ArgumentException("Unknown desktop role.", nameof(roles));
        _getSecret = getSecret;
        // The default client follows no redirects and keeps no cookies, so a 3xx answer counts as
        // a failed registration; connects time out after 5 seconds and whole requests after 10.
        _createClient = createClient ?? (() => new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
        })
        {
            Timeout = TimeSpan.FromSeconds(10),
        });
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Builds a separate session for another origin and client that reuses the device id, roles,
    /// secret source and clock but starts with its own origins, state and cached header.
    /// </summary>
    internal DesktopDeviceSession ForProtectedTransport(Uri origin, Func<HttpClient> createClient) =>
        new(origin, _deviceId, _roles, _getSecret, createClient, _time);

    public DesktopDeviceAuthenticationState State => (DesktopDeviceAuthenticationState)Volatile.Read(ref _state);
    /// <summary>
    /// Reports gateway only when gateway is the sole role; master alone or both roles report
    /// master.
    /// </summary>
    public string DiagnosticRole => _roles.Length == 1 && _roles[0] == "gateway"
        ? "gateway" : "master";
    /// <summary>
    /// Raised once per attempt that passes the cache and backoff checks; subscriber exceptions are
    /// swallowed in EmitAttempt.
    /// </summary>
    public event Action<RegistrationHttpDiagnostic>? RegistrationAttemptCompleted;

    /// <summary>
    /// Checks run in order: target approval, the AuthFailed state, a cached header still within
    /// this origin's RegisteredUntil, then the origin's backoff window; only then is the secret
    /// read and every role registered.
    /// </summary>
    public async Task<string> AuthorizationAsync(Uri target, CancellationToken cancellationToken = default)
    {
        ValidateTarget(target);
        await _registration.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var registration = RegistrationFor(target);
            // AuthFailed is terminal: no method of this class moves State out of it, so every
            // later call throws a permanent exception here.
            if (State == DesktopDeviceAuthenticationState.AuthFailed)
                throw new DesktopDeviceAuthenticationException(
                    "AUTH_FAILED: регистрация этого приложения отклонена сервером.", true);
            var now = _time.GetUtcNow();
            // The header is shared but freshness is per origin, so another origin whose
            // RegisteredUntil has lapsed still triggers a new registration round.
            if (_authorization is not null && now < registration.RegisteredUntil)
            {
                SetState(DesktopDeviceAuthenticationState.Authenticated);
                return _authorization;
            }
            if (now < registration.RetryAfter)
            {
                SetState(DesktopDeviceAuthenticationState.Backoff);
                throw new DesktopDeviceAuthenticationException(
                    "Регистрация приложения временно недоступна; повтор ограничен backoff-политикой.",
                    permanent: false,
                    retryAfterUtc: registration.RetryAfter);
            }

            var attemptStarted = _time.GetTimestamp();
            // Reuses an ambient correlation id when one is set, so this diagnostic joins the
            // caller's trace.
            var correlationId = RegistrationHttpDiagnostic.CurrentCorrelationId
                ?? Guid.NewGuid().ToString("N");
            // Counts as a retry when this origin has failed since its last success.
            var wasRetry = registration.Failures > 0;
            int? attemptStatus = null;

            // The try/catch keeps a throwing subscriber from replacing the registration result or
            // exception; the diagnostic carries elapsed time and the last HTTP status seen.
            void EmitAttempt(string outcome, bool transient = false, bool cancelled = false,
                DateTimeOffset? retryAfter = null) { try { RegistrationAttemptCompleted?.Invoke(new(
                correlationId, "device-register", RegistrationHttpDiagnostic.Origin(registration.Origin), outcome,
                _time.GetElapsedTime(attemptStarted).TotalMilliseconds, attemptStatus,
                1, wasRetry, transient, cancelled, retryAfter)); } catch { } }

            try
            {
                SetState(DesktopDeviceAuthenticationState.Authenticating);
                string secret;
                // A CryptographicException from the secret source becomes a permanent failure,
                // which sets State to AuthFailed.
                try { secret = _getSecret(); }
                catch (CryptographicException exception)
                {
                    throw new DesktopDeviceAuthenticationException(
                        "AUTH_FAILED: защищённый ключ приложения повреждён или недоступен.",
                        true, innerException: exception);
                }
                // The secret must be exactly 64 lowercase hex characters; uppercase letters or
                // another length are a permanent failure, not a transient one.
                if (secret.Length != 64 || secret.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
                    throw new DesktopDeviceAuthenticationException(
                        "AUTH_FAILED: защищённый ключ приложения имеет неверный формат.", true);
                using var client = _createClient();
                // One POST per role; the first non-success response ends the loop, so success
                // needs every role accepted.
                foreach (var role in _roles)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post,
                        new Uri(registration.Origin, "api/desktop/register"));
                    request.Headers.Authorization = new("Device", secret);
                    request.Content = System.Net.Http.Json.JsonContent.Create(new
                    {
                        deviceId = _deviceId,
                        role,
                    });
                    using var response = await client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    attemptStatus = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        // 401, 403 and 409 mean permanent rejection; any other non-success status,
                        // including 3xx and 5xx, is transient and goes to the backoff catch.
                        var permanent = response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                            or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Conflict;
                        throw new DesktopDeviceAuthenticationException(permanent
                            ? "AUTH_FAILED: сервер отклонил ключ или идентификатор приложения."
                            : $"Регистрация приложения временно не выполнена (HTTP {(int)response.StatusCode}).",
                            permanent, response.StatusCode);
                    }
                }

                _authorization = "Device " + secret;
                // A success is reused for one minute on this origin only; clearing RetryAfter and
                // Failures restarts the backoff sequence.
                registration.RegisteredUntil = _time.GetUtcNow().AddMinutes(1);
                registration.RetryAfter = default;
                registration.Failures = 0;
                SetState(DesktopDeviceAuthenticationState.Authenticated);
                EmitAttempt("accepted");
                return _authorization;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's token lands here; timings and Failures stay
                // untouched, so no backoff follows. With no ambient flag set, it is reported as
                // cancelled by the caller.
                SetState(DesktopDeviceAuthenticationState.Unauthenticated);
                var callerCancelled = RegistrationHttpDiagnostic.CurrentCallerCancelled ?? true;
                EmitAttempt(callerCancelled ? "cancelled" : "attempt-timeout", !callerCancelled, callerCancelled);
                throw;
            }
            catch (DesktopDeviceAuthenticationException exception) when (exception.Permanent)
            {
                // Clears the shared header and every origin's timings; Failures counters are left
                // as they are.
                _authorization = null;
                ResetRegistrations();
                SetState(DesktopDeviceAuthenticationState.AuthFailed);
                EmitAttempt("auth-rejected");
                throw;
            }
            catch (Exception exception)
            {
                registration.RegisteredUntil = default;
                // Backoff doubles per failure up to 30 seconds: Failures 1 to 4 give 2, 4, 8 and
                // 16 seconds, the fifth gives min(30, 32) = 30, and since Failures stays at 5,
                // each later failure also waits 30.
                registration.Failures = Math.Min(registration.Failures + 1, 5);
                registration.RetryAfter = _time.GetUtcNow().AddSeconds(
                    Math.Min(30, Math.Pow(2, registration.Failures)));
                SetState(DesktopDeviceAuthenticationState.Backoff);
                // A cancellation not from the caller's token, such as the HttpClient timeout,
                // arrives here as timeout; once any status was recorded, even from an earlier
                // role, the label is http-failed.
                EmitAttempt(attemptStatus is null
                    ? exception is OperationCanceledException ? "timeout" : "transport-failed"
                    : "http-failed",
                    true, false, registration.RetryAfter);
                throw;
            }
        }
        finally { _registration.Release(); }
    }

    /// <summary>
    /// Drops the header and all origin timings so the next AuthorizationAsync registers at once
    /// without waiting out a backoff; an AuthFailed state is left in place.
    /// </summary>
    public async Task InvalidateAfterUnauthorizedAsync(CancellationToken cancellationToken = default)
    {
        await _registration.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State == DesktopDeviceAuthenticationState.AuthFailed)
                return; // Preserve the terminal credential/device rejection diagnostic.
            _authorization = null;
            ResetRegistrations();
            SetState(DesktopDeviceAuthenticationState.Unauthenticated);
        }
        finally { _registration.Release(); }
    }

    /// <summary>
    /// Forces AuthFailed whatever the current state, so AuthorizationAsync throws from then on.
    /// </summary>
    public async Task MarkAuthenticationFailedAsync(CancellationToken cancellationToken = default)
    {
        await _registration.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _authorization = null;
            ResetRegistrations();
            SetState(DesktopDeviceAuthenticationState.AuthFailed);
        }
        finally { _registration.Release(); }
    }

    private void SetState(DesktopDeviceAuthenticationState value) =>
        Volatile.Write(ref _state, (int)value);

    private OriginRegistration RegistrationFor(Uri target)
    {
        if (!target.IsAbsoluteUri || target.Scheme is not ("https" or "http" or "wss" or "ws"))
            throw new InvalidOperationException(
                "Device authorization target is not an approved server origin.");
        var normalized = new UriBuilder(target)
        {
            Scheme = target.Scheme == "wss" ? "https" :
                target.Scheme == "ws" ? "http" : target.Scheme,
            Path = "/",
            Query = "",
            Fragment = "",
        }.Uri;
        if (!_origins.TryGetValue(normalized.AbsoluteUri, out var registration))
            throw new InvalidOperationException(
                "Device authorization target is not an approved server origin.");
        return registration;
    }

    /// <summary>
    /// Beyond an approved origin, the target needs that origin's HTTP or matching WebSocket scheme,
    /// the same host and port, no user info and no fragment; HTTP paths must start with /api/ and
    /// WebSocket paths must equal one of the four listed.
    /// </summary>
    public void ValidateTarget(Uri target)
    {
        var registration = RegistrationFor(target);
        var origin = registration.Origin;
        var httpScheme = origin.Scheme;
        var webSocketScheme = origin.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        if (!(target.IsAbsoluteUri && (target.Scheme == httpScheme || target.Scheme == webSocketScheme)
            && target.Port == origin.Port
            && string.Equals(target.Host, origin.Host, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(target.UserInfo) && target.Fragment == "")
            || (target.Scheme == httpScheme
                ? !target.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)
                : target.AbsolutePath is not ("/ws/rdp" or "/ws/overlay" or "/ws/sftp" or "/ws/screen")))
        {
            throw new InvalidOperationException(
                "Ключ приложения нельзя передавать за пределы разрешённого серверного origin.");
        }
    }

    /// <summary>
    /// Paths outside /api/, including the /ws/ endpoints, return false without any origin check;
    /// /api/ targets are validated and throw when the origin is not approved.
    /// </summary>
    public bool RequiresDeviceAuthorization(Uri target)
    {
        if (!target.IsAbsoluteUri || !target.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal))
            return false;
        ValidateTarget(target);
        return true;
    }

    /// <summary>
    /// Clears only timestamps, so the next attempt on any origin registers at once; Failures is
    /// kept, so a failure after a reset continues from its previous backoff level.
    /// </summary>
    private void ResetRegistrations()
    {
        foreach (var registration in _origins.Values)
        {
            registration.RegisteredUntil = default;
            registration.RetryAfter = default;
        }
    }
}
