/*
 * Reports module failures to a diagnostic sink without repeats. Each instance keeps the
 * fingerprint of its last reported failure. An identical Failed call is silent, while a different
 * one reports and replaces it. Recovered reports only while a failure is pending, then clears it.
 * The static ReportOperation never deduplicates.
 */
namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>Bounded lifecycle hook for Gateway/Master modules that can fail after startup.</summary>
public sealed class ModuleHealth
{
    private readonly string _module;
    private readonly IDiagnosticEventSink? _diagnostics;
    private string? _lastFailure;

    public ModuleHealth(string module, IDiagnosticEventSink? diagnostics)
    {
        _module = module;
        _diagnostics = diagnostics;
    }

    public void Failed(string stage, Exception error) => Failed(stage, Reason(error));

    private static string Reason(Exception error)
    {
        // Uses a Win32 error code or the exception type name, never the message; Win32Exception(5)
        // gives "win32-5".
        return error is System.ComponentModel.Win32Exception win
            ? $"win32-{win.NativeErrorCode}"
            : error.GetType().Name;
    }

    // Low-level primitive wrappers do not own a health instance. Keep their
    // diagnostics surface stable and still share the same redacted taxonomy.
    public static void ReportOperation(IDiagnosticEventSink? diagnostics, string module, string stage, Exception error)
        => Report(diagnostics, module, stage, Reason(error));

    public void Failed(string stage, string reason)
    {
        var fingerprint = $"{_module}.{stage}.{reason}";
        // Example: module "display", stage "capture" and reason "win32-5" give
        // "display.capture.win32-5"; a second identical call returns here.
        if (Interlocked.Exchange(ref _lastFailure, fingerprint) == fingerprint) return;
        Report(_diagnostics, _module, stage, reason);
    }

    private static void Report(IDiagnosticEventSink? diagnostics, string module, string stage, string reason)
    {
        diagnostics?.Track("module.failed", $"{module} · {stage} · {reason}", level: "error", errorCode: $"{module}.{stage}.{reason}", outcome: "failed");
    }

    public void Recovered()
    {
        var previous = Interlocked.Exchange(ref _lastFailure, null);
        if (previous is null) return;
        // The cleared fingerprint becomes the error code, linking the recovery to the failure it
        // ends.
        _diagnostics?.Track("module.recovered", _module, errorCode: previous, priority: "high", outcome: "recovered");
    }
}
