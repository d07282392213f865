/*
 * HTTP client for the command server: it polls a device's commands, claims them, enqueues new
 * ones, and reports or fetches results. PollAsync offers the receipt-v1 delivery mode. The
 * server's echo of that mode sets whether TryClaimAsync must call the claim endpoint, so claiming
 * follows the most recent poll. Each poll also feeds the receipt clock behind IsFresh. Per-command
 * result lookup switches to the unfiltered endpoint for the rest of the instance's life once the
 * server rejects the filtered form.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Protocol.Commands;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Commands;

public sealed class HttpCommandAgentClient : ICommandAgentClient, ICommandReceiptClock {
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    private readonly LocalGatewayGuard? _localGatewayGuard;
    /// <summary>
    /// Shared by every request and response, so the wire format is the same across all endpoints.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// A new ID per instance, so the server can tell two clients apart when both claim the same
    /// command.
    /// </summary>
    private readonly string _workerId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set once the server rejects the commandId filter; it is never cleared.
    /// </summary>
    private bool _legacyResultPolling;
    private readonly CommandReceiptClock _receiptClock = new();
    /// <summary>
    /// Reflects only the last poll's response headers.
    /// </summary>
    private bool _requiresClaim;

    public HttpCommandAgentClient(HttpClient httpClient, IOptions<ServerConnectionOptions> serverOptions, LocalGatewayGuard? localGatewayGuard = null) { _httpClient = httpClient; _localGatewayGuard = localGatewayGuard; _baseUri = CreateBaseUri(serverOptions.Value.ServerBaseUrl); }
    public bool IsFresh(DeviceCommandDto command) => _receiptClock.IsFresh(command);

    public async Task<IReadOnlyList<DeviceCommandDto>> PollAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // The timestamp is taken before sending. The measured duration therefore covers the whole
        // round trip and body read, and it is added to the command's age.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, "/api/commands?deviceId=" + Uri.EscapeDataString(deviceId)));
        request.Headers.Add("X-PelroTro-Command-Delivery", "receipt-v1");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // If the header is absent or carries another value, claims are skipped and TryClaimAsync
        // returns true without a request.
        _requiresClaim = response.Headers.TryGetValues("X-PelroTro-Command-Delivery", out var claimHeaders) && claimHeaders.Contains("receipt-v1");
        // A null body or missing Commands yields an empty list, not an exception.
        var commands = (await response.Content.ReadFromJsonAsync<CommandPollResponse>(JsonOptions, cancellationToken))?.Commands ?? [];
        // A missing Date header makes the receipt clock use local time instead.
        _receiptClock.Received(commands, response.Headers.Date, System.Diagnostics.Stopwatch.GetElapsedTime(started));
        return commands;
    }

    public async Task<bool> TryClaimAsync(string commandId, CancellationToken cancellationToken = default)
    {
        if (!_requiresClaim) return true;
        using var response = await _httpClient.PostAsJsonAsync(new Uri(_baseUri, "/api/commands/claim"), new { commandId, workerId = _workerId }, JsonOptions, cancellationToken);
        // Forbidden or Conflict means this worker may not run the command, so it returns false.
        // Any other error status throws.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Conflict) return false;
        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task EnqueueAsync(DeviceCommandDto command, CancellationToken cancellationToken = default)
    {
        // The local gateway check runs before anything is sent, so a refused target produces no
        // request.
        _localGatewayGuard?.EnsureRemote(command.TargetDeviceId);
        using var response = await _httpClient.PostAsJsonAsync(new Uri(_baseUri, "/api/commands"), command, JsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var details = await response.Content.ReadAsStringAsync(cancellationToken);
            // Trim drops the trailing space when the body is empty. Example: a 500 with no body
            // gives "Command enqueue failed: 500 Internal Server Error.", and the status code is
            // carried on the exception.
            throw new HttpRequestException($"Command enqueue failed: {(int)response.StatusCode} {response.ReasonPhrase}. {details}".Trim(), null, response.StatusCode);
        }
    }

    /// <summary>
    /// Fetches every result without a filter. ReportResultAsync throws with the status and body
    /// text in the same way as enqueueing.
    /// </summary>
    public async Task<IReadOnlyList<CommandResultRequest>> GetResultsAsync(CancellationToken cancellationToken = default) { using var response = await _httpClient.GetAsync(new Uri(_baseUri, "/api/commands/results"), cancellationToken); response.EnsureSuccessStatusCode(); return (await response.Content.ReadFromJsonAsync<CommandResultsResponse>(JsonOptions, cancellationToken))?.Results ?? []; }
    public async Task ReportResultAsync(CommandResultRequest request, CancellationToken cancellationToken = default) { using var response = await _httpClient.PostAsJsonAsync(new Uri(_baseUri, "/api/commands/result"), request, JsonOptions, cancellationToken); if (!response.IsSuccessStatusCode) { var details = await response.Content.ReadAsStringAsync(cancellationToken); throw new HttpRequestException($"Command result report failed: {(int)response.StatusCode} {response.ReasonPhrase}. {details}".Trim(), null, response.StatusCode); } }

    public async Task<IReadOnlyList<CommandResultRequest>> GetResultsForCommandAsync(string commandId, CancellationToken cancellationToken = default)
    {
        // In legacy mode all results are returned, so callers must pick out the ones for commandId
        // themselves.
        if (_legacyResultPolling) return await GetResultsAsync(cancellationToken);
        using var response = await _httpClient.GetAsync(new Uri(_baseUri, "/api/commands/results?commandId=" + Uri.EscapeDataString(commandId)), cancellationToken);
        // A 400 or 404 is taken to mean the server lacks the commandId filter. The call switches
        // to the legacy path and answers from it.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound) { _legacyResultPolling = true; return await GetResultsAsync(cancellationToken); }
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<CommandResultsResponse>(JsonOptions, cancellationToken))?.Results ?? [];
    }

    public async Task<IReadOnlyList<CommandResultRow>> ListResultsAsync(int page, CancellationToken cancellationToken = default)
    {
        // Pages start at 1; page 0 or below throws before any request is made.
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 1);
        using var response = await _httpClient.GetAsync(new Uri(_baseUri, "/api/commands/results?page=" + page), cancellationToken);
        response.EnsureSuccessStatusCode();
        var results = (await response.Content.ReadFromJsonAsync<CommandResultsResponse>(JsonOptions, cancellationToken))?.Results ?? [];
        // Sorting is done locally within the fetched page only. A missing message becomes an empty
        // string.
        return results
            .OrderByDescending(result => result.CompletedAtUtc)
            .Select(result => new CommandResultRow(result.CommandId, result.DeviceId, result.CompletedAtUtc, StatusName(result.Result), result.Message ?? ""))
            .ToArray();
    }

    // The result enum has alias names (Success, Completed, Failure); name the canonical ones explicitly.
    private static string StatusName(DeviceCommandResult result) => result switch
    {
        DeviceCommandResult.Succeeded => "succeeded",
        DeviceCommandResult.Failed => "failed",
        _ => result.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; enums are written and read as their
    /// names.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() { var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } }; return options; }
    /// <summary>
    /// A null or blank setting falls back to localhost port 8080. Text that is not an absolute URI
    /// throws UriFormatException in the constructor.
    /// </summary>
    private static Uri CreateBaseUri(string? value) { var text = string.IsNullOrWhiteSpace(value) ? "http://localhost:8080" : value; if (!text.EndsWith("/", StringComparison.Ordinal)) text += "/"; return new Uri(text, UriKind.Absolute); }
    /// <summary>
    /// Wraps the results array returned by all three result endpoints.
    /// </summary>
    private sealed record CommandResultsResponse(IReadOnlyList<CommandResultRequest> Results);
}
