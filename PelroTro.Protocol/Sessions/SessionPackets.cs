/*
 * Immutable records that describe a session's telemetry snapshot and a single session event, each
 * with an optional free-form details map.
 */
namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Packet and byte counters are 64-bit; the warning, error and details fields default to null when
/// left out.
/// </summary>
public sealed record SessionTelemetryRequest(
    System.DateTimeOffset CapturedAtUtc,
    string Source,
    string TransportStatus,
    long SentPackets,
    long ReceivedPackets,
    long DroppedPackets,
    long SentBytes,
    long ReceivedBytes,
    long TcpClientBytes,
    long TcpLanBytes,
    long TcpRetransmits,
    long Reconnects,
    double CurrentLatencyMs,
    double AverageLatencyMs,
    string? LastWarning = null,
    string? LastError = null,
    System.Collections.Generic.IReadOnlyDictionary<string, object?>? Details = null);

/// <summary>
/// Level and EventType are plain strings, so the record accepts any value.
/// </summary>
public sealed record SessionEventRequest(
    System.DateTimeOffset OccurredAtUtc,
    string Level,
    string Source,
    string EventType,
    string Message,
    System.Collections.Generic.IReadOnlyDictionary<string, object?>? Details = null);
