/*
 * Posts batches of diagnostic events as JSON, turns certain rejection statuses into a typed
 * exception with a short code, and returns the server's acknowledgement. When an identity provider
 * exists, every event must carry the local device ID, and some server-sourced notification events
 * are rewritten before sending.
 */
using System.Net.Http.Json;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Protocol.Diagnostics;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Diagnostics;

public sealed class HttpDiagnosticEventClient : IDiagnosticEventClient
{
    /// <summary>
    /// Web defaults with enums written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The HttpClient is supplied by the caller, and this class does not dispose it.
    /// </summary>
    private HttpClient httpClient;
    private readonly Uri _baseUri;
    private readonly IDeviceIdentityProvider? identityProvider;

    public HttpDiagnosticEventClient(
        HttpClient httpClient,
        IOptions<ServerConnectionOptions> serverOptions,
        IDeviceIdentityProvider? identityProvider = null)
    {
        this.httpClient = httpClient;
        this.identityProvider = identityProvider;
        _baseUri = CreateBaseUri(serverOptions.Value.ServerBaseUrl);
    }

    internal const string DifferentDeviceError =
        "Diagnostics belong to a different device; original evidence is retained.";

    public async Task<DiagnosticEventBatchResponse> UploadAsync(
        IReadOnlyList<DiagnosticEventDto> events,
        CancellationToken cancellationToken = default)
    {
        var deviceId = identityProvider?.GetIdentity().DeviceId;
        // With a provider, one event whose NodeId differs by ordinal comparison, including null,
        // rejects the whole batch. An empty batch passes. Without a provider, events are neither
        // checked nor rewritten.
        if (identityProvider is not null &&
            events.Any(item => !String.Equals(item.NodeId, deviceId, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(DifferentDeviceError);
        }
        IReadOnlyList<DiagnosticEventDto> uploadEvents = identityProvider is null
            ? events
            : events.Select(RepairLegacyEvent).ToArray();
        using var response = await httpClient.PostAsJsonAsync(
            new Uri(_baseUri, "/api/diagnostics/events"),
            new DiagnosticEventBatchRequest(uploadEvents),
            JsonOptions,
            cancellationToken);
        // 400 maps to "invalid-batch" and 413 to "batch-too-large". A 403 depends on its body. A
        // null code falls through to EnsureSuccessStatusCode, so a 403 with an unrecognised body
        // throws a plain HttpRequestException.
        var code = response.StatusCode switch
        {
            HttpStatusCode.BadRequest => "invalid-batch",
            HttpStatusCode.RequestEntityTooLarge => "batch-too-large",
            HttpStatusCode.Forbidden => await ReadForbiddenBatchRejectionAsync(response, cancellationToken),
            _ => null
        };
        if (code is not null)
        {
            throw new DiagnosticEventBatchRejectedException(response.StatusCode, code);
        }
        response.EnsureSuccessStatusCode();
        // A null body throws JsonException instead of returning null.
        return await response.Content.ReadFromJsonAsync<DiagnosticEventBatchResponse>(JsonOptions, cancellationToken)
            ?? throw new JsonException("Diagnostics server returned an empty acknowledgement.");
    }

    private static DiagnosticEventDto RepairLegacyEvent(
        DiagnosticEventDto item)
    {
        // Only an event with Source "server", Role "engineer" and one of the two notification
        // types is rewritten. The record copy leaves the caller's event unchanged.
        var legacyServerEvent = item.Source == "server" && item.Role == "engineer" &&
            item.EventType is "online-watch.notification.sent" or
                "online-watch.notification.failed";
        return legacyServerEvent ? item with { Source = "master", Role = "master" } : item;
    }

    /// <summary>
    /// Returns null when the declared length exceeds 4096, the root is not an object, "error" is
    /// missing or not a string, the text is unknown, or buffering or parsing fails.
    /// </summary>
    private static async Task<string?> ReadForbiddenBatchRejectionAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        const long maximumBytes = 4096L;
        if (response.Content.Headers.ContentLength > maximumBytes)
        {
            return null;
        }
        try
        {
            await response.Content.LoadIntoBufferAsync(maximumBytes).WaitAsync(cancellationToken);
            using var document = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken);
            if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root ||
                !root.TryGetProperty("error", out var value) || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // Only these two exact error texts map to codes.
            return value.GetString() switch
            {
                "Недопустимый источник диагностики" => "invalid-source",
                "Нет доступа к указанной диагностике" => "invalid-references",
                _ => null
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            return null;
        }
    }

    private static Uri CreateBaseUri(string? value)
    {
        // An empty or whitespace value falls back to the local default. A trailing slash is
        // appended if missing.
        var builder = string.IsNullOrWhiteSpace(value) ? "http://localhost:8080" : value;
        if (!builder.EndsWith("/", StringComparison.Ordinal))
        {
            builder += "/";
        }
        return new Uri(builder, UriKind.Absolute);
    }
}

internal sealed class DiagnosticEventBatchRejectedException(
    HttpStatusCode statusCode, string code
) : HttpRequestException($"Diagnostics batch was rejected ({(int)statusCode}).")
{
    /// <summary>
    /// The short code chosen from the response status and body.
    /// </summary>
    public string Code => code;
}
