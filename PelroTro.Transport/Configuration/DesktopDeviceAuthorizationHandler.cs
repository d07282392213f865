/*
 * Adds Device authorization from DesktopDeviceSession to requests the session marks as protected.
 * On a 401 that is a Device rejection, it invalidates the session and resends the request once.
 * ReplayableRequest captures the request before sending so that a fresh copy can carry a new
 * Authorization header. IsNonDeviceChallengeAsync tells account or client-password 401s, which are
 * returned unchanged, apart from Device ones. A second Device rejection marks the session as
 * failed and throws a permanent DesktopDeviceAuthenticationException.
 */
using System.Net;
using System.Net.Http.Headers;

namespace PelroTro.Transport.Configuration;

/// <summary>Applies Device authorization to protected API requests and retries once after a rejection.</summary>
public sealed class DesktopDeviceAuthorizationHandler(
    DesktopDeviceSession session,
    HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
{
    /// <summary>
    /// When this option is true on a HEAD request, a 401 is returned as-is, without invalidating
    /// the session or retrying.
    /// </summary>
    internal static readonly HttpRequestOptionsKey<bool> OptionalUpdateProbeKey = new(
        "PelroTro.OptionalTestUpdateProbe");
    /// <summary>
    /// Bodies larger than 1,048,576 bytes are not captured, so such requests are never resent.
    /// </summary>
    private const long MaximumReplayableJsonBytes = 1024 * 1024;

    /// <summary>Returns the account history credential, or null when none is available.</summary>
    public Func<string?>? AccountHistoryProof { get; init; }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var target = request.RequestUri ?? throw new InvalidOperationException("PelroTro request URI is missing.");
        // Requests outside the protected API pass through unchanged. One that already carries a
        // Device-scheme header is refused instead.
        if (!session.RequiresDeviceAuthorization(target))
        {
            if (request.Headers.Authorization?.Scheme.Equals("Device", StringComparison.OrdinalIgnoreCase) == true)
            {
                throw new InvalidOperationException("Device authorization cannot be sent outside the protected API.");
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // The capture never includes Authorization, so the resend gets a freshly fetched value;
        // null means the body cannot be resent.
        var replay = await ReplayableRequest.TryCaptureAsync(request, cancellationToken).ConfigureAwait(false);
        ApplyAuthorization(request, await session.AuthorizationAsync(target, cancellationToken).ConfigureAwait(false));
        ApplyOptionalHistoryProof(request);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var preserveUnavailableProbeForAutomaticVerification =
            response.StatusCode == HttpStatusCode.Unauthorized
            && request.Method == HttpMethod.Head
            && request.Options.TryGetValue(OptionalUpdateProbeKey, out var optionalProbe)
            && optionalProbe;
        if (response.StatusCode != HttpStatusCode.Unauthorized
            || preserveUnavailableProbeForAutomaticVerification
            || await IsNonDeviceChallengeAsync(request, response, cancellationToken).ConfigureAwait(false))
        {
            return response;
        }

        await session.InvalidateAfterUnauthorizedAsync(cancellationToken).ConfigureAwait(false);
        // Without a capture, the original 401 is returned after authorization is requested again;
        // the returned value is discarded.
        if (replay is null)
        {
            await session.AuthorizationAsync(target, cancellationToken).ConfigureAwait(false);
            return response;
        }

        response.Dispose();
        using var retry = replay.Create();
        ApplyAuthorization(retry, await session.AuthorizationAsync(target, cancellationToken).ConfigureAwait(false));
        ApplyOptionalHistoryProof(retry);
        var retried = await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);
        // A second Device 401 disposes the response, marks the session as failed and throws. A
        // non-Device 401 on the retry is returned to the caller.
        if (retried.StatusCode == HttpStatusCode.Unauthorized
            && !await IsNonDeviceChallengeAsync(retry, retried, cancellationToken).ConfigureAwait(false))
        {
            await session.MarkAuthenticationFailedAsync(cancellationToken).ConfigureAwait(false);
            retried.Dispose();
            throw new DesktopDeviceAuthenticationException(
                "AUTH_FAILED: сервер повторно отклонил Device-аутентификацию.",
                permanent: true,
                statusCode: HttpStatusCode.Unauthorized);
        }

        return retried;
    }

    private static void ApplyAuthorization(HttpRequestMessage request, string authorization)
    {
        request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
    }

    private static async Task<bool> IsNonDeviceChallengeAsync(
        HttpRequestMessage request,
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Example: a POST to exactly "/api/sessions" answered with a ClientPassword challenge
        // counts as non-Device. So does any request carrying the account header that is answered
        // with an Account challenge.
        var createsSession = request.Method == HttpMethod.Post
            && request.RequestUri is { } target
            && target.AbsolutePath == "/api/sessions";
        if (response.Headers.WwwAuthenticate.Any(challenge =>
                challenge.Scheme.Equals("Account", StringComparison.OrdinalIgnoreCase)
                    && request.Headers.Contains("X-PelroTro-Account-Authorization")
                || challenge.Scheme.Equals("ClientPassword", StringComparison.OrdinalIgnoreCase)
                    && createsSession))
        {
            return true;
        }

        // When there is no challenge header, only a query-free POST to "/api/sessions" with a JSON
        // body that declares 1 to 256 bytes is read. That body is compared to one fixed error
        // payload, ignoring trailing CR and LF; every other 401 counts as a Device rejection.
        if (!createsSession
            || request.RequestUri!.Query.Length != 0
            || response.Headers.WwwAuthenticate.Count != 0
            || !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
            || response.Content.Headers.ContentLength is not (> 0 and <= 256))
        {
            return false;
        }

        try
        {
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return payload.TrimEnd('\r', '\n') == "{\"error\":\"Сервис отклонил запрос\"}";
        }
        catch
        {
            // If reading fails, the response is disposed before rethrowing, because the caller
            // never receives it.
            response.Dispose();
            throw;
        }
    }

    /// <summary>Attaches the history credential to eligible requests; an invalid credential leaves the header out.</summary>
    private void ApplyOptionalHistoryProof(HttpRequestMessage request)
    {
        // The header is added only for query-free URIs whose path is exactly "/api/sessions" or
        // "/api/engineer/heartbeat", or begins with "/api/access/".
        if (AccountHistoryProof is null
            || request.RequestUri is not { } target
            || target.Query != ""
            || target.AbsolutePath is not
            {
                Length: > 0
            } path
            || path != "/api/sessions"
            && path != "/api/engineer/heartbeat"
            && !path.StartsWith("/api/access/", StringComparison.Ordinal))
        {
            return;
        }

        // Any existing account header is removed first, so a caller-supplied or earlier value
        // never survives, even when the new proof is rejected.
        request.Headers.Remove("X-PelroTro-Account-Authorization");
        var proof = AccountHistoryProof();
        // The proof must be exactly 64 hexadecimal characters, so 63 characters or a "g" leaves
        // the header out.
        if (proof is not { Length: 64 } || !proof.All(Uri.IsHexDigit))
        {
            return;
        }

        request.Headers.Add("X-PelroTro-Account-Authorization", "Bearer " + proof);
    }

    private sealed class ReplayableRequest
    {
        private readonly HttpMethod _method;
        private readonly Uri _uri;
        private readonly Version _version;
        private readonly HttpVersionPolicy _versionPolicy;
        private readonly (string Name, string[] Values)[] _headers;
        private readonly byte[]? _content;
        private readonly (string Name, string[] Values)[] _contentHeaders;

        private ReplayableRequest(HttpRequestMessage request, byte[]? content, (string Name, string[] Values)[] contentHeaders)
        {
            _method = request.Method;
            _uri = request.RequestUri!;
            _version = request.Version;
            _versionPolicy = request.VersionPolicy;
            _headers = request.Headers
                .Where(header => !header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                .Select(header => (header.Key, header.Value.ToArray()))
                .ToArray();
            _content = content;
            _contentHeaders = contentHeaders;
        }

        public static async Task<ReplayableRequest?> TryCaptureAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            if (request.Content is null)
            {
                // A request without content is always replayable, with no body and no content
                // headers.
                return new ReplayableRequest(request, null, []);
            }

            var mediaType = request.Content.Headers.ContentType?.MediaType;
            var declaredLength = request.Content.Headers.ContentLength;
            // A missing Content-Length passes this check, and the bytes actually read are then
            // checked against the same limit. Non-JSON content is never captured.
            if (!string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase)
                || declaredLength is < 0 or > MaximumReplayableJsonBytes)
            {
                return null;
            }

            var content = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (content.Length > MaximumReplayableJsonBytes)
            {
                return null;
            }

            var contentHeaders = request.Content.Headers
                .Select(header => (header.Key, header.Value.ToArray()))
                .ToArray();
            return new ReplayableRequest(request, content, contentHeaders);
        }

        public HttpRequestMessage Create()
        {
            var clone = new HttpRequestMessage(_method, _uri)
            {
                Version = _version,
                VersionPolicy = _versionPolicy
            };
            foreach (var (name, values) in _headers)
            {
                clone.Headers.TryAddWithoutValidation(name, values);
            }

            if (_content is not null)
            {
                // The body is rebuilt from the stored bytes, and content headers such as
                // Content-Type are restored without validation, like the request headers.
                clone.Content = new ByteArrayContent(_content);
                foreach (var (name, values) in _contentHeaders)
                {
                    clone.Content.Headers.TryAddWithoutValidation(name, values);
                }
            }

            return clone;
        }
    }
}
