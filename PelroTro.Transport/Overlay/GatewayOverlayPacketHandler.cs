using PelroTro.Core.Configuration;
using PelroTro.Protocol.Overlay;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Sessions;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Gateway side of one overlay session: packets from the engineer go through
/// <see cref="GatewayOverlayPacketPipeline"/> to the LAN, and the LAN handlers' responses and packets
/// captured by the L3 adapter go back to the engineer.
/// </summary>
public sealed class GatewayOverlayPacketHandler
{
    private readonly IPacketTunnelTransport _transport;
    private readonly GatewayOverlayPacketPipeline _pipeline;
    private readonly IL3PacketAdapter _adapter;
    private readonly IGatewayLanPacketHandler _lanPacketHandler;
    private readonly IGatewayRuntimeConfiguration _gatewayRuntimeConfiguration;
    private readonly ILogger<GatewayOverlayPacketHandler> _logger;
    private readonly GatewayAccessPermitStore? _accessPermits;
    /// <summary>
    /// One counter serves every session this handler sends for, and the master, drain and lan loops
    /// can send at the same time, so it is only ever advanced with Interlocked.Increment.
    /// </summary>
    private long _sequence;

    public GatewayOverlayPacketHandler(
        IPacketTunnelTransport transport,
        GatewayOverlayPacketPipeline pipeline,
        IL3PacketAdapter adapter,
        IGatewayLanPacketHandler lanPacketHandler,
        IGatewayRuntimeConfiguration gatewayRuntimeConfiguration,
        ILogger<GatewayOverlayPacketHandler> logger,
        GatewayAccessPermitStore? accessPermits = null)
    {
        _transport = transport;
        _pipeline = pipeline;
        _adapter = adapter;
        _lanPacketHandler = lanPacketHandler;
        _gatewayRuntimeConfiguration = gatewayRuntimeConfiguration;
        _logger = logger;
        _accessPermits = accessPermits;
    }

    /// <summary>
    /// Brings the Gateway L3 adapter up for the published subnet; where it can't, the pipeline
    /// falls back to PacketBridge and the TCP/UDP/ICMP LAN handlers carry the packets.
    /// </summary>
    public async Task StartL3AdapterAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The adapter is configured for the first published route only; when nothing is
            // published, an empty subnet is passed through as is.
            var subnet = GatewayPublishedRoutes.Get(_gatewayRuntimeConfiguration.Current).FirstOrDefault() ?? "";
            await _adapter.ConfigureAsync(string.Empty, subnet, cancellationToken);
            await _adapter.StartAsync(cancellationToken);
            // The fallback is cleared only after both configure and start succeed, so a
            // half-started adapter keeps the pipeline on PacketBridge.
            _pipeline.ResetPacketBridgeFallback();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _pipeline.EnablePacketBridgeFallback(exception.Message);
        }
    }

    /// <summary>Receives one batch from the engineer, hands it to the LAN and returns the responses.</summary>
    /// <returns>The number of packets received from the engineer.</returns>
    public async Task<int> ProcessMasterPacketsAsync(
        Guid sessionId,
        string gatewayId,
        CancellationToken cancellationToken = default)
    {
        var packets = await _transport.ReceiveAsync(sessionId, gatewayId, OverlayPacketDirection.MasterToGateway, cancellationToken);
        var responses = new List<byte[]>();
        // An empty receive skips the pipeline, but pending responses are still drained below, so
        // LAN replies go out even while the engineer is silent.
        if (packets.Count > 0)
        {
            responses.AddRange(await _pipeline.HandleMasterPacketsAsync(
                packets.Select(packet => packet.Payload).ToArray(),
                sessionId,
                cancellationToken));
        }

        responses.AddRange(await _pipeline.DrainPendingResponsesAsync(sessionId, cancellationToken));
        await SendToMasterAsync(sessionId, gatewayId, responses, cancellationToken);
        // This returns the received count, not the number sent, so the worker's master loop counts
        // as busy only when the engineer actually sent something.
        return packets.Count;
    }

    /// <summary>Sends the LAN handlers' pending responses (TCP/UDP replies, retransmits) to the engineer.</summary>
    /// <returns>The number of packets sent.</returns>
    public async Task<int> DrainToMasterAsync(
        Guid sessionId,
        string gatewayId,
        CancellationToken cancellationToken = default)
    {
        var responses = await _pipeline.DrainPendingResponsesAsync(sessionId, cancellationToken);
        await SendToMasterAsync(sessionId, gatewayId, responses, cancellationToken);
        return responses.Count;
    }

    /// <summary>Forwards one packet captured by the Gateway L3 adapter to the engineer.</summary>
    /// <returns>False when the adapter had no packet.</returns>
    public async Task<bool> ForwardLanPacketAsync(
        Guid sessionId,
        string gatewayId,
        CancellationToken cancellationToken = default)
    {
        var packet = await _adapter.ReadPacketAsync(cancellationToken);
        if (packet is null || packet.Length == 0)
        {
            return false;
        }

        // With no permit store, the comparison is null == false, which is false, so every packet
        // passes. A denied packet is dropped without a send, yet true is returned because the
        // adapter did yield a packet.
        if (_accessPermits?.IsPacketAllowed(sessionId, packet, false) == false)
        {
            return true;
        }

        await SendToMasterAsync(sessionId, gatewayId, [packet], cancellationToken);
        return true;
    }

    public async Task CloseSessionAsync(Guid sessionId, string gatewayId, string reason)
    {
        // LAN flow state is reset before the transport close, so the flows are gone even when the
        // close below fails and is only logged.
        _lanPacketHandler.ResetSession(sessionId, reason);
        try
        {
            await _transport.CloseSessionAsync(sessionId, gatewayId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Gateway overlay session close failed. SessionId={SessionId}", sessionId);
        }
    }

    private Task SendToMasterAsync(Guid sessionId, string gatewayId, IReadOnlyList<byte[]> packets, CancellationToken cancellationToken)
    {
        // An empty list never reaches the transport.
        if (packets.Count == 0)
        {
            return Task.CompletedTask;
        }

        // Every envelope in the batch shares this timestamp; only the sequence differs per packet.
        var now = DateTimeOffset.UtcNow;
        return _transport.SendBatchAsync(
            packets.Select(packet => new OverlayPacketEnvelope(
                sessionId,
                gatewayId,
                OverlayPacketDirection.GatewayToMaster,
                Interlocked.Increment(ref _sequence),
                packet,
                now,
                "overlay.v1")).ToArray(),
            cancellationToken);
    }
}
