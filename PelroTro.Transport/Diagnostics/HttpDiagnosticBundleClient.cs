/*
 * Uploads a diagnostic bundle zip file to the server and asks the server whether it has requested
 * diagnostics for a session. GetPendingRequestAsync returns the request ID together with the HTTPS
 * origin it came from. Passing that tuple to the internal UploadAsync sends the upload to the same
 * origin with the request ID attached. The bundle's identity (node ID and SHA-256) is read from
 * the file before sending, compared with the local device when an identity provider is present,
 * and checked again against the server's acknowledgement. Both calls share one HttpClient, which
 * Dispose releases.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Diagnostics;

public sealed class HttpDiagnosticBundleClient(
    IOptions<ServerConnectionOptions> serverOptions,
    IOptions<DiagnosticsOptions> diagnosticsOptions,
    IServerHttpClientFactory serverHttpClientFactory,
    IDeviceIdentityProvider? identityProvider = null,
    IServerEndpointSelector? endpoints = null
) : IDiagnosticBundleClient, IDisposable
{
    /// <summary>
    /// The configured minutes are clamped to 1..120, so 0 gives a one-minute timeout and 500 gives
    /// 120 minutes.
    /// </summary>
    private readonly HttpClient _httpClient = serverHttpClientFactory.Create(
        TimeSpan.FromMinutes(Math.Clamp(diagnosticsOptions.Value.BundleUploadTimeoutMinutes, 1, 120))
    );
    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back. Request paths below start with
    /// "/", so they resolve against the host root and any path in the base is dropped.
    /// </summary>
    private readonly Uri _baseUri = new(
        $"{(String.IsNullOrWhiteSpace(serverOptions.Value.ServerBaseUrl) ? "https://server.example" : serverOptions.Value.ServerBaseUrl).TrimEnd('/')}/",
        UriKind.Absolute);
    private readonly IDeviceIdentityProvider? _identityProvider = identityProvider;
    private readonly IServerEndpointSelector? _endpoints = endpoints;

    /// <summary>
    /// Without a pending request, the upload goes to the configured base with no request header.
    /// </summary>
    public Task<DiagnosticBundleUploadResponse> UploadAsync(string bundlePath, CancellationToken cancellationToken = default) =>
        UploadAsync(bundlePath, null, cancellationToken);

    internal async Task<(string RequestId, Uri Origin)?> GetPendingRequestAsync(
        Guid sessionId, CancellationToken cancellationToken)
    {
        // The endpoint selector's current base is used only when it is HTTPS; otherwise the
        // configured base is tried. If that is not HTTPS either, no request is sent.
        Uri? observedOrigin = _endpoints?.CurrentBaseUri;
        var origin = observedOrigin?.Scheme == Uri.UriSchemeHttps ? observedOrigin : _baseUri;
        if (origin.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(origin, $"/api/sessions/{sessionId:D}/diagnostics-request"));
        // Marks this request with the PinnedHttpsOrigin option.
        request.Options.Set(ServerFailoverHttpMessageHandler.PinnedHttpsOrigin, true);
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // These three statuses mean "no pending request" rather than an error. Any other
        // non-success status throws at the next check.
        if (response.StatusCode is
            HttpStatusCode.NoContent or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        // Buffering is capped at 4096 bytes before parsing. WaitAsync lets cancellation end the
        // wait.
        await response.Content.LoadIntoBufferAsync(4096).WaitAsync(cancellationToken);
        var pending = await response.Content.ReadFromJsonAsync<PendingDiagnosticRequest>(cancellationToken);
        // The ID must be exactly 64 lowercase hex characters. Uppercase hex or a 63-character
        // value throws.
        if (pending?.RequestId is not ({ Length: 64 } requestId) ||
            requestId.Any(character => !Char.IsAsciiHexDigitLower(character)))
        {
            throw new InvalidDataException("Invalid diagnostics request ID.");
        }
        return (requestId, origin);
    }

    internal async Task<DiagnosticBundleUploadResponse> UploadAsync(
        string bundlePath, (string RequestId, Uri Origin)? pending, CancellationToken cancellationToken)
    {
        await using var uploadStream = new FileStream(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Reading the identity runs on the thread pool. A mismatch below throws before any network
        // call, and the file is left in place.
        var identity = await Task.Run(() => DiagnosticBundleIdentity.Read(uploadStream), cancellationToken);
        if (_identityProvider is not null &&
            !String.Equals(identity.NodeId, _identityProvider.GetIdentity().DeviceId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Diagnostics belong to a different device; original evidence is retained.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(pending?.Origin ?? _baseUri, "/api/diagnostics/bundles"));
        request.Headers.Add("X-PelroTro-File-Name", Path.GetFileName(bundlePath));
        request.Headers.Add("X-PelroTro-Sha256", identity.Sha256);
        // A pending request forces an HTTPS origin and carries its ID in a header.
        if (pending is { } requested)
        {
            if (requested.Origin.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("Requested diagnostics require HTTPS.");
            }
            request.Options.Set(ServerFailoverHttpMessageHandler.PinnedHttpsOrigin, true);
            request.Headers.Add("X-PelroTro-Diagnostic-Request", requested.RequestId);
        }
        request.Content = new StreamContent(uploadStream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // The length is taken from the file, so the content is sent with a known size.
        request.Content.Headers.ContentLength = uploadStream.Length;
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // 429 becomes a typed exception carrying the Retry-After value, which may be null.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new DiagnosticBundleThrottledException(response.Headers.RetryAfter);
        }
        response.EnsureSuccessStatusCode();
        // A declared length over 65536 bytes is rejected up front. The buffer cap below also
        // covers responses that declare no length.
        if (response.Content.Headers.ContentLength is > 64L * 1024)
        {
            throw new InvalidDataException("Diagnostics acknowledgement exceeds the size limit.");
        }
        await response.Content.LoadIntoBufferAsync(64L * 1024).WaitAsync(cancellationToken);
        var acknowledgement = await response.Content.ReadFromJsonAsync<DiagnosticBundleUploadResponse>(cancellationToken) ??
            throw new InvalidDataException("Diagnostics server returned an empty acknowledgement.");
        // Confirms that the acknowledgement matches the identity read from the file.
        identity.Validate(acknowledgement);
        return acknowledgement;
    }

    public void Dispose() => _httpClient.Dispose();

    private sealed record PendingDiagnosticRequest(string RequestId);
}

/// <summary>
/// Derives from HttpRequestException, so handlers catching that type also see throttling.
/// </summary>
internal sealed class DiagnosticBundleThrottledException(
    RetryConditionHeaderValue? retryAfter
) : HttpRequestException("Diagnostics upload is throttled.")
{
    public RetryConditionHeaderValue? RetryAfter => retryAfter;
}
