/*
 * Supplies a fresh dashless GUID for each attempt and exposes OperationTrace.RunId as the app run
 * ID.
 */
namespace PelroTro.Diagnostics.Diagnostics;

public static class DiagnosticCorrelation
{
    public static string CreateAttemptId() => Guid.NewGuid().ToString("N");
}

public sealed class DiagnosticAppRun
{
    public string AppRunId => OperationTrace.RunId;
}
