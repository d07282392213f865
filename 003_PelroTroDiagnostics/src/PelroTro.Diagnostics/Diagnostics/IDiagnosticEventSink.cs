namespace PelroTro.Diagnostics.Diagnostics;

public interface IDiagnosticEventSink
{
    string AppRunId { get; }

    void Track(
        string eventType,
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
        string? attemptId = null);
}
