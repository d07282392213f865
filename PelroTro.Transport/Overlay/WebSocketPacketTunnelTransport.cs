/*
 * Carries overlay packets over persistent WebSocket connections, one per session, gateway and
 * role, kept in a concurrent dictionary and created lazily on first send or receive. Sending sorts
 * the batch and routes it by the first packet's direction. Receiving uses the opposite role, so a
 * master-to-gateway packet goes out on the master channel and is read from the gateway channel.
 * Each channel connects on demand through the device connector and runs a background loop that
 * decodes incoming binary batches into a bounded queue, which long-poll receives drain with a
 * timeout. Connection failures are reported to the endpoint selector, and the next connect
 * rebuilds the URI from its current base address.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;
using PelroTro.Protocol.Overlay;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Клиентский overlay-туннель: одно persistent WebSocket на сессию для master-TX и gateway-RX.
/// Внешний контракт остается packet-oriented, HTTP long-poll снаружи этого класса не виден.
/// </summary>
public sealed class WebSocketPacketTunnelTransport : IPacketTunnelTransport, IDisposable
{
    private readonly IServerEndpointSelector _endpointSelector;
    private readonly IOptions<OverlayTransportOptions> _optionsProvider;
    private readonly IOverlayDiagnostics _diagnostics;
    private readonly ILogger<WebSocketPacketTunnelTransport> _logger;
    private readonly DesktopDeviceWebSocketConnector? _deviceWebSockets;
    /// <summary>
    /// The key is a record struct with value equality, so repeated calls for the same session,
    /// gateway id and role reach the same channel instance.
    /// </summary>
    private readonly ConcurrentDictionary<ChannelKey, PersistentChannel> _channels = new();
    private bool _disposed;

    public WebSocketPacketTunnelTransport(
        IServerEndpointSelector endpointSelector,
        IOptions<OverlayTransportOptions> options,
        IOverlayDiagnostics diagnostics,
        ILogger<WebSocketPacketTunnelTransport> logger,
        DesktopDeviceWebSocketConnector? deviceWebSockets = null)
    {
        _endpointSelector = endpointSelector;
        _optionsProvider = options;
        _diagnostics = diagnostics;
        _logger = logger;
        _deviceWebSockets = deviceWebSockets;
    }

    public WebSocketTunnelDiagnosticsSnapshot? GetDiagnosticSnapshot(Guid sessionId)
    {
        // Epochs are sorted ordinally so the joined epoch string is stable for the same set of
        // channels. For example, two channels with epochs starting "a1" and "f3" give "a1…/f3…",
        // with their byte, queue and reconnect counters summed.
        var snapshots = _channels
            .Where(item => item.Key.SessionId == sessionId)
            .Select(item => item.Value.GetDiagnosticSnapshot())
            .OrderBy(item => item.CounterEpoch, StringComparer.Ordinal)
            .ToArray();
        // Null means no channel, in either role, has been created for this session yet.
        if (snapshots.Length == 0)
        {
            return null;
        }

        return new WebSocketTunnelDiagnosticsSnapshot(
            string.Join("/", snapshots.Select(item => item.CounterEpoch)),
            snapshots.Sum(item => item.SentBytes),
            snapshots.Sum(item => item.ReceivedBytes),
            snapshots.Sum(item => item.IncomingQueueDepth),
            snapshots.Sum(item => item.Reconnects));
    }

    public Task SendAsync(OverlayPacketEnvelope packet, CancellationToken cancellationToken = default)
        => SendBatchAsync([packet], cancellationToken);

    public async Task SendBatchAsync(
        IReadOnlyList<OverlayPacketEnvelope> packets,
        CancellationToken cancellationToken = default)
    {
        if (packets.Count == 0)
        {
            return;
        }

        // The whole batch goes to the channel chosen by the first packet after ordering; the
        // session, gateway and direction of the remaining packets are not checked.
        var ordered = OverlayPacketPrioritizer.OrderForTransport(packets);
        var first = ordered[0];
        var role = first.Direction == OverlayPacketDirection.MasterToGateway
            ? ChannelRole.Master
            : ChannelRole.Gateway;
        var channel = GetOrCreateChannel(first.SessionId, first.GatewayId, role);
        await channel.SendAsync(ordered, cancellationToken);
    }

    public async Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveAsync(
        Guid sessionId,
        string gatewayId,
        OverlayPacketDirection direction,
        CancellationToken cancellationToken = default)
    {
        // A master-to-gateway packet is read by the gateway side, so the role here is the inverse
        // of the one SendBatchAsync picks for the same direction.
        var role = direction == OverlayPacketDirection.MasterToGateway
            ? ChannelRole.Gateway
            : ChannelRole.Master;
        var channel = GetOrCreateChannel(sessionId, gatewayId, role);
        return await channel.ReceiveAsync(direction, cancellationToken);
    }

    public Task CloseSessionAsync(Guid sessionId, string gatewayId, CancellationToken cancellationToken = default)
    {
        var closed = 0;
        // Both roles are tried, so one call closes the master and gateway channels of the pair.
        // Because each channel is removed before it is disposed, a later send or receive creates a
        // fresh channel.
        foreach (var role in Enum.GetValues<ChannelRole>())
        {
            if (_channels.TryRemove(new ChannelKey(sessionId, gatewayId, role), out var channel))
            {
                channel.Dispose();
                closed++;
            }
        }

        if (closed > 0)
        {
            _logger.LogInformation(
                "Overlay persistent WebSocket channels closed. SessionId={SessionId}; GatewayId={GatewayId}; Count={Count}",
                sessionId,
                gatewayId,
                closed);
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Each channel's Dispose cancels its receive loop and disposes its socket before the
        // dictionary is emptied.
        foreach (var channel in _channels.Values)
        {
            channel.Dispose();
        }

        _channels.Clear();
    }

    private PersistentChannel GetOrCreateChannel(Guid sessionId, string gatewayId, ChannelRole role)
    {
        var key = new ChannelKey(sessionId, gatewayId, role);
        // ConcurrentDictionary may run the value factory more than once under contention. A
        // PersistentChannel opens nothing in its constructor, so a discarded extra instance holds
        // no socket.
        return _channels.GetOrAdd(
            key,
            _ => new PersistentChannel(
                () => BuildChannelUri(sessionId, gatewayId, role),
                async (uri, cancellationToken) => await _endpointSelector.HandleTransportFailureAsync(uri, cancellationToken),
                _optionsProvider.Value,
                _diagnostics,
                _logger,
                _deviceWebSockets));
    }

    private Uri BuildChannelUri(Guid sessionId, string gatewayId, ChannelRole role)
    {
        var uri = _endpointSelector.CurrentBaseUri;
        var builder = new UriBuilder(uri)
        {
            Scheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = "ws/overlay",
            Query =
                "mode=channel" +
                "&sessionId=" + Uri.EscapeDataString(sessionId.ToString()) +
                "&gatewayId=" + Uri.EscapeDataString(gatewayId) +
                "&role=" + Uri.EscapeDataString(role == ChannelRole.Master ? "master" : "gateway"),
        };

        return builder.Uri;
    }

    private sealed class PersistentChannel : IDisposable
    {
        private readonly Func<Uri> _uriFactory;
        private readonly Func<Uri, CancellationToken, Task> _reportFailure;
        private readonly OverlayTransportOptions _options;
        private readonly IOverlayDiagnostics _diagnostics;
        private readonly ILogger _logger;
        private readonly DesktopDeviceWebSocketConnector? _deviceWebSockets;
        private readonly SemaphoreSlim _connectLock = new(1, 1);
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// With Wait mode, a full queue of 4096 packets makes the receive loop block in WriteAsync,
        /// which stops it reading the socket until receivers drain the queue. SingleWriter reflects
        /// that the receive loop is the writer.
        /// </summary>
        private readonly Channel<OverlayPacketEnvelope> _incoming = Channel.CreateBounded<OverlayPacketEnvelope>(
            new BoundedChannelOptions(4096)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = true,
            });
        private ClientWebSocket? _socket;
        private CancellationTokenSource? _cts;
        private Task? _receiveTask;
        private Uri? _connectedUri;
        private long _sentPackets;
        private long _sentBytes;
        private long _receivedPackets;
        private long _receivedBytes;
        private long _reconnects;
        private DateTimeOffset _lastCountersLogUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// The epoch is random for each channel instance, so a consumer of snapshots can tell that
        /// counters restarted when a channel was recreated.
        /// </summary>
        private readonly string _counterEpoch = Guid.NewGuid().ToString("N");
        private bool _disposed;

        /// <summary>
        /// The first successful connect also increments _reconnects, so it is subtracted: 3
        /// connects report 2 reconnects, and 0 connects report 0, not -1.
        /// </summary>
        public WebSocketTunnelDiagnosticsSnapshot GetDiagnosticSnapshot()
            => new(
                _counterEpoch,
                Interlocked.Read(ref _sentBytes),
                Interlocked.Read(ref _receivedBytes),
                _incoming.Reader.Count,
                Math.Max(0, Interlocked.Read(ref _reconnects) - 1));

        public PersistentChannel(
            Func<Uri> uriFactory,
            Func<Uri, CancellationToken, Task> reportFailure,
            OverlayTransportOptions options,
            IOverlayDiagnostics diagnostics,
            ILogger logger,
            DesktopDeviceWebSocketConnector? deviceWebSockets)
        {
            _uriFactory = uriFactory;
            _reportFailure = reportFailure;
            _options = options;
            _diagnostics = diagnostics;
            _logger = logger;
            _deviceWebSockets = deviceWebSockets;
        }

        public async Task SendAsync(
            IReadOnlyList<OverlayPacketEnvelope> packets,
            CancellationToken cancellationToken)
        {
            await EnsureConnectedAsync(cancellationToken);

            // Encoding happens once, outside the try, so a retry resends the identical bytes.
            var bytes = OverlayBinaryCodec.EncodeBatch(packets);
            try
            {
                await SendEncodedAsync(bytes, packets, cancellationToken);
            }
            catch (Exception exception) when (exception is WebSocketException or IOException or ObjectDisposedException)
            {
                // Only socket, IO and disposed-object failures get one retry; any other exception,
                // or a second failure, propagates. The URI is read before ResetSocket clears
                // _connectedUri. Order matters: report the failure, drop the socket, reconnect,
                // then resend.
                var uri = _connectedUri ?? _uriFactory();
                _logger.LogWarning(
                    exception,
                    "Overlay persistent WebSocket send failed; reconnecting and retrying once. Uri={Uri}; Count={Count}; Bytes={Bytes}",
                    uri,
                    packets.Count,
                    packets.Sum(packet => packet.Payload.Length));

                await _reportFailure(uri, cancellationToken);
                ResetSocket();
                await EnsureConnectedAsync(cancellationToken);
                await SendEncodedAsync(bytes, packets, cancellationToken);
            }
        }

        private async Task SendEncodedAsync(
            byte[] bytes,
            IReadOnlyList<OverlayPacketEnvelope> packets,
            CancellationToken cancellationToken)
        {
            // The socket is captured before waiting on the lock, so a concurrent reset cannot swap
            // it mid-send.
            var socket = _socket ?? throw new InvalidOperationException("Overlay WebSocket channel is not connected.");
            // ClientWebSocket allows only one outstanding send at a time, so concurrent batches on
            // a channel are serialized here.
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Binary, true, cancellationToken);
                Interlocked.Add(ref _sentPackets, packets.Count);
                // Byte counters add up payload lengths, not the size of the encoded frame.
                Interlocked.Add(ref _sentBytes, packets.Sum(packet => packet.Payload.Length));
                LogCountersIfNeeded();
                _logger.LogDebug(
                    "Overlay persistent WebSocket batch sent. Count={Count}; Bytes={Bytes}",
                    packets.Count,
                    packets.Sum(packet => packet.Payload.Length));
            }
            catch
            {
                // Any send failure, including cancellation, drops the socket so the next call
                // reconnects.
                ResetSocket();
                throw;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveAsync(
            OverlayPacketDirection direction,
            CancellationToken cancellationToken)
        {
            await EnsureConnectedAsync(cancellationToken);

            // The timeout is clamped: a LongPollTimeoutMs of 0 gives 10 ms, and 60000 gives 30 s.
            var timeout = TimeSpan.FromMilliseconds(Math.Clamp(_options.LongPollTimeoutMs, 10, 30000));
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);

            // The batch limit is clamped to 1..512, and the list is pre-sized to it.
            var limit = Math.Clamp(_options.ReceiveLimit, 1, 512);
            var packets = new List<OverlayPacketEnvelope>(limit);

            try
            {
                var first = await _incoming.Reader.ReadAsync(timeoutCts.Token);
                // A packet whose direction does not match is consumed from the queue and
                // discarded, so a call can return an empty list even though something arrived.
                AddIfDirectionMatches(first, direction, packets);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // An expired timeout returns whatever was collected, usually nothing. Cancellation
                // by the caller's own token is not caught and propagates.
                return packets;
            }

            // The queue is drained without waiting. Only matching packets count toward the limit,
            // so mismatched packets keep being consumed until the queue is empty or the limit is
            // reached.
            while (packets.Count < limit && _incoming.Reader.TryRead(out var next))
            {
                AddIfDirectionMatches(next, direction, packets);
            }

            return packets;
        }

        public void Dispose()
        {
            // The flag is set before the reset so the receive loop, failing because its socket was
            // disposed, does not report a transport failure.
            _disposed = true;
            ResetSocket();
            _connectLock.Dispose();
            _sendLock.Dispose();
        }

        private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
        {
            // This is a lock-free fast path; the state is checked again under the lock because
            // another caller may have connected while this one waited.
            if (_socket?.State == WebSocketState.Open)
            {
                return;
            }

            await _connectLock.WaitAsync(cancellationToken);
            try
            {
                if (_socket?.State == WebSocketState.Open)
                {
                    return;
                }

                // Resetting first cancels any previous receive loop and disposes a socket that is
                // no longer open.
                ResetSocket();
                var uri = _uriFactory();
                // Without a device connector, every connect attempt fails with a permanent
                // authentication error.
                if (_deviceWebSockets is null)
                {
                    throw new DesktopDeviceAuthenticationException(
                        "AUTH_FAILED: overlay WebSocket не получил Device-auth provider.",
                        permanent: true);
                }

                // The keep-alive interval is clamped to 5..60 seconds.
                var socket = await _deviceWebSockets.ConnectAsync(
                    uri,
                    TimeSpan.FromSeconds(Math.Clamp(_options.WebSocketKeepAliveSeconds, 5, 60)),
                    cancellationToken)
                    .ConfigureAwait(false);
                // Each connection gets its own token source, so cancelling it stops only that
                // connection's receive loop.
                _cts = new CancellationTokenSource();
                _socket = socket;
                _connectedUri = uri;
                // The first connect brings the counter to 1 and is not reported; every later
                // connect counts as a reconnect.
                if (Interlocked.Increment(ref _reconnects) > 1)
                {
                    _diagnostics.TransportReconnected();
                }

                // The loop is given the local socket, so it keeps reading that connection even
                // after _socket is replaced.
                _receiveTask = Task.Run(() => ReceiveLoopAsync(socket, _cts.Token), CancellationToken.None);
                _logger.LogInformation("Overlay persistent WebSocket connected. Uri={Uri}", uri);
            }
            finally
            {
                _connectLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            // The buffer is MaxPacketBytes times ReceiveLimit, with a floor of 8192. For example,
            // 1500 × 64 gives 96000 bytes. Longer messages are still assembled across several
            // reads in the memory stream.
            var buffer = new byte[Math.Max(8192, _options.MaxPacketBytes * Math.Max(1, _options.ReceiveLimit))];
            try
            {
                while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, cancellationToken);
                        // A close frame ends the loop; the finally block then drops the socket so
                        // the next call reconnects.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }

                        ms.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // Each WebSocket message holds one encoded batch, which is reordered by
                    // priority before being queued.
                    var packets = OverlayBinaryCodec.DecodeBatch(ms.ToArray());
                    foreach (var packet in OverlayPacketPrioritizer.OrderForTransport(packets))
                    {
                        Interlocked.Increment(ref _receivedPackets);
                        Interlocked.Add(ref _receivedBytes, packet.Payload.Length);
                        await _incoming.Writer.WriteAsync(packet, cancellationToken);
                    }

                    LogCountersIfNeeded();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // normal shutdown
            }
            catch (Exception exception)
            {
                // Failures are reported only while the channel is live, with no cancellation, so
                // the report is not cut short by the loop's cancelled token.
                if (!_disposed)
                {
                    var uri = _connectedUri ?? _uriFactory();
                    _logger.LogWarning(exception, "Overlay persistent WebSocket receive loop failed. Uri={Uri}", uri);
                    await _reportFailure(uri, CancellationToken.None);
                }
            }
            finally
            {
                // The reset is done only if the channel still points at this loop's socket, so an
                // old loop ending late cannot tear down a newer connection.
                if (ReferenceEquals(_socket, socket))
                {
                    ResetSocket();
                }
            }
        }

        private void ResetSocket()
        {
            // Cancelling the token stops the current receive loop before its socket is disposed.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            _socket?.Dispose();
            _socket = null;
            _connectedUri = null;
            _receiveTask = null;
        }

        private void LogCountersIfNeeded()
        {
            var now = DateTimeOffset.UtcNow;
            var interval = TimeSpan.FromMilliseconds(Math.Max(1000, _options.CountersLogIntervalMs));
            // The first call always logs because the last time starts at MinValue; after that,
            // logs come at most once per interval, with a minimum interval of one second.
            if (now - _lastCountersLogUtc < interval)
            {
                return;
            }

            _lastCountersLogUtc = now;
            _logger.LogInformation(
                "Overlay WebSocket counters. Uri={Uri}; SentPackets={SentPackets}; SentBytes={SentBytes}; ReceivedPackets={ReceivedPackets}; ReceivedBytes={ReceivedBytes}; Reconnects={Reconnects}; IncomingQueueApprox={IncomingQueue}",
                _connectedUri ?? _uriFactory(),
                Interlocked.Read(ref _sentPackets),
                Interlocked.Read(ref _sentBytes),
                Interlocked.Read(ref _receivedPackets),
                Interlocked.Read(ref _receivedBytes),
                Interlocked.Read(ref _reconnects),
                _incoming.Reader.Count);
        }

        private static void AddIfDirectionMatches(OverlayPacketEnvelope packet, OverlayPacketDirection direction, List<OverlayPacketEnvelope> packets)
        {
            // Mismatched packets are dropped, not put back in the queue.
            if (packet.Direction == direction)
            {
                packets.Add(packet);
            }
        }
    }

    private enum ChannelRole
    {
        Master,
        Gateway,
    }

    /// <summary>
    /// Default string equality is ordinal, so gateway ids that differ only in case map to different
    /// channels.
    /// </summary>
    private readonly record struct ChannelKey(Guid SessionId, string GatewayId, ChannelRole Role);
}
