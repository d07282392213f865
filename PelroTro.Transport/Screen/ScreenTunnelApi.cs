/*
 * Client-side HTTP API for the screen-viewing route: it polls the server for channels on behalf of
 * a gateway, creates and deletes channels for a session, and opens WebSocket streams to them. Each
 * call builds a fresh HttpClient, either from the optional carrier when it supports the current
 * origin or from the factory for HTTPS origins. A shared flag records whether any server response
 * has advertised the "screen-resume-v1" capability. Once set, it makes poll and delete send their
 * extra resume fields. Creating a channel first polls the session status until it reports ready,
 * then posts the request. Non-success responses become HttpRequestException with a message chosen
 * by status code.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Screen
{
    /// <summary>
    /// Thrown by CreateAsync when a resume-capable server answers 410 Gone; because it derives from
    /// IOException, handlers catching IOException also receive it.
    /// </summary>
    public sealed class ScreenGenerationEndedException : IOException
    {
        public ScreenGenerationEndedException(string message) : base(message) { }
    }

    /// <summary>
    /// Screen route: replaceable media channels over HTTPS/WebSocket.
    /// </summary>
    public sealed class ScreenTunnelApi : IDisposable
    {
        private readonly IServerHttpClientFactory _clients;
        private readonly IServerEndpointSelector _endpoints;
        private readonly DesktopDeviceWebSocketConnector? _deviceWebSockets;
        private readonly ScreenHttpCarrier? _httpCarrier;
        /// <summary>
        /// Holds 0 or 1, written with Interlocked and read with Volatile; nothing in this class
        /// resets it to 0.
        /// </summary>
        private int _resumeV1Observed;

        public ScreenTunnelApi(IServerHttpClientFactory clients, IServerEndpointSelector endpoints, DesktopDeviceWebSocketConnector? deviceWebSockets = null, ScreenHttpCarrier? httpCarrier = null)
        {
            _clients = clients;
            _endpoints = endpoints;
            _deviceWebSockets = deviceWebSockets;
            _httpCarrier = httpCarrier;
        }

        public Uri Origin => _endpoints.CurrentBaseUri;
        /// <summary>
        /// Uses the same test as CreateClient, so callers can check an origin before any request
        /// throws InvalidOperationException.
        /// </summary>
        public bool CanUseCurrentOrigin => Origin.Scheme == Uri.UriSchemeHttps || _httpCarrier?.Supports(Origin) == true;
        public bool ResumeV1Observed => Volatile.Read(ref _resumeV1Observed) != 0;

        /// <summary>
        /// Only the carrier is disposed; the client factory and endpoint selector are not disposed
        /// here.
        /// </summary>
        public void Dispose() => _httpCarrier?.Dispose();

        /// <summary>
        /// The carrier is checked first, so a non-HTTPS origin it supports is still accepted; a
        /// factory client gets a 10 second timeout and the origin as base address, so the relative
        /// "api/screen/..." paths resolve against it.
        /// </summary>
        private HttpClient CreateClient()
        {
            if (_httpCarrier?.Supports(Origin) == true) return _httpCarrier.CreateClient();
            if (Origin.Scheme != "https") throw new InvalidOperationException("Просмотр экрана требует HTTPS.");
            HttpClient client = _clients.Create(TimeSpan.FromSeconds(10)); client.BaseAddress = Origin; return client;
        }

        public async Task<ScreenPollResponse> PollAsync(string gatewayId, ScreenAvailability status, CancellationToken token)
        {
            using var client = CreateClient();
            // The terminal reason is sent only once the server has advertised resume support.
            using var response = ResumeV1Observed
                ? await client.PostAsJsonAsync("api/screen/poll", new { gatewayId, ready = status.Ready, message = status.Message, terminalReason = status.TerminalReason }, token)
                : await client.PostAsJsonAsync("api/screen/poll", new { gatewayId, ready = status.Ready, message = status.Message }, token);
            EnsureSuccess(response);
            // A null body becomes an empty channel list, so callers never receive null.
            var channels = await response.Content.ReadFromJsonAsync<ScreenPollResponse>(token) ?? new([]);
            // Any poll that reports the capability turns the shared flag on for later calls.
            if (HasResumeV1(channels.Capabilities)) Interlocked.Exchange(ref _resumeV1Observed, 1);
            return channels;
        }
        /// <summary>
        /// Passes no operation id, so the request always uses the plain sessionId body.
        /// </summary>
        public async Task<ScreenChannel> CreateAsync(Guid sessionId, CancellationToken token)
            => await CreateAsync(sessionId, null, 0, null, token).ConfigureAwait(false);
        public async Task<ScreenChannel> CreateAsync(Guid sessionId, string? screenOperationId, long generation, string? attemptId, CancellationToken token)
        {
            using var client = CreateClient();
            var status = await WaitForReadyAsync(client, sessionId, token).ConfigureAwait(false);
            // Readiness status is what decides resume here, and it also updates the shared flag.
            bool resume = HasResumeV1(status.Capabilities); if (resume) Interlocked.Exchange(ref _resumeV1Observed, 1);
            // The extended body is sent only when resume is advertised and an operation id is
            // present; otherwise only sessionId is posted.
            using var response = resume && !string.IsNullOrWhiteSpace(screenOperationId) ? await client.PostAsJsonAsync("api/screen/channels", new { sessionId, screenOperationId, generation, attemptId }, token) : await client.PostAsJsonAsync("api/screen/channels", new { sessionId }, token);
            // Without resume, a 410 falls through to EnsureSuccess and gets its generic message.
            if (resume && response.StatusCode == HttpStatusCode.Gone) throw new ScreenGenerationEndedException("Физическое поколение Screen уже завершено.");
            EnsureSuccess(response); return await response.Content.ReadFromJsonAsync<ScreenChannel>(token) ?? throw new IOException("Сервер не создал канал экрана.");
        }

        /// <summary>Waits up to 18 seconds for the client to report screen readiness
        /// before a channel is created.</summary>
        private static async Task<ScreenStatusResponse> WaitForReadyAsync(HttpClient client, Guid sessionId, CancellationToken token)
        {
            // The linked source lets either the caller's token or the 18 second deadline end the
            // loop.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(TimeSpan.FromSeconds(18));
            string? lastReason = null;
            try
            {
                while (true)
                {
                    using var response = await client.GetAsync($"api/screen/status?sessionId={sessionId:D}", wait.Token).ConfigureAwait(false);
                    EnsureSuccess(response);
                    var status = await response.Content.ReadFromJsonAsync<ScreenStatusResponse>(wait.Token).ConfigureAwait(false)
                        ?? throw new InvalidDataException("Portal вернул пустой статус экрана.");
                    // PERMISSION_REVOKED throws even when Ready is true; the message-prefix check
                    // applies only to a not-ready status.
                    if (status.TerminalReason == "PERMISSION_REVOKED"
                        || (!status.Ready && status.Message?.StartsWith("Просмотр запрещён", StringComparison.OrdinalIgnoreCase) == true))
                        throw new ScreenOperationTerminatedException("PERMISSION_REVOKED", status.Message ?? "Просмотр экрана запрещён в настройках Client.");
                    if (status.Ready) return status;
                    if (!string.IsNullOrEmpty(status.TerminalReason))
                        throw new ScreenOperationTerminatedException(status.TerminalReason, status.Message ?? "Экран сейчас недоступен.");
                    // Keeps the latest human-readable reason, so a timeout can explain what the
                    // server last reported.
                    lastReason = status.Readiness switch
                    {
                        "stale" => "Client перестал сообщать о готовности экрана.",
                        "missing" => "Client ещё не сообщил о готовности экрана.",
                        _ => status.Message
                    };
                    // Roughly one status request per second until the deadline.
                    await Task.Delay(TimeSpan.FromSeconds(1), wait.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (wait.IsCancellationRequested && !token.IsCancellationRequested)
            {
                // The filter turns only the local deadline into READINESS_TIMEOUT; when the
                // caller's token is cancelled, the OperationCanceledException propagates
                // unchanged.
                throw new ScreenOperationTerminatedException("READINESS_TIMEOUT", (string.IsNullOrWhiteSpace(lastReason) ? "Клиент не подтвердил готовность экрана." : lastReason) + " Нажмите «Повторить».");
            }
        }
        public async Task DeleteAsync(string channelId, CancellationToken token)
            => await DeleteAsync(channelId, null, 0, null, false, token).ConfigureAwait(false);
        /// <summary>
        /// For example, channel "a b", operation "op1", generation 3, no session and final=true
        /// give "channelId=a%20b&amp;screenOperationId=op1&amp;generation=3&amp;final=true", but
        /// only after resume has been observed.
        /// </summary>
        public async Task DeleteAsync(string channelId, string? screenOperationId, long generation, Guid? sessionId, bool final, CancellationToken token)
        {
            using var client = CreateClient();
            // A null channel id is sent as an empty value.
            string query = "channelId=" + Uri.EscapeDataString(channelId ?? string.Empty);
            if (ResumeV1Observed && !string.IsNullOrWhiteSpace(screenOperationId))
                query += $"&screenOperationId={Uri.EscapeDataString(screenOperationId)}&generation={generation}{(!sessionId.HasValue ? string.Empty : $"&sessionId={sessionId:D}")}&final={final.ToString().ToLowerInvariant()}";
            using var response = await client.DeleteAsync($"api/screen/channels?{query}", token);
            EnsureSuccess(response);
        }

        public async Task<System.IO.Stream> ConnectAsync(string channelId, string role, CancellationToken token)
        {
            // The origin is read once, so the carrier choice and the URI use the same endpoint.
            Uri origin = Origin; var carrier = _httpCarrier?.Supports(origin) == true ? _httpCarrier : null;
            // Only the roles "gateway" and "master" are accepted, and any origin that is not HTTPS
            // needs the carrier.
            if ((origin.Scheme != "https" && carrier == null) || role is not ("gateway" or "master")) throw new InvalidOperationException("Недопустимый видеоканал.");
            Uri uri = new UriBuilder(carrier?.Origin ?? origin) { Scheme = "wss", Path = "/ws/screen", Query = "channelId=" + Uri.EscapeDataString(channelId) + "&role=" + role }.Uri;
            // A carrier connection takes priority; otherwise the device-auth connector is required
            // and is given 15 seconds.
            if (carrier != null) return new ScreenWebSocketStream(await carrier.ConnectAsync(uri, token).ConfigureAwait(false));
            if (_deviceWebSockets == null) throw new DesktopDeviceAuthenticationException("AUTH_FAILED: Screen WebSocket не получил Device-auth provider.", true);
            return new ScreenWebSocketStream(await _deviceWebSockets.ConnectAsync(uri, TimeSpan.FromSeconds(15), token).ConfigureAwait(false));
        }
        /// <summary>
        /// The status code is kept on the exception, so callers can branch on it as well as show
        /// the message.
        /// </summary>
        private static void EnsureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;
            string message = response.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound => "На выбранном сервере просмотр экрана ещё недоступен.",
                System.Net.HttpStatusCode.Forbidden => "Сессия завершена или доступ к экрану отозван.",
                System.Net.HttpStatusCode.Unauthorized => "Сервер не подтвердил регистрацию приложения. Переподключитесь.",
                System.Net.HttpStatusCode.Conflict => "Клиент не готов к просмотру или экран уже открыт.",
                _ => "Сервер экрана недоступен. Повторите подключение."
            };
            throw new HttpRequestException(message, null, response.StatusCode);
        }

        /// <summary>
        /// Matches the exact token with ordinal comparison; null capabilities count as unsupported.
        /// </summary>
        private static bool HasResumeV1(System.Collections.Generic.IEnumerable<string>? capabilities)
            => capabilities?.Contains("screen-resume-v1", StringComparer.Ordinal) == true;
    }

    public sealed record ScreenAvailability(bool Ready, string Message, string? TerminalReason = null);
    /// <summary>
    /// When the server omits the resume fields, they default to a null operation id, generation 0
    /// and no attempt id.
    /// </summary>
    public sealed record ScreenChannel(string ChannelId, string SessionId, string GatewayId, string? ScreenOperationId = null, long Generation = 0, string? AttemptId = null, string[]? Capabilities = null);
    public sealed record ScreenPollResponse(ScreenChannel[] Channels, string[]? Capabilities = null);
    /// <summary>
    /// Readiness values "stale" and "missing" get their own timeout wording in WaitForReadyAsync.
    /// </summary>
    internal sealed record ScreenStatusResponse(bool Ready, string Message, string[]? Capabilities = null, string? TerminalReason = null, string? Readiness = null);
}
