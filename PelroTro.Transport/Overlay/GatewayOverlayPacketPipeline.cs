/*
 * Filters and forwards packets that arrive from the master side of an overlay session, either
 * injecting them into the L3 adapter or passing them to the LAN packet handler, and collects any
 * replies for the caller. Each call to HandleMasterPacketsAsync picks one path through
 * UseTransparentL3, which is true only when the configured gateway mode is TransparentL3 and the
 * fallback flag is clear. EnablePacketBridgeFallback and ResetPacketBridgeFallback switch that
 * flag atomically, and the change applies from the next call. On both paths, access permits and
 * UDP discovery policy are checked first. The transparent path also checks route policy and keeps
 * running counters that are logged at a throttled interval.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Routing;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Sessions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// The fields below the injected dependencies are mutable state shared by every call on one
/// instance.
/// </summary>
public sealed class GatewayOverlayPacketPipeline
{
    private readonly IL3PacketAdapter adapter;
    private readonly IGatewayLanPacketHandler lanPacketHandler;
    private readonly IRoutePolicyEvaluator routePolicyEvaluator;
    private readonly IGatewayRuntimeConfiguration gatewayRuntimeConfiguration;
    private readonly IOptions<OverlayTransportOptions> overlayOptions;
    private readonly ILogger<GatewayOverlayPacketPipeline> logger;
    /// <summary>
    /// When no store is given, every permit check is skipped, because the null-conditional calls
    /// yield null and never compare equal to false.
    /// </summary>
    private readonly GatewayAccessPermitStore? accessPermits;
    /// <summary>
    /// Set on the first packet that reaches TryAcceptTransparentL3Packet, so the mode message is
    /// logged only then.
    /// </summary>
    private bool _transparentModeLogged;
    /// <summary>
    /// The three counters add up from construction onward and are never reset, and they are changed
    /// only through Interlocked.
    /// </summary>
    private long _transparentAllowedPackets;
    private long _transparentDeniedPackets;
    private long _transparentInvalidPackets;
    /// <summary>
    /// Starting at MinValue makes the first diagnostics check log at once.
    /// </summary>
    private DateTimeOffset _lastTransparentDiagnosticsLogUtc;
    /// <summary>
    /// Stored as an int so that Interlocked.Exchange and Volatile.Read can be used on it; 1 means
    /// the fallback is active.
    /// </summary>
    private int _packetBridgeFallbackActive;

    public GatewayOverlayPacketPipeline(
        IL3PacketAdapter adapter,
        IGatewayLanPacketHandler lanPacketHandler,
        IRoutePolicyEvaluator routePolicyEvaluator,
        IGatewayRuntimeConfiguration gatewayRuntimeConfiguration,
        IOptions<OverlayTransportOptions> overlayOptions,
        ILogger<GatewayOverlayPacketPipeline> logger,
        GatewayAccessPermitStore? accessPermits = null)
    {
        this.adapter = adapter;
        this.lanPacketHandler = lanPacketHandler;
        this.routePolicyEvaluator = routePolicyEvaluator;
        this.gatewayRuntimeConfiguration = gatewayRuntimeConfiguration;
        this.overlayOptions = overlayOptions;
        this.logger = logger;
        this.accessPermits = accessPermits;
        _lastTransparentDiagnosticsLogUtc = DateTimeOffset.MinValue;
    }

    public bool IsPacketBridgeFallbackActive => Volatile.Read(ref _packetBridgeFallbackActive) == 1;

    public async Task<IReadOnlyList<byte[]>> HandleMasterPacketAsync(
        byte[] packet,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        return await HandleMasterPacketsAsync(new[] { packet }, sessionId, cancellationToken);
    }

    public async Task<IReadOnlyList<byte[]>> HandleMasterPacketsAsync(
        IReadOnlyList<byte[]> packets,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns early, so no diagnostics line is written for it.
        if (packets.Count == 0)
        {
            return Array.Empty<byte[]>();
        }

        // Replies produced by the LAN handler, which the caller sends back toward the master side.
        var responses = new List<byte[]>();
        if (UseTransparentL3)
        {
            var injection = new List<byte[]>(packets.Count);
            foreach (var packet in packets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Comparing with false lets packets through when there is no store.
                if (accessPermits?.IsPacketAllowed(sessionId, packet, true) == false)
                {
                    continue;
                }

                // The discovery decision is made before the permit lookup, so that the per-station
                // check below applies only to discovery traffic.
                var discoveryDecision = EvaluateUdpDiscovery(packet);
                if (discoveryDecision != UdpDiscoveryDecision.NotDiscovery)
                {
                    var permitForDiscovery = accessPermits?.CurrentPermit(sessionId);
                    // With MaxEquipmentIps above zero, both allowed and denied discovery packets
                    // are dropped here without updating any counter.
                    if (permitForDiscovery is not null && permitForDiscovery.MaxEquipmentIps > 0)
                    {
                        // Do not relay discovery for permits with per-station virtual addressing.
                        continue;
                    }
                }

                if (discoveryDecision == UdpDiscoveryDecision.Allowed)
                {
                    // Adapters with native discovery take the packet into the injection batch,
                    // which skips the route policy check in TryAcceptTransparentL3Packet.
                    if (adapter is INativeDiscoveryL3PacketAdapter native && native.SupportsNativeDiscovery)
                    {
                        injection.Add(packet);
                        Interlocked.Increment(ref _transparentAllowedPackets);
                        continue;
                    }

                    // Adapters without native discovery hand the packet to the LAN handler.
                    var handled = await lanPacketHandler.TryHandleAsync(packet, sessionId, cancellationToken);
                    // The Handled flag is not checked here, so on this path a discovery packet is
                    // never written to the adapter, even when the handler declines it.
                    if (handled.Responses.Count > 0)
                    {
                        responses.AddRange(handled.Responses);
                    }

                    continue;
                }

                if (discoveryDecision == UdpDiscoveryDecision.Denied)
                {
                    Interlocked.Increment(ref _transparentDeniedPackets);
                    logger.LogWarning("Gateway UDP discovery packet denied by broadcast/multicast policy.");
                    continue;
                }

                // Anything that is not discovery, including non-UDP traffic, must pass the IPv4
                // and route policy checks before it is injected.
                if (TryAcceptTransparentL3Packet(packet))
                {
                    injection.Add(packet);
                }
            }

            // Writing happens only after the whole batch is filtered, so a cancellation during the
            // loop writes nothing from this batch.
            if (injection.Count > 0)
            {
                // Write the whole batch at once when the adapter supports it.
                if (adapter is IBatchL3PacketAdapter batchAdapter)
                {
                    await batchAdapter.WritePacketsAsync(injection, cancellationToken);
                }
                else
                {
                    foreach (var packet in injection)
                    {
                        await adapter.WritePacketAsync(packet, cancellationToken);
                    }
                }
            }

            // Called only on the transparent path, so bridge mode never produces diagnostics
            // lines.
            LogTransparentDiagnosticsIfNeeded();
            return responses;
        }

        // Bridge path: the route policy check and the transparent counters are not used here.
        foreach (var packet in packets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (accessPermits?.IsPacketAllowed(sessionId, packet, true) == false)
            {
                continue;
            }

            if (EvaluateUdpDiscovery(packet) != UdpDiscoveryDecision.NotDiscovery)
            {
                var permitForDiscovery = accessPermits?.CurrentPermit(sessionId);
                if (permitForDiscovery is not null && permitForDiscovery.MaxEquipmentIps > 0)
                {
                    // Keep legacy bridge discovery also virtual-only for bulk stations.
                    continue;
                }
            }

            // The legacy DHCP/ARP binary bridge must be tried for EVERY packet.
            var handled = await lanPacketHandler.TryHandleAsync(packet, sessionId, cancellationToken);
            if (handled.Responses.Count > 0)
            {
                responses.AddRange(handled.Responses);
            }

            // The LAN handler may return replies and still leave a packet unhandled; such packets
            // are written to the adapter one at a time.
            if (!handled.Handled)
            {
                await adapter.WritePacketAsync(packet, cancellationToken);
            }
        }

        return responses;
    }

    public Task<IReadOnlyList<byte[]>> DrainPendingResponsesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // A session that is not allowed gets no drained replies, and the LAN handler is not asked.
        if (accessPermits?.IsSessionAllowed(sessionId) == false)
        {
            return Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
        }

        if (UseTransparentL3)
        {
            var gatewayOptions = gatewayRuntimeConfiguration.Current;
            // In transparent mode the handler is asked only if broadcast or multicast traffic is
            // allowed; when both are blocked, an empty list comes back.
            if (!gatewayOptions.IsBroadcastTrafficAllowed() && !gatewayOptions.IsMulticastTrafficAllowed())
            {
                return Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
            }
        }

        return lanPacketHandler.DrainPendingResponsesAsync(sessionId, cancellationToken);
    }

    public void EnablePacketBridgeFallback(string reason)
    {
        // Exchange returns the old value, so the warning is logged only when the flag goes from 0
        // to 1, and repeated calls stay silent.
        if (Interlocked.Exchange(ref _packetBridgeFallbackActive, 1) == 0)
        {
            logger.LogWarning("Gateway transport switched to PacketBridge fallback. Reason={Reason}", reason);
        }
    }

    public void ResetState(string reason)
    {
        // Only the LAN handler's state is reset; the fallback flag and the counters are left as
        // they are.
        lanPacketHandler.ResetState(reason);
    }

    public void ResetPacketBridgeFallback()
    {
        // Clearing is not logged; the next batch reads the flag again through UseTransparentL3.
        Interlocked.Exchange(ref _packetBridgeFallbackActive, 0);
    }

    /// <summary>
    /// Read afresh on each access, but HandleMasterPacketsAsync checks it once at the start, so a
    /// change takes effect from the next batch.
    /// </summary>
    internal bool UseTransparentL3 => overlayOptions.Value.GatewayMode == OverlayGatewayMode.TransparentL3 && !IsPacketBridgeFallbackActive;

    private void LogTransparentModeOnce()
    {
        if (_transparentModeLogged)
        {
            return;
        }

        _transparentModeLogged = true;
        logger.LogInformation("Gateway transparent L3 mode is active. Packets bypass TCP/UDP bridge handlers and are written to the L3 adapter.");
    }

    private bool TryAcceptTransparentL3Packet(byte[] packet)
    {
        LogTransparentModeOnce();
        // Packets that fail IPv4 parsing are counted as invalid instead of denied, and only their
        // byte length is logged.
        if (!IpPacketInspector.TryReadIpv4(packet, out var ipv4))
        {
            Interlocked.Increment(ref _transparentInvalidPackets);
            logger.LogWarning(
                "Gateway transparent L3 packet denied. Reason=invalid_ipv4; Bytes={Bytes}",
                packet.Length);
            return false;
        }

        var options = overlayOptions.Value;
        // Routes are read from the current runtime configuration for each packet, so configuration
        // changes apply right away.
        var publishedRoutes = GatewayPublishedRoutes.Get(gatewayRuntimeConfiguration.Current);
        var routePolicy = new RoutePolicy(publishedRoutes);
        var decision = routePolicyEvaluator.EvaluateDestination(ipv4.Destination, routePolicy);
        // When enforcement is off, the decision is still evaluated but ignored, and the packet is
        // counted as allowed.
        if (options.EnforceGatewayRoutePolicy && !decision.IsAllowed)
        {
            Interlocked.Increment(ref _transparentDeniedPackets);
            logger.LogWarning(
                "Gateway transparent L3 packet denied by route policy. Source={Source}; Destination={Destination}; Protocol={Protocol}; PublishedSubnet={PublishedSubnet}; Reason={Reason}",
                ipv4.Source,
                ipv4.Destination,
                FormatProtocol(ipv4.Protocol),
                string.Join(",", publishedRoutes),
                decision.Reason);
            return false;
        }

        Interlocked.Increment(ref _transparentAllowedPackets);
        if (options.EnablePacketTraceLogging)
        {
            logger.LogInformation(
                "Gateway transparent L3 packet allowed. Source={Source}; Destination={Destination}; Protocol={Protocol}; Bytes={Bytes}; PublishedSubnet={PublishedSubnet}",
                ipv4.Source,
                ipv4.Destination,
                FormatProtocol(ipv4.Protocol),
                ipv4.TotalLength,
                string.Join(",", publishedRoutes));
        }

        return true;
    }

    private UdpDiscoveryDecision EvaluateUdpDiscovery(byte[] packet)
    {
        // Packets that do not parse as UDP are treated as non-discovery and go on to the normal
        // transparent checks.
        if (!IpPacketInspector.TryReadUdpDatagram(packet, out var datagram))
        {
            return UdpDiscoveryDecision.NotDiscovery;
        }

        var runtimeOptions = gatewayRuntimeConfiguration.Current;
        var publishedRoutes = GatewayPublishedRoutes.Get(runtimeOptions);
        var discoveryKind = UdpDiscoveryClassifier.ClassifyDestination(datagram.Destination, publishedRoutes);
        if (discoveryKind == UdpDiscoveryKind.None)
        {
            return UdpDiscoveryDecision.NotDiscovery;
        }

        // Discovery is denied if any of these holds: relay is disabled, the published routes do
        // not support discovery, or the destination is not permitted under the current broadcast
        // and multicast settings.
        if (!overlayOptions.Value.EnableUdpDiscoveryRelay ||
            !GatewayPublishedRoutes.SupportsDiscovery(publishedRoutes) ||
            !UdpDiscoveryClassifier.IsAllowedDestination(
                datagram.Destination,
                publishedRoutes,
                runtimeOptions.IsBroadcastTrafficAllowed(),
                runtimeOptions.IsMulticastTrafficAllowed()))
        {
            return UdpDiscoveryDecision.Denied;
        }

        return UdpDiscoveryDecision.Allowed;
    }

    private void LogTransparentDiagnosticsIfNeeded()
    {
        // The interval has a floor of one second, so a configured 0 or a negative value logs at
        // most once per second.
        var interval = TimeSpan.FromSeconds(Math.Max(1, overlayOptions.Value.TransparentL3DiagnosticsLogIntervalSeconds));
        var now = DateTimeOffset.UtcNow;
        // The timestamp is a plain field, so this throttle is not synchronized between concurrent
        // callers.
        if (now - _lastTransparentDiagnosticsLogUtc < interval)
        {
            return;
        }

        _lastTransparentDiagnosticsLogUtc = now;
        logger.LogInformation(
            "Gateway transparent L3 diagnostics. Mode={Mode}; EnforceRoutePolicy={EnforceRoutePolicy}; PublishedSubnet={PublishedSubnet}; Allowed={Allowed}; Denied={Denied}; Invalid={Invalid}",
            overlayOptions.Value.GatewayMode,
            overlayOptions.Value.EnforceGatewayRoutePolicy,
            string.Join(",", GatewayPublishedRoutes.Get(gatewayRuntimeConfiguration.Current)),
            Interlocked.Read(ref _transparentAllowedPackets),
            Interlocked.Read(ref _transparentDeniedPackets),
            Interlocked.Read(ref _transparentInvalidPackets));
    }

    /// <summary>
    /// Names the common IP protocol numbers and prints any other as its number; for example, 17
    /// gives "UDP" and 47 gives "47".
    /// </summary>
    private static string FormatProtocol(byte protocol)
    {
        return protocol switch
        {
            1 => "ICMP",
            6 => "TCP",
            17 => "UDP",
            _ => protocol.ToString(),
        };
    }

    /// <summary>
    /// NotDiscovery sends a packet through the normal handling, Allowed relays it, and Denied drops
    /// it and counts it as denied.
    /// </summary>
    private enum UdpDiscoveryDecision
    {
        NotDiscovery,
        Allowed,
        Denied,
    }
}
