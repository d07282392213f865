/*
 * Builds one diagnostic event record per Track call and hands it to a local queue. Track folds
 * many optional, overlapping arguments into one record. Aliases resolve with a fixed precedence,
 * and level, stream, priority and outcome map onto small fixed vocabularies. Message, metadata,
 * outcome and attempt id pass through DiagnosticRedactor. The device identity is read lazily on
 * first use, and each record is logged as JSON and then enqueued.
 */
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Protocol.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Diagnostics.Diagnostics;

public sealed class DiagnosticEventSink : IDiagnosticEventSink
{
    private readonly ILocalDiagnosticQueue _queue;
    /// <summary>
    /// PublicationOnly lets several threads run the identity lookup at once and keeps the first
    /// result. A lookup that throws is not cached, so the next Track tries again, and the throw
    /// lands in Track's catch.
    /// </summary>
    private readonly Lazy<DeviceIdentity> _identity;
    private readonly DiagnosticAppRun _appRun;
    private readonly ILogger<DiagnosticEventSink> _logger;
    private readonly IOptions<RuntimePathsOptions>? _runtimeOptions;

    public DiagnosticEventSink(
        ILocalDiagnosticQueue queue,
        IDeviceIdentityProvider identityProvider,
        DiagnosticAppRun appRun,
        ILogger<DiagnosticEventSink> logger,
        IOptions<RuntimePathsOptions>? runtimeOptions = null)
    {
        _queue = queue;
        _appRun = appRun;
        _logger = logger;
        _runtimeOptions = runtimeOptions;
        _identity = new(identityProvider.GetIdentity, LazyThreadSafetyMode.PublicationOnly);
    }

    public string AppRunId => _appRun.AppRunId;

