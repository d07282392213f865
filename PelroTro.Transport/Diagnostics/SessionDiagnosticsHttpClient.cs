/*
 * Posts one pending session's diagnostics batch as JSON to the server's per-session diagnostics
 * endpoint. It then reduces the HTTP status to an upload result category: accepted, unsupported,
 * unauthorized, rejected or retry.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Diagnostics;

/// <summary>Sends one session's diagnostics batch to the server.</summary>
public sealed class SessionDiagnosticsHttpClient(
    IServerHttpClientFactory factory,
    IOptions<ServerConnectionOptions> serverOptions) : IDisposable
{
    /// <summary>
    /// One client is created per instance from the factory, with a 30-second value passed in, and
    /// is held until Dispose.
    /// </summary>
    private readonly HttpClient _http = factory.Create(TimeSpan.FromSeconds(30));
    private readonly Uri _baseUri = new(
        (string.IsNullOrWhiteSpace(serverOptions.Value.ServerBaseUrl) ? "http://localhost:8080" : serverOptions.Value.ServerBaseUrl).TrimEnd('/') + "/",
        UriKind.Absolute);

    public async Task<SessionDiagnosticsUploadResult> UploadAsync(
        PendingSessionDiagnostics pending, CancellationToken cancellationToken = default)
    {
        // :D writes the session id as hyphenated hex; exceptions from sending, such as timeouts or
        // connection failures, propagate to the caller rather than becoming a result.
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, $"api/sessions/{pending.SessionId:D}/diagnostics"), pending.Batch, cancellationToken);
        // Any status not listed, including 429 and every 5xx except 501, falls to Retry.
        return response.StatusCode switch
        {
            HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.Accepted or HttpStatusCode.NoContent
                => SessionDiagnosticsUploadResult.Accepted,
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                => SessionDiagnosticsUploadResult.Unsupported,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => SessionDiagnosticsUploadResult.Unauthorized,
            HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.RequestEntityTooLarge
                or HttpStatusCode.UnprocessableEntity or HttpStatusCode.Gone
                => SessionDiagnosticsUploadResult.Rejected,
            _ => SessionDiagnosticsUploadResult.Retry
        };
    }

    public void Dispose() => _http.Dispose();
}
