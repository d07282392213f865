/*
 * Routes HTTP requests for the configured server through an endpoint selector that can switch
 * servers after a transport failure. SendAsync passes pinned HTTPS requests and requests for other
 * hosts through unchanged. It diverts POSTs with a body to the gateway registration path into a
 * loop of at most two attempts. Any other request is rewritten onto the current endpoint, and GET,
 * HEAD and OPTIONS are repeated once on a different endpoint. The registration loop buffers the
 * request body once, gives each attempt its own timeout, buffers the response body and reports
 * every attempt to the log and an optional observer. The selector holds the endpoint state; this
 * handler asks it for the current endpoint and reports failures to it.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Configuration;

public sealed class ServerFailoverHttpMessageHandler : DelegatingHandler
{
    /// <summary>
    /// At most two sends: the current endpoint and one fallback.
    /// </summary>
    private const int RegistrationAttemptBudget = 2;
    /// <summary>
    /// A 1 MiB cap, applied to both registration request and response bodies.
    /// </summary>
    private const long MaxRegistrationBodyBytes = 1024 * 1024;

    private readonly IServerEndpointSelector _selector;
    private readonly ILogger<ServerFailoverHttpMessageHandler> _logger;
    private readonly TimeSpan _registrationAttemptTimeout;
    private readonly TimeProvider _time;
    private readonly Action<RegistrationHttpDiagnostic>? _registrationObserver;

    public ServerFailoverHttpMessageHandler(
        IServerEndpointSelector selector,
        ILogger<ServerFailoverHttpMessageHandler> logger,
        HttpMessageHandler innerHandler,
        TimeSpan? registrationAttemptTimeout = null,
        TimeProvider? timeProvider = null,
        Action<RegistrationHttpDiagnostic>? registrationObserver = null)
        : base(innerHandler)
    {
        _selector = selector;
        _logger = logger;
        // Defaults to 10 seconds per registration attempt; zero or negative values throw.
        _registrationAttemptTimeout = registrationAttemptTimeout ?? TimeSpan.FromSeconds(10);
        if (_registrationAttemptTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(registrationAttemptTimeout));
        }

        _time = timeProvider ?? TimeProvider.System;
        _registrationObserver = registrationObserver;
    }

    /// <summary>
    /// Callers set this option to true to skip endpoint rewriting and failover; such requests must
    /// already use HTTPS.
    /// </summary>
    internal static readonly HttpRequestOptionsKey<bool> PinnedHttpsOrigin = new(
        "PelroTro.PinnedHttpsOrigin");

    /// <summary>
    /// Sends a request for the configured server to the currently selected endpoint.
    /// When the endpoint cannot be reached the selector picks a healthy alternative;
    /// an idempotent request is then repeated there once. Requests pinned to an HTTPS
    /// origin and requests for other hosts are sent unchanged.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var originalUri = request.RequestUri
            ?? throw new InvalidOperationException("Server request has no address.");
        if (request.Options.TryGetValue(PinnedHttpsOrigin, out bool pinned) && pinned)
        {
            if (originalUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("Pinned server request requires HTTPS.");
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Matching uses only scheme, host and port, so a URI aimed at either the primary or the
        // currently selected server is taken over.
        if (!SameEndpoint(originalUri, _selector.PrimaryBaseUri) && !SameEndpoint(originalUri, _selector.CurrentBaseUri))
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // The registration path is used only when there is a body; a POST without content follows
        // the generic path and is never repeated.
        if (request.Method == HttpMethod.Post && request.Content is not null &&
            originalUri.AbsolutePath.EndsWith("/api/gateway/register", StringComparison.OrdinalIgnoreCase))
        {
            return await SendGatewayRegistrationAsync(request, originalUri, cancellationToken).ConfigureAwait(false);
        }

        var endpoint = await _selector.GetCurrentBaseUriAsync(cancellationToken).ConfigureAwait(false);
        var target = Rewrite(originalUri, endpoint);
        // The request is changed in place, so originalUri keeps the caller's address for rewriting
        // a retry.
        request.RequestUri = target;
        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException error) when (
            !cancellationToken.IsCancellationRequested &&
            error is not DesktopDeviceAuthenticationException)
        {
            // The failure is reported before the retry check, so the selector can switch endpoints
            // for later requests even when this one is not repeated.
            var next = await _selector.HandleTransportFailureAsync(target, cancellationToken).ConfigureAwait(false);
            if (!CanRetry(request.Method) || SameEndpoint(endpoint, next))
            {
                throw;
            }

            _logger.LogWarning(
                error,
                "Server endpoint failed; request repeated on the selected endpoint. Failed={Failed}; Next={Next}",
                endpoint,
                next);
            // The clone copies headers but not content, which suits the body-less methods that
            // CanRetry allows.
            var retry = CloneIdempotentRequest(request, Rewrite(originalUri, next));
            return await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<HttpResponseMessage> SendGatewayRegistrationAsync(
        HttpRequestMessage original,
        Uri originalUri,
        CancellationToken cancellationToken)
    {
        // The body is read once into memory, so each attempt can send a fresh ByteArrayContent
        // with the same bytes.
        var payload = await ReadBoundedRegistrationBodyAsync(original.Content!, cancellationToken).ConfigureAwait(false);
        var endpoint = await _selector.GetCurrentBaseUriAsync(cancellationToken).ConfigureAwait(false);
        var correlation = Guid.NewGuid().ToString("N");
        // A caller-supplied token in the request options lets the diagnostics tell a caller
        // cancellation apart from other cancellation of the outer token.
        var callerToken = original.Options.TryGetValue(RegistrationHttpDiagnostic.CallerCancellationKey, out CancellationToken callerCancellation)
            ? callerCancellation
            : cancellationToken;

        using (RegistrationHttpDiagnostic.BeginCorrelation(correlation, callerToken))
        {
            for (var attempt = 1; attempt <= RegistrationAttemptBudget; attempt++)
            {
                using var request = CloneIdempotentRequest(original, Rewrite(originalUri, endpoint));
                long started;
                // Authorization is cleared on every attempt, so registration goes out without the
                // caller's Authorization header.
                request.Headers.Authorization = null;
                request.Content = new ByteArrayContent(payload);
                // Content headers such as Content-Type are copied from the original body, because
                // the new ByteArrayContent starts without them.
                foreach (var header in original.Content!.Headers)
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                // Each attempt has its own deadline linked to the outer token; when the deadline
                // expires the send throws OperationCanceledException while cancellationToken stays
                // unset.
                using var deadline = new CancellationTokenSource(_registrationAttemptTimeout, _time);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
                started = _time.GetTimestamp();
                try
                {
                    var response = await base.SendAsync(request, linked.Token).ConfigureAwait(false);
                    try
                    {
                        // Error responses keep their content headers but get an empty body; only
                        // successful bodies are read, up to the size cap.
                        var body = response.IsSuccessStatusCode
                            ? await ReadBoundedRegistrationBodyAsync(response.Content, linked.Token).ConfigureAwait(false)
                            : Array.Empty<byte>();
                        var buffered = new ByteArrayContent(body);
                        foreach (var header in response.Content.Headers)
                        {
                            buffered.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }

                        // The streamed content is disposed and replaced by the in-memory copy read
                        // under this attempt's deadline.
                        response.Content.Dispose();
                        response.Content = buffered;
                    }
                    catch
                    {
                        // The response is disposed before the error reaches the catch clauses
                        // below; for example, an oversized body surfaces as HttpRequestException
                        // and is recorded as a transport failure.
                        response.Dispose();
                        throw;
                    }

                    // Only 502, 503 and 504 lead to failover; any other status, success or not, is
                    // returned at once.
                    var transient = IsTransientGatewayStatus(response.StatusCode);
                    RecordAttempt(
                        response.IsSuccessStatusCode ? "accepted" : "http-rejected",
                        (int)response.StatusCode,
                        transient);
                    // Example: a 503 on attempt 1 moves on if the selector offers another
                    // endpoint, and a 503 on attempt 2 is returned to the caller as is.
                    if (!transient || attempt == RegistrationAttemptBudget)
                    {
                        return response;
                    }

                    Uri next;
                    try
                    {
                        // This uses the outer token, not the attempt deadline, so an expired
                        // attempt timeout does not cancel the failover decision.
                        next = await _selector.HandleTransportFailureAsync(request.RequestUri, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        response.Dispose();
                        throw;
                    }

                    // With no alternative endpoint, the transient response itself is returned
                    // instead of an exception.
                    if (SameEndpoint(endpoint, next))
                    {
                        return response;
                    }

                    response.Dispose();
                    endpoint = next;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Reached only when the outer token fired: if the caller's own token also
                    // fired, the attempt is recorded as a caller cancellation; otherwise it is
                    // recorded as a transient request timeout.
                    var cancelled = callerToken.IsCancellationRequested;
                    RecordAttempt(cancelled ? "cancelled" : "request-timeout", null, !cancelled, cancelled);
                    throw;
                }
                catch (DesktopDeviceAuthenticationException error) when (error.Permanent)
                {
                    // A permanent authentication rejection ends the loop without failover.
                    RecordAttempt("auth-rejected", (int?)error.StatusCode, transient: false);
                    throw;
                }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
                {
                    // An OperationCanceledException here means the outer token had not fired, as
                    // with the per-attempt deadline; non-permanent authentication failures also
                    // arrive here and count as transient.
                    RecordAttempt(
                        error is OperationCanceledException ? "attempt-timeout" : "transport-failed",
                        (int?)(error as HttpRequestException)?.StatusCode,
                        transient: true);
                    if (attempt == RegistrationAttemptBudget)
                    {
                        // An authentication error carrying a retry time is rethrown unwrapped, so
                        // callers can still read RetryAfterUtc.
                        if (error is DesktopDeviceAuthenticationException { RetryAfterUtc: not null })
                        {
                            throw;
                        }

                        throw new HttpRequestException("Регистрация Client не выполнена после ограниченной попытки восстановления.", error);
                    }

                    var fallback = await _selector.HandleTransportFailureAsync(request.RequestUri, cancellationToken).ConfigureAwait(false);
                    // If the selector keeps the same endpoint, there is nothing to fall back to,
                    // so the loop stops rather than resending to the server that just failed.
                    if (SameEndpoint(endpoint, fallback))
                    {
                        if (error is DesktopDeviceAuthenticationException { RetryAfterUtc: not null })
                        {
                            throw;
                        }

                        throw new HttpRequestException("Регистрация Client временно недоступна; резервный сервер не подтверждён.", error);
                    }

                    endpoint = fallback;
                }

                // The local function captures request, attempt and started from the current
                // iteration, so each record describes this attempt; errors from the logger or
                // observer are swallowed and do not change the registration outcome.
                void RecordAttempt(string outcome, int? status, bool transient, bool cancelled = false)
                {
                    var diagnostic = new RegistrationHttpDiagnostic(
                        correlation,
                        "gateway-register",
                        RegistrationHttpDiagnostic.Origin(request.RequestUri),
                        outcome,
                        _time.GetElapsedTime(started).TotalMilliseconds,
                        status,
                        attempt,
                        attempt > 1,
                        transient,
                        cancelled,
                        null);
                    try
                    {
                        _logger.LogInformation(
                            "Registration attempt: Correlation={Correlation}; Stage={Stage}; Origin={Origin}; Outcome={Outcome}; HttpStatus={HttpStatus}; DurationMs={DurationMs}; Attempt={Attempt}; Retry={Retry}; CallerCancelled={CallerCancelled}",
                            diagnostic.CorrelationId,
                            diagnostic.Stage,
                            diagnostic.EndpointOrigin,
                            diagnostic.Outcome,
                            diagnostic.HttpStatus,
                            diagnostic.DurationMs,
                            diagnostic.Attempt,
                            diagnostic.Retry,
                            diagnostic.CallerCancelled);
                        _registrationObserver?.Invoke(diagnostic);
                    }
                    catch
                    {
                    }
                }
            }

            // Guards the loop exit; each iteration otherwise returns, throws or moves on to the
            // next endpoint.
            throw new InvalidOperationException("Gateway registration retry budget exceeded.");
        }
    }

    private static async Task<byte[]> ReadBoundedRegistrationBodyAsync(HttpContent content, CancellationToken token)
    {
        // A declared Content-Length over the cap is rejected before any reading; bodies without
        // one are still limited while streaming.
        if (content.Headers.ContentLength > MaxRegistrationBodyBytes)
        {
            throw new HttpRequestException("Registration JSON exceeded the size limit.");
        }

        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(block.AsMemory(), token).ConfigureAwait(false)) != 0)
        {
            // Example: with 1,048,000 bytes already buffered, an 8,192-byte block would pass
            // 1,048,576, so the read throws.
            if (buffer.Length + read > MaxRegistrationBodyBytes)
            {
                throw new HttpRequestException("Registration JSON exceeded the size limit.");
            }

            buffer.Write(block, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Copies method, URI, version and headers, plus the optional update probe flag; content and
    /// any other options, including the pinned flag, are not copied.
    /// </summary>
    private static HttpRequestMessage CloneIdempotentRequest(HttpRequestMessage source, Uri uri)
    {
        var clone = new HttpRequestMessage(source.Method, uri)
        {
            Version = source.Version,
            VersionPolicy = source.VersionPolicy
        };
        foreach (var header in source.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (source.Options.TryGetValue(DesktopDeviceAuthorizationHandler.OptionalUpdateProbeKey, out bool optionalProbe))
        {
            clone.Options.Set(DesktopDeviceAuthorizationHandler.OptionalUpdateProbeKey, optionalProbe);
        }

        return clone;
    }

    private static Uri Rewrite(Uri original, Uri endpoint) =>
        new(endpoint, original.PathAndQuery.TrimStart('/'));

    /// <summary>
    /// Only these methods are repeated on the generic path; other methods fail over only for later
    /// requests.
    /// </summary>
    private static bool CanRetry(HttpMethod method) =>
        method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Options;

    private static bool IsTransientGatewayStatus(HttpStatusCode status) =>
        status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Paths are ignored, so endpoints that differ only by base path count as the same one.
    /// </summary>
    private static bool SameEndpoint(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port;
}
