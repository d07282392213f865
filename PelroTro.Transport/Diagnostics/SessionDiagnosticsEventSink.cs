/*
 * Wraps the diagnostic event sink so that each tracked event reaches it with every argument
 * unchanged and in the same order. The wrapper adds only one step: when the event's session id
 * parses as a Guid, the session recorder is told the session and the event name.
 */
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Forwards every event to the diagnostic event sink and marks session actions whose event
/// type the recorder knows (for example "ping.started") on the event's session timeline.
/// </summary>
public sealed class SessionDiagnosticsEventSink(DiagnosticEventSink inner, SessionDiagnosticsRecorder recorder) : IDiagnosticEventSink
{
    public string AppRunId => inner.AppRunId;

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
        // Forwarding comes first and happens for every event, including those with a missing or
        // unparsable session id, so the inner sink sees the same stream it would without the
        // wrapper.
        inner.Track(name, message, level, role, sessionId, siteId, gatewayId, errorCode, metadata, stream, priority,
            outcome, attemptId, attributes, data, exceptionType, clientGatewayId, targetDeviceId, category,
            resultOutcome, action, operationId, source, dataClass, result, correlationId);
        // Guid.TryParse returns false for null, empty or malformed ids, so those events are never
        // marked; any format Guid accepts, with or without hyphens, is marked.
        if (Guid.TryParse(sessionId, out var session)) recorder.Mark(session, name);
    }
}