    public void Track(
        string name,
        string message,
        string level = "info",
        string? role = null,
        string? sessionId = null,
        string? siteId = null,
        string? gatewayId = null,
        string? errorCode = null,
        IReadOnlyDictionary<string, object?>? metadata = null,
        string stream = "technical",
        string? priority = null,
        string? outcome = null,
        string? attemptId = null,
        IReadOnlyDictionary<string, object?>? attributes = null,
        IReadOnlyDictionary<string, object?>? data = null,
        string? exceptionType = null,
        string? clientGatewayId = null,
        string? targetDeviceId = null,
        string? category = null,
        string? resultOutcome = null,
        string? action = null,
        string? operationId = null,
        string? source = null,
        string? dataClass = null,
        string? result = null,
        string? correlationId = null)
    {
        try
        {
            // source is an alias for role, used only when role is null.
            role ??= source;
            // A configured diagnostic role wins over the caller's role. Example: a configured
            // "Client" gives "gateway" even if role is "engineer". With no configured match, role
            // "Master " gives "master". If neither maps, Source is "server" and Role keeps the raw
            // caller value.
            var desktopRole = DesktopRole(_runtimeOptions?.Value.DiagnosticRole) ?? DesktopRole(role);
            // Alias precedence: category, then dataClass, then stream; outcome, then
            // resultOutcome, result, action; attemptId, then operationId. Named metadata values
            // are added after the caller's dictionaries, so a caller key such as displayId hides
            // the device's value.
            var diagnosticEvent = new DiagnosticEventDto(
                EventId: "evt_" + Guid.NewGuid().ToString("N"),
                TimestampUtc: DateTimeOffset.UtcNow,
                Source: desktopRole ?? "server",
                Level: NormalizeLevel(level),
                EventType: name,
                UserId: null,
                OrganizationId: null,
                Role: desktopRole ?? role,
                NodeId: _identity.Value.DeviceId,
                AppRunId: _appRun.AppRunId,
                SessionId: sessionId,
                SiteId: siteId,
                GatewayId: gatewayId,
                Message: DiagnosticRedactor.RedactText(message),
                ErrorCode: errorCode,
                Metadata: DiagnosticRedactor.RedactMetadata(MergeMetadata(
                    [metadata, attributes, data],
                    ("displayId", _identity.Value.DisplayId),
                    ("exceptionType", exceptionType),
                    ("clientGatewayId", clientGatewayId),
                    ("targetDeviceId", targetDeviceId),
                    ("correlationId", correlationId))),
                Sequence: OperationTrace.NextSequence(),
                Stream: NormalizeStream(category ?? dataClass ?? stream),
                Priority: NormalizePriority(priority, level),
                Outcome: NormalizeOutcome(outcome ?? resultOutcome ?? result ?? action),
                AttemptId: NormalizeAttemptId(attemptId ?? operationId),
                SchemaVersion: 2,
                BuildVersion: OperationTrace.BuildVersion);

            // Logged before queuing, so the log carries the redacted record even when the enqueue
            // step fails.
            _logger.LogInformation("DiagnosticEvent {Record}", JsonSerializer.Serialize(diagnosticEvent, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            _queue.Enqueue(diagnosticEvent);
        }
        catch (Exception error)
        {
            // Any exception from identity lookup, redaction, serialization or enqueue ends here;
            // the event is lost and the caller continues.
            _logger.LogWarning(error, "Diagnostic event was not queued. EventType={EventType}", name);
        }
    }

    /// <summary>Joins the caller's metadata, attributes and data, then the named values that are set; the first value of a key wins.</summary>
    private static Dictionary<string, object?> MergeMetadata(
        IReadOnlyDictionary<string, object?>?[] parts,
        params (string Key, string? Value)[] named)
    {
        // Keys compare case-insensitively, so "DisplayId" in metadata also blocks the named
        // displayId value.
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            if (part is null) continue;
            foreach (var (key, value) in part) merged.TryAdd(key, value);
        }

        foreach (var (key, value) in named)
        {
            if (value is not null) merged.TryAdd(key, value);
        }

        return merged;
    }

    /// <summary>
    /// Trims and lowercases first. "client" folds into "gateway" and "engineer" into "master";
    /// anything else gives null, so the caller falls back.
    /// </summary>
    private static string? DesktopRole(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "gateway" or "client" => "gateway",
        "master" or "engineer" => "master",
        _ => null
    };

    /// <summary>
    /// Matches without trimming: "WARN" becomes "warning", but " warn" or "debug" fall to "info".
    /// </summary>
    private static string NormalizeLevel(string level) => level.ToLowerInvariant() switch
    {
        "trace" => "trace",
        "warning" or "warn" => "warning",
        "error" => "error",
        "critical" => "critical",
        _ => "info"
    };

    private static string NormalizeStream(string stream)
        => stream.Equals("behavior", StringComparison.OrdinalIgnoreCase)
            ? "behavior"
            : "technical";

    /// <summary>
    /// An explicit priority wins over the level. Example: priority "High " gives "high" and
    /// "urgent" gives "normal". With no priority, level "warn" normalizes to "warning" and gives
    /// "high".
    /// </summary>
    private static string NormalizePriority(string? priority, string level)
    {
        if (!string.IsNullOrWhiteSpace(priority))
        {
            return priority.Trim().ToLowerInvariant() switch
            {
                "critical" => "critical",
                "high" => "high",
                "bulk" => "bulk",
                _ => "normal"
            };
        }

        var normalizedLevel = NormalizeLevel(level);
        return normalizedLevel switch
        {
            "critical" => "critical",
            "error" or "warning" => "high",
            _ => "normal"
        };
    }
    /// <summary>
    /// Blank values become null rather than "", and others are trimmed and then redacted like
    /// message text.
    /// </summary>
    private static string? NormalizeOutcome(string? outcome)
        => string.IsNullOrWhiteSpace(outcome) ? null : DiagnosticRedactor.RedactText(outcome.Trim());
    private static string? NormalizeAttemptId(string? attemptId)
        => string.IsNullOrWhiteSpace(attemptId) ? null : DiagnosticRedactor.RedactText(attemptId.Trim());
}
