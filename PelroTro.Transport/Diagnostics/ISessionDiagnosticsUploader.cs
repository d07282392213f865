/*
 * Contract for tracking a session's performance from Start to Complete, plus the outcomes a
 * diagnostics upload can report.
 */
using PelroTro.Transport.Rdp;

namespace PelroTro.Transport.Diagnostics;

public interface ISessionPerformanceTracker
{
    SessionPerformanceReport CurrentReport { get; }
    void Start(string sessionId, string gatewayId);
    SessionPerformanceReport Complete(string reason);
}

public enum SessionDiagnosticsUploadResult
{
    Accepted,
    Unsupported,
    Unauthorized,
    Rejected,
    Retry
}
