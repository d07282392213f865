using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTro.Protocol.Diagnostics;

/// <summary>
/// Содержит диагностическое событие жизненного цикла приложения.
/// </summary>
public sealed record DiagnosticEventDto(
    string EventId,
    DateTimeOffset TimestampUtc,
    string Source,
    string Level,
    string EventType,
    string? UserId,
    string? OrganizationId,
    string? Role,
    string? NodeId,
    string AppRunId,
    string? SessionId,
    string? SiteId,
    string? GatewayId,
    string Message,
    string? ErrorCode,
    IReadOnlyDictionary<string, object?> Metadata,
    long Sequence = 0,
    string Stream = "technical",
    string Priority = "normal",
    string? Outcome = null,
    string? AttemptId = null,
    int SchemaVersion = 1,
    string? BuildVersion = null);

/// <summary>
/// Пакетный запрос диагностики.
/// </summary>
public sealed record DiagnosticEventBatchRequest(
    IReadOnlyList<DiagnosticEventDto> Events);

/// <summary>
/// Ответ сервера на пакет диагностических событий.
/// </summary>
public sealed record DiagnosticEventBatchResponse(
    int Accepted,
    int Rejected,
    DateTimeOffset ServerReceivedAtUtc,
    IReadOnlyList<string>? AcceptedEventIds = null,
    IReadOnlyList<string>? RejectedEventIds = null,
    IReadOnlyList<string>? DuplicateEventIds = null);
