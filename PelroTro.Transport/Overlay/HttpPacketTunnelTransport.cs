/*
 * Carries overlay packet envelopes between this process and a server over HTTP. The configured
 * protocol mode chooses between a JSON batch endpoint and a binary batch endpoint. Each send is
 * one POST per batch, and a single packet is wrapped in a one-element batch. Each receive is one
 * GET whose query string carries a result limit and a long-poll wait time. The server base address
 * is fixed at construction, every request path resolves against it, and any non-success HTTP
 * status surfaces as an exception from EnsureSuccessStatusCode.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

public sealed class HttpPacketTunnelTransport : IPacketTunnelTransport
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and the string enum converter
    /// writes enums such as the packet direction by name. The same instance is used for writing and
    /// reading JSON batches.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Always ends with a slash (see CreateBaseUri), which BuildUri relies on so that relative
    /// paths are appended instead of replacing the last path segment.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly OverlayTransportOptions _options;
    private readonly ILogger<HttpPacketTunnelTransport> _logger;

    public HttpPacketTunnelTransport(
        HttpClient httpClient,
        IOptions<ServerConnectionOptions> serverOptions,
        IOptions<OverlayTransportOptions> options,
        ILogger<HttpPacketTunnelTransport> logger)
    {
        _httpClient = httpClient;
        _baseUri = CreateBaseUri(serverOptions.Value.ServerBaseUrl);
        _options = options.Value;
        _logger = logger;
    }

    public async Task SendAsync(OverlayPacketEnvelope packet, CancellationToken cancellationToken = default)
    {
        // A single packet takes the same size check and protocol choice as a batch.
        await SendBatchAsync([packet], cancellationToken);
    }

    public async Task SendBatchAsync(IReadOnlyList<OverlayPacketEnvelope> packets, CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any request is made, which also keeps packets[0] in the
        // log call below from failing.
        if (packets.Count == 0)
        {
            return;
        }

        foreach (var packet in packets)
        {
            // The whole batch is checked before anything is sent, so one oversized payload rejects
            // the batch and none of it goes out.
            if (packet.Payload.Length > _options.MaxPacketBytes)
            {
                throw new InvalidOperationException($"Overlay packet is too large: {packet.Payload.Length} bytes.");
            }
        }

        if (_options.ProtocolMode == OverlayProtocolMode.BinaryBatch)
        {
            await SendBinaryBatchAsync(packets, cancellationToken);
            return;
        }

        using var response = await _httpClient.PostAsJsonAsync(
            BuildUri("/api/overlay/packets/batch"),
            new OverlayPacketBatch(packets),
            JsonOptions,
            cancellationToken);

        response.EnsureSuccessStatusCode();
        // Direction is read from the first packet only, so a batch with mixed directions logs just
        // that one.
        _logger.LogDebug(
            "Overlay packet batch sent. Count={Count}; Bytes={Bytes}; Direction={Direction}",
            packets.Count,
            packets.Sum(packet => packet.Payload.Length),
            packets[0].Direction);
    }

    public async Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveAsync(
        Guid sessionId,
        string gatewayId,
        OverlayPacketDirection direction,
        CancellationToken cancellationToken = default)
    {
        if (_options.ProtocolMode == OverlayProtocolMode.BinaryBatch)
        {
            return await ReceiveBinaryBatchAsync(sessionId, gatewayId, direction, cancellationToken);
        }

        // waitMs is clamped into 0..30000, so a configured 45000 becomes 30000 and -5 becomes 0.
        // The limit is passed through as configured. Each string value is escaped, so a gateway id
        // containing '&' or spaces stays a single parameter.
        var path =
            $"/api/overlay/packets?sessionId={Uri.EscapeDataString(sessionId.ToString())}&gatewayId={Uri.EscapeDataString(gatewayId)}&direction={Uri.EscapeDataString(direction.ToString())}&limit={_options.ReceiveLimit}&waitMs={Math.Clamp(_options.LongPollTimeoutMs, 0, 30000)}";

        using var response = await _httpClient.GetAsync(BuildUri(path), cancellationToken);
        response.EnsureSuccessStatusCode();

        var batch = await response.Content.ReadFromJsonAsync<OverlayPacketBatch>(JsonOptions, cancellationToken);
        // A null JSON body or a batch without a packet list yields an empty list rather than null.
        var packets = batch?.Packets ?? Array.Empty<OverlayPacketEnvelope>();
        if (packets.Count > 0)
        {
            _logger.LogDebug(
                "Overlay packets received. SessionId={SessionId}; GatewayId={GatewayId}; Direction={Direction}; Count={Count}; Bytes={Bytes}",
                sessionId,
                gatewayId,
                direction,
                packets.Count,
                packets.Sum(packet => packet.Payload.Length));
        }

        return packets;
    }

    /// <summary>
    /// The body is the codec's byte encoding of the whole batch. Unlike the JSON path, this path
    /// writes no debug log on success.
    /// </summary>
    private async Task SendBinaryBatchAsync(IReadOnlyList<OverlayPacketEnvelope> packets, CancellationToken cancellationToken)
    {
        using var content = new ByteArrayContent(OverlayBinaryCodec.EncodeBatch(packets));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var response = await _httpClient.PostAsync(
            BuildUri("/api/overlay/packets/binary"),
            content,
            cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    private async Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveBinaryBatchAsync(
        Guid sessionId,
        string gatewayId,
        OverlayPacketDirection direction,
        CancellationToken cancellationToken)
    {
        // The query is the same as in the JSON receive, including the clamp of waitMs into
        // 0..30000, but it targets the binary endpoint.
        var path =
            $"/api/overlay/packets/binary?sessionId={Uri.EscapeDataString(sessionId.ToString())}&gatewayId={Uri.EscapeDataString(gatewayId)}&direction={Uri.EscapeDataString(direction.ToString())}&limit={_options.ReceiveLimit}&waitMs={Math.Clamp(_options.LongPollTimeoutMs, 0, 30000)}";

        using var response = await _httpClient.GetAsync(BuildUri(path), cancellationToken);
        response.EnsureSuccessStatusCode();

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        return OverlayBinaryCodec.DecodeBatch(bytes);
    }

    private Uri BuildUri(string path)
    {
        // Leading slashes are trimmed so that the path is treated as relative and appended after
        // any path segment in the base; a rooted path would replace that segment.
        return new Uri(_baseUri, path.TrimStart('/'));
    }

    private static Uri CreateBaseUri(string? value)
    {
        // A null, empty or whitespace setting falls back to the local default on port 8080.
        var normalized = string.IsNullOrWhiteSpace(value)
            ? "http://localhost:8080"
            : value;

        // Without the trailing slash, relative resolution in BuildUri would drop the last segment
        // of the base path.
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }

        // A relative or malformed value throws UriFormatException here, so a bad setting fails
        // when the transport is constructed, not on the first request.
        return new Uri(normalized, UriKind.Absolute);
    }
}
