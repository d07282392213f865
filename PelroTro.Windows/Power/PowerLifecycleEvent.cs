namespace PelroTro.Windows.Power;

/// <summary>A keep-awake lifecycle notice: stable code, user text, severity ("info", "warning", "error") and the error type if any.</summary>
public sealed record PowerLifecycleEvent(
    string Code,
    string Message,
    string Severity,
    string? ErrorType);
