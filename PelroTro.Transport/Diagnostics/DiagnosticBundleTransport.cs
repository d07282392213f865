/*
 * Immutable record types that carry diagnostic bundle upload results, bundles queued for delivery,
 * a queue summary and a monitor scope, all as positional records with value equality.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Only the first five values are required; the session, role and attempt details default to null,
/// and SessionComplete defaults to false when not supplied.
/// </summary>
public sealed record DiagnosticBundleUploadResponse(
    bool Accepted,
    string FileName,
    string Sha256,
    long SizeBytes,
    DateTimeOffset ServerReceivedAtUtc,
    string? SessionId = null,
    string? SessionArchive = null,
    bool SessionComplete = false,
    string[]? ReceivedRoles = null,
    string? PackageId = null,
    string? RunId = null,
    string? Role = null,
    bool? Stored = null,
    string? AttemptId = null);

public sealed record PendingDiagnosticBundle(
    string BundlePath,
    string MarkerPath,
    DateTimeOffset QueuedAtUtc,
    int AttemptCount = 0,
    DateTimeOffset? NextAttemptAtUtc = null,
    string? DeliveryId = null,
    bool SendImmediately = false,
    DateTimeOffset? RateLimitedUntilUtc = null);

/// <summary>
/// LostCount is nullable yet defaults to 0, so null must be passed explicitly.
/// </summary>
public sealed record DiagnosticBundleQueueStatus(
    int PendingCount,
    int UnrecoverableCount,
    string? LastFailureCode,
    bool HistoryIncomplete = false,
    int? LostCount = 0,
    int StoredHistoryCount = 0,
    int PendingCaptures = 0);

public sealed record NetworkToolsMonitorScope(
    string GatewayId,
    Guid SessionId,
    string? OwnerMasterDeviceId);
