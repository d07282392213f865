/*
 * Declares an upload policy that evaluates a decision and is told each upload's duration and
 * success.
 */
namespace PelroTro.Transport.Diagnostics;

public enum DiagnosticUploadMode { Healthy, Constrained, Poor }

public interface IDiagnosticUploadPolicy
{
    DiagnosticUploadDecision Evaluate();
    void ReportUpload(TimeSpan duration, bool succeeded);
}
