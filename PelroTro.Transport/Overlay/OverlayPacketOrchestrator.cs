/*
 * Moves one packet per call from an L3 adapter to a tunnel transport. Each call reads a packet,
 * checks it against an optional per-session permit store, wraps it in a versioned envelope and
 * sends it. Callers run the loop and supply the direction and sequence number. Status queries go
 * straight to the adapter.
 */
using System;
using PelroTro.Protocol.Overlay;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Transport.Sessions;

namespace PelroTro.Transport.Overlay;

public sealed class OverlayPacketOrchestrator
{
    private readonly IL3PacketAdapter _adapter;
    private readonly IPacketTunnelTransport _transport;
    /// <summary>
    /// When null, no packet filtering happens and no session token is linked in.
    /// </summary>
    private readonly GatewayAccessPermitStore? _accessPermits;

    public OverlayPacketOrchestrator(
        IL3PacketAdapter adapter,
        IPacketTunnelTransport transport,
        GatewayAccessPermitStore? accessPermits = null)
    {
        _adapter = adapter;
        _transport = transport;
        _accessPermits = accessPermits;
    }

    public async Task<PacketTunnelStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        return await _adapter.GetStatusAsync(cancellationToken);
    }

    public async Task PumpOnePacketAsync(
        Guid sessionId,
        string gatewayId,
        OverlayPacketDirection direction,
        long sequenceNumber,
        CancellationToken cancellationToken = default)
    {
        // Links the caller's token with the session's token, so ending the session cancels a
        // pending read or send. With no store, CancellationToken.None adds nothing.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _accessPermits?.SessionToken(sessionId) ?? CancellationToken.None);
        cancellationToken = lifetime.Token;
        cancellationToken.ThrowIfCancellationRequested();
        var packet = await _adapter.ReadPacketAsync(cancellationToken);
        // A null or empty read counts as nothing to forward, and the given sequence number goes
        // unused.
        if (packet is null || packet.Length == 0)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Comparing to false lets a null store, which yields null, pass the packet. Only an
        // explicit denial drops it.
        if (_accessPermits?.IsPacketAllowed(sessionId, packet, direction == OverlayPacketDirection.ClientToNetwork) == false)
        {
            return;
        }

        // The timestamp is taken after the read and permit check, not at capture.
        var envelope = new OverlayPacketEnvelope(
            sessionId,
            gatewayId,
            direction,
            sequenceNumber,
            packet,
            DateTimeOffset.UtcNow,
            "overlay.v1");

        await _transport.SendAsync(envelope, cancellationToken);
    }
}
