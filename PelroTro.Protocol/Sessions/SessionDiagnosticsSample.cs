/*
 * Declares two immutable positional records for session diagnostics: metric snapshots and action
 * entries, each with a sequence number, capture time, and optional source and run identifiers.
 */
namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Any metric may be null. The trailing system-wide fields, Source and RunId default to null, so
/// callers can leave them out.
/// </summary>
public sealed record SessionDiagnosticsSample(
    long Sequence,
    DateTimeOffset CapturedAtUtc,
    double? IntervalSeconds,
    long? SentBytes,
    long? ReceivedBytes,
    double? SendBytesPerSecond,
    double? ReceiveBytesPerSecond,
    string Mode,
    string AccountingBasis,
    long? OutgoingQueue,
    long? IncomingQueue,
    long? LocalDroppedPackets,
    long? StaleDroppedPackets,
    double? PacingBytesPerSecond,
    double? RelayRegistrationRttMs,
    double? CpuPercent,
    long? WorkingSetBytes,
    long? PrivateBytes,
    string? Source = null,
    string? RunId = null,
    double? SystemCpuPercent = null,
    long? SystemTotalMemoryBytes = null,
    long? SystemAvailableMemoryBytes = null);

/// <summary>
/// Holds a single event as a Kind and Message pair. Being a record, two entries with equal fields
/// compare equal.
/// </summary>
public sealed record SessionDiagnosticsAction(
    long Sequence,
    DateTimeOffset CapturedAtUtc,
    string Kind,
    string Message,
    string? Source = null,
    string? RunId = null);
