/*
 * Immutable record wrapping an overlay packet payload with routing and ordering metadata.
 */
using PelroTro.Core.Models;

namespace PelroTro.Protocol.Overlay;

/// <summary>
/// ProtocolVersion is "overlay.v1" unless the caller supplies another value.
/// </summary>
public sealed record OverlayPacketEnvelope(
    Guid SessionId,
    string GatewayId,
    OverlayPacketDirection Direction,
    long SequenceNumber,
    byte[] Payload,
    DateTimeOffset CreatedAtUtc,
    string ProtocolVersion = "overlay.v1");
