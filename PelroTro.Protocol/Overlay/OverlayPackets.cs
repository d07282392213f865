/*
 * Two immutable records, each wrapping a read-only list of overlay packet envelopes: one for an
 * outgoing batch and one for a send response.
 */
using System.Collections.Generic;

namespace PelroTro.Protocol.Overlay;

public sealed record OverlayPacketBatch(
    IReadOnlyList<OverlayPacketEnvelope> Packets);

public sealed record OverlayBatchSendResponse(
    IReadOnlyList<OverlayPacketEnvelope> Packets);
