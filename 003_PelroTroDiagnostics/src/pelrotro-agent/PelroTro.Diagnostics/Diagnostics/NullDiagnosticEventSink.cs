namespace PelroTro.Diagnostics.Diagnostics;

public sealed class NullDiagnosticEventSink : IDiagnosticEventSink
{
    public static NullDiagnosticEventSink Instance { get; } = new();

    public string AppRunId => "run_none";

    public void Track(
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
        string? attemptId = null)
    {
    }
}
