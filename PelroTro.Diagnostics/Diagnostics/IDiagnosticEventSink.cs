/*
 * Declares the sink that records one diagnostic event per Track call and exposes the run
 * identifier that goes with those events.
 */
namespace PelroTro.Diagnostics.Diagnostics;

public interface IDiagnosticEventSink
{
    string AppRunId { get; }

    /// <summary>
    /// Only name and message are required; level defaults to "info", stream to "technical", and
    /// every other field defaults to null, so callers name just the fields they have.
    /// </summary>
    void Track(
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
        string? correlationId = null);
}
