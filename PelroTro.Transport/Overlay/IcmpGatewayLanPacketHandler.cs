/*
 * Answers ICMP echo requests that arrive from the overlay by pinging the destination on the
 * gateway's LAN and building an IP echo reply from the result. A request is parsed, checked
 * against a route policy built from the gateway's currently published routes, sent through the
 * ping sender with the configured timeout, and on success turned into one reply packet. Packets
 * that are not echo requests come back as not handled and are left to the caller. Denied or failed
 * pings come back as handled with no response, so the packet is consumed without a reply. Replies
 * are returned directly and never queued.
 */
using PelroTro.Core.Routing;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Handled tells whether the packet was consumed; Responses holds the raw packets to send back, and
/// it can be empty even when Handled is true.
/// </summary>
public sealed record GatewayLanPacketResult(
    bool Handled,
    IReadOnlyList<byte[]> Responses)
{
    /// <summary>
    /// Shared instances with empty arrays, so the common no-reply outcomes allocate nothing per
    /// packet.
    /// </summary>
    public static GatewayLanPacketResult NotHandled { get; } = new(false, Array.Empty<byte[]>());
    public static GatewayLanPacketResult HandledWithoutResponse { get; } = new(true, Array.Empty<byte[]>());

    public static GatewayLanPacketResult FromResponses(IReadOnlyList<byte[]> responses)
    {
        return new GatewayLanPacketResult(true, responses);
    }
}

public interface IGatewayLanPacketHandler
{
    Task<GatewayLanPacketResult> TryHandleAsync(
        byte[] packet,
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> DrainPendingResponsesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default no-op bodies let handlers that keep no state skip both reset methods.
    /// </summary>
    void ResetState(string reason)
    {
    }

    /// <summary>Closes the flows and clears the queued responses of one session only.</summary>
    void ResetSession(Guid sessionId, string reason)
    {
    }
}

public sealed class IcmpGatewayLanPacketHandler : IGatewayLanPacketHandler
{
    private readonly IIcmpPingSender _pingSender;
    private readonly IRoutePolicyEvaluator _routePolicyEvaluator;
    private readonly IGatewayRuntimeConfiguration _gatewayRuntimeConfiguration;
    private readonly IOptions<OverlayTransportOptions> _overlayOptions;
    private readonly ILogger<IcmpGatewayLanPacketHandler> _logger;

    public IcmpGatewayLanPacketHandler(
        IIcmpPingSender pingSender,
        IRoutePolicyEvaluator routePolicyEvaluator,
        IGatewayRuntimeConfiguration gatewayRuntimeConfiguration,
        IOptions<OverlayTransportOptions> overlayOptions,
        ILogger<IcmpGatewayLanPacketHandler> logger)
    {
        _pingSender = pingSender;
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
        if (!IpPacketInspector.TryReadIcmpEchoRequest(packet, out var request))
        {
            return GatewayLanPacketResult.NotHandled;
        }

        // The policy is rebuilt for every packet from the current configuration, so a change to
        // the published routes applies to the next request.
        var routePolicy = new RoutePolicy(
            Core.Configuration.GatewayPublishedRoutes.Get(_gatewayRuntimeConfiguration.Current));
        var routeDecision = _routePolicyEvaluator.EvaluateDestination(
            request.Destination,
            routePolicy);
        if (!routeDecision.IsAllowed)
        {
            _logger.LogWarning(
                "ICMP echo request denied by Gateway route policy. Source={Source}; Destination={Destination}; Reason={Reason}",
                request.Source,
                request.Destination,
                routeDecision.Reason);
            // Denial still counts as handled, so the packet is dropped without a reply rather than
            // passed on.
            return GatewayLanPacketResult.HandledWithoutResponse;
        }

        _logger.LogDebug(
            "ICMP echo request received from overlay. Source={Source}; Destination={Destination}; Bytes={Bytes}",
            request.Source,
            request.Destination,
            request.Payload.Length);

        // The timeout is read through Value on each call, not captured at construction.
        var result = await _pingSender.SendEchoAsync(
            request.Destination,
            request.Payload,
            _overlayOptions.Value.IcmpProxyTimeoutMs,
            cancellationToken);

        if (!result.Success)
        {
            _logger.LogWarning(
                "ICMP echo to LAN failed. Destination={Destination}; Error={Error}",
                request.Destination,
                result.ErrorMessage ?? "unknown");
            // A failed or timed-out ping is also consumed without a reply; the error text is
            // logged as "unknown" when none is given.
            return GatewayLanPacketResult.HandledWithoutResponse;
        }

        _logger.LogDebug(
            "ICMP echo to LAN succeeded. Destination={Destination}; RoundtripMs={RoundtripMs}; ReplyBytes={ReplyBytes}",
            request.Destination,
            result.RoundtripTimeMs,
            result.ReplyPayload.Length);

        // The reply is built from the original request bytes together with the payload that came
        // back from the LAN.
        var responsePacket = IpPacketInspector.CreateIcmpEchoReply(packet, result.ReplyPayload);
        return GatewayLanPacketResult.FromResponses([responsePacket]);
    }

    public Task<IReadOnlyList<byte[]>> DrainPendingResponsesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Always empty, because TryHandleAsync returns every reply at once and nothing is held
        // back for later.
        return Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
    }
}

/// <summary>
/// RoundtripTimeMs is nullable; ErrorMessage defaults to null and is expected to be set only when
/// the ping fails.
/// </summary>
public sealed record IcmpPingResult(
    bool Success,
    byte[] ReplyPayload,
    long? RoundtripTimeMs,
    string? ErrorMessage = null);
