/*
 * Contract for application-wide activity flags and the last session end time;
 * TryBeginUpdateInstallation returns a bool so that a caller can be refused.
 */
namespace PelroTro.Transport.Runtime;

public interface IApplicationActivityState
{
    bool HasActiveSession { get; }
    bool HasPendingConnectionOperation { get; }
    bool UpdateInstallationStarting { get; }
    DateTimeOffset LastSessionEndedUtc { get; }
    void SetSessionActive(bool active);
    void SetConnectionOperationActive(bool active);
    bool TryBeginUpdateInstallation();
    void CancelUpdateInstallation();
}
