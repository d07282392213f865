using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using PelroTro.Core.Configuration;
using PelroTro.Core.Routing;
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
    // The session that last sent on each LAN flow: the one L3 adapter captures the replies of every session.
    private readonly ConcurrentDictionary<(IPAddress Equipment, byte Protocol, int EquipmentPort, int EngineerPort), Guid> _lanFlows = new();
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
            var subnet = GatewayPublishedRoutes.Get(_gatewayRuntimeConfiguration.Current).FirstOrDefault() ?? "";
            await _adapter.ConfigureAsync(string.Empty, subnet, cancellationToken);
            await _adapter.StartAsync(cancellationToken);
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
        if (_pipeline.UseTransparentL3)
            foreach (var packet in packets)
                if (LanFlow(packet.Payload, toEquipment: true) is { } flow) _lanFlows[flow] = sessionId;
        var responses = new List<byte[]>();
        if (packets.Count > 0)
        {
            responses.AddRange(await _pipeline.HandleMasterPacketsAsync(
                packets.Select(packet => packet.Payload).ToArray(),
                sessionId,
                cancellationToken));
        }

        responses.AddRange(await _pipeline.DrainPendingResponsesAsync(sessionId, cancellationToken));
        await SendToMasterAsync(sessionId, gatewayId, responses, cancellationToken);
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

    /// <summary>Forwards one packet captured by the Gateway L3 adapter to the engineer whose flow it answers.</summary>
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

        if (LanFlow(packet, toEquipment: false) is { } flow && _lanFlows.TryGetValue(flow, out var owner)) sessionId = owner;
        if (_accessPermits?.IsPacketAllowed(sessionId, packet, false) == false)
        {
            return true;
        }

        await SendToMasterAsync(sessionId, gatewayId, [packet], cancellationToken);
        return true;
    }

    public async Task CloseSessionAsync(Guid sessionId, string gatewayId, string reason)
    {
        _lanPacketHandler.ResetSession(sessionId, reason);
        foreach (var flow in _lanFlows.Where(item => item.Value == sessionId).ToArray()) _lanFlows.TryRemove(flow);
        try
        {
            await _transport.CloseSessionAsync(sessionId, gatewayId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Gateway overlay session close failed. SessionId={SessionId}", sessionId);
        }
    }

    // Equipment address, protocol, equipment port and engineer port (the echo identifier for ICMP).
    private static (IPAddress, byte, int, int)? LanFlow(byte[] packet, bool toEquipment)
    {
        if (!IpPacketInspector.TryReadIpv4(packet, out var info) || packet.Length < info.HeaderLength + 8) return null;
        var transport = packet.AsSpan(info.HeaderLength);
        int source = BinaryPrimitives.ReadUInt16BigEndian(transport), destination = BinaryPrimitives.ReadUInt16BigEndian(transport[2..]);
        if (info.Protocol == IpPacketInspector.IcmpProtocol)
            return (toEquipment ? info.Destination : info.Source, info.Protocol, 0, BinaryPrimitives.ReadUInt16BigEndian(transport[4..]));
        return toEquipment ? (info.Destination, info.Protocol, destination, source) : (info.Source, info.Protocol, source, destination);
    }

    private Task SendToMasterAsync(Guid sessionId, string gatewayId, IReadOnlyList<byte[]> packets, CancellationToken cancellationToken)
    {
        if (packets.Count == 0)
        {
            return Task.CompletedTask;
        }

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
