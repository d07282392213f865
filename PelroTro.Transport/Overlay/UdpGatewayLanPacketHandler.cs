/*
 * Relays UDP datagrams from overlay sessions to the LAN and carries the replies back.
 * TryHandleAsync checks each datagram against either the discovery switches or the route policy,
 * then sends its payload through a per-flow socket created on first use. Each socket runs its own
 * receive loop, which wraps replies into IPv4/UDP packets and queues them by session.
 * DrainPendingResponsesAsync hands those queues out and also closes flows idle for more than 60
 * seconds, while ResetState and ResetSession close flows and drop queued replies for all sessions
 * or for one.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PelroTro.Core.Configuration;
using PelroTro.Core.Routing;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// PacketBridge UDP proxy on the Gateway: each overlay UDP flow gets its own LAN socket; datagrams
/// from the overlay are sent to the LAN destination, and LAN replies are wrapped back into IPv4/UDP
/// packets and queued until <see cref="DrainPendingResponsesAsync"/> collects them.
/// </summary>
public sealed class UdpGatewayLanPacketHandler : IGatewayLanPacketHandler, IDisposable
{
    private static readonly TimeSpan FlowIdleTimeout = TimeSpan.FromSeconds(60);
    private readonly IRoutePolicyEvaluator _routePolicyEvaluator;
    private readonly IGatewayRuntimeConfiguration _gatewayRuntimeConfiguration;
    private readonly IOptions<OverlayTransportOptions> _overlayOptions;
    private readonly ILogger<UdpGatewayLanPacketHandler> _logger;
    /// <summary>
    /// One flow per session plus client and LAN endpoint pair; entries leave only through
    /// CloseFlow, which also stops that flow's receive loop.
    /// </summary>
    private readonly ConcurrentDictionary<FlowKey, Flow> _flows = new();
    /// <summary>
    /// Replies waiting for the next drain, keyed by session; a session's queue is created lazily by
    /// its first reply.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<byte[]>> _pending = new();

    public UdpGatewayLanPacketHandler(
        IRoutePolicyEvaluator routePolicyEvaluator,
        IGatewayRuntimeConfiguration gatewayRuntimeConfiguration,
        IOptions<OverlayTransportOptions> overlayOptions,
        ILogger<UdpGatewayLanPacketHandler> logger)
    {
        _routePolicyEvaluator = routePolicyEvaluator;
        _gatewayRuntimeConfiguration = gatewayRuntimeConfiguration;
        _overlayOptions = overlayOptions;
        _logger = logger;
    }

    public async Task<GatewayLanPacketResult> TryHandleAsync(
        byte[] packet,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        if (!IpPacketInspector.TryReadUdpDatagram(packet, out var datagram))
        {
            return GatewayLanPacketResult.NotHandled;
        }

        var options = _gatewayRuntimeConfiguration.Current;
        var routes = GatewayPublishedRoutes.Get(options);
        var discovery = UdpDiscoveryClassifier.ClassifyDestination(datagram.Destination, routes);
        // Broadcast and multicast destinations skip the route policy; the relay switch in overlay
        // options must be on and the matching Gateway allowance must be true.
        if (discovery != UdpDiscoveryKind.None)
        {
            if (!_overlayOptions.Value.EnableUdpDiscoveryRelay ||
                !UdpDiscoveryClassifier.IsAllowedDestination(
                    datagram.Destination,
                    routes,
                    options.IsBroadcastTrafficAllowed(),
                    options.IsMulticastTrafficAllowed()))
            {
                _logger.LogDebug("UDP discovery datagram denied. Destination={Destination}", datagram.Destination);
                // A denied datagram is still reported as handled, with no response, so the sender
                // simply gets nothing back.
                return GatewayLanPacketResult.HandledWithoutResponse;
            }
        }
        else
        {
            var decision = _routePolicyEvaluator.EvaluateDestination(datagram.Destination, new RoutePolicy(routes));
            if (!decision.IsAllowed)
            {
                _logger.LogWarning(
                    "UDP datagram denied by Gateway route policy. Destination={Destination}; Reason={Reason}",
                    datagram.Destination,
                    decision.Reason);
                return GatewayLanPacketResult.HandledWithoutResponse;
            }
        }

        var key = new FlowKey(sessionId, datagram.Source, datagram.SourcePort, datagram.Destination, datagram.DestinationPort);
        // Later datagrams of the same flow reuse its socket, so the LAN host's replies return to
        // the same ephemeral port and receive loop; refreshing the timestamp keeps an active flow
        // from being swept as idle.
        var flow = _flows.GetOrAdd(key, CreateFlow);
        flow.LastActivityUtc = DateTimeOffset.UtcNow;
        await flow.Socket.SendToAsync(
            datagram.Payload,
            SocketFlags.None,
            new IPEndPoint(datagram.Destination, datagram.DestinationPort),
            cancellationToken);
        // Replies never come back here; they arrive later through the pending queue.
        return GatewayLanPacketResult.HandledWithoutResponse;
    }

    public Task<IReadOnlyList<byte[]>> DrainPendingResponsesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        // The idle sweep runs only as a side effect of draining and covers every session's flows,
        // not just the caller's; ToArray snapshots the matches before CloseFlow removes entries.
        foreach (var item in _flows.Where(item => now - item.Value.LastActivityUtc > FlowIdleTimeout).ToArray())
        {
            CloseFlow(item.Key);
        }

        var responses = new List<byte[]>();
        // A session that has never received a reply has no queue and gets an empty list.
        if (_pending.TryGetValue(sessionId, out var queue))
        {
            while (queue.TryDequeue(out var response))
            {
                responses.Add(response);
            }
        }

        return Task.FromResult<IReadOnlyList<byte[]>>(responses);
    }

    public void ResetState(string reason) => Reset(null, reason);

    public void ResetSession(Guid sessionId, string reason) => Reset(sessionId, reason);

    private void Reset(Guid? sessionId, string reason)
    {
        // A null session selects every flow; the keys are copied first because CloseFlow removes
        // entries while the loop runs.
        foreach (var key in _flows.Keys.Where(key => sessionId is null || key.SessionId == sessionId).ToArray())
        {
            CloseFlow(key);
        }

        if (sessionId is { } session)
        {
            _pending.TryRemove(session, out _);
        }
        else
        {
            _pending.Clear();
        }

        _logger.LogInformation("UDP LAN bridge state reset. Session={SessionId}; Reason={Reason}", sessionId, reason);
    }

    public void Dispose() => ResetState("dispose");

    private Flow CreateFlow(FlowKey key)
    {
        // EnableBroadcast lets the socket send to broadcast addresses, and binding to port 0 lets
        // the OS pick an ephemeral port.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            EnableBroadcast = true
        };
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        var flow = new Flow(socket);
        // The receive loop is started without being awaited and runs until CloseFlow cancels the
        // lifetime or disposes the socket.
        _ = Task.Run(() => ReceiveLoopAsync(key, flow));
        return flow;
    }

    private async Task ReceiveLoopAsync(FlowKey key, Flow flow)
    {
        // 65,535 bytes fits any UDP datagram; the buffer is reused, so each reply is copied out
        // before it is queued.
        var buffer = new byte[65_535];
        var any = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (!flow.Lifetime.IsCancellationRequested)
            {
                var result = await flow.Socket.ReceiveFromAsync(buffer, SocketFlags.None, any, flow.Lifetime.Token);
                if (result.RemoteEndPoint is not IPEndPoint remote)
                {
                    continue;
                }

                flow.LastActivityUtc = DateTimeOffset.UtcNow;
                // A reply to a broadcast/multicast query comes from the answering host itself.
                var source = UdpDiscoveryClassifier.ClassifyDestination(key.LanAddress, GatewayPublishedRoutes.Get(_gatewayRuntimeConfiguration.Current)) != UdpDiscoveryKind.None
                    ? remote.Address
                    : key.LanAddress;
                // The packet goes from the chosen source and the replying port back to the
                // client's own address and port; for unicast flows the source is the address the
                // client sent to. The route list is reread for each datagram, so a configuration
                // change can switch this choice during a flow.
                var response = IpPacketInspector.CreateUdpPacket(
                    source,
                    key.ClientAddress,
                    (ushort)remote.Port,
                    key.ClientPort,
                    buffer.AsSpan(0, result.ReceivedBytes).ToArray());
                _pending.GetOrAdd(key.SessionId, _ => new ConcurrentQueue<byte[]>()).Enqueue(response);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (SocketException exception)
        {
            // Other socket errors end this flow's loop with only a debug log; the flow stays in
            // the dictionary until CloseFlow removes it.
            _logger.LogDebug(exception, "UDP LAN bridge flow receive ended. Destination={Destination}:{Port}", key.LanAddress, key.LanPort);
        }
    }

    private void CloseFlow(FlowKey key)
    {
        if (_flows.TryRemove(key, out var flow))
        {
            // Cancelling first makes a pending ReceiveFromAsync end with
            // OperationCanceledException, which the loop ignores.
            flow.Lifetime.Cancel();
            flow.Socket.Dispose();
        }
    }

    private readonly record struct FlowKey(Guid SessionId, IPAddress ClientAddress, ushort ClientPort, IPAddress LanAddress, ushort LanPort);

    private sealed class Flow(Socket socket)
    {
        public Socket Socket { get; } = socket;
        public CancellationTokenSource Lifetime { get; } = new();
        /// <summary>
        /// Written by both the send path and the receive loop, and read by the idle sweep.
        /// </summary>
        public DateTimeOffset LastActivityUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
