/*
 * Holds one immutable set of tunnel counters: bytes sent and received, incoming queue depth, and
 * reconnects.
 */
namespace PelroTro.Transport.Overlay;

/// <summary>
/// As a positional record, snapshots holding equal values compare equal.
/// </summary>
public sealed record WebSocketTunnelDiagnosticsSnapshot(
    string CounterEpoch,
    long SentBytes,
    long ReceivedBytes,
    long IncomingQueueDepth,
    long Reconnects);
