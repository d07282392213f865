/*
 * Defines the diagnostic transfer stages, numbered 0 to 9, and a store that exposes a status
 * snapshot and sets stage, message and a pending bundle count defaulting to 0.
 */
namespace PelroTro.Transport.Diagnostics;

public enum DiagnosticTransferStage
{
    Idle = 0,
    SessionActive = 1,
    WaitingForIdle = 2,
    Queued = 3,
    Uploading = 4,
    Delivered = 5,
    RetryScheduled = 6,
    Blocked = 7,
    SavedLocally = 8,
    SavedOnServer = 9
}

public interface IDiagnosticTransferStatusStore
{
    DiagnosticTransferStatus Snapshot { get; }
    void Set(DiagnosticTransferStage stage, string message, int pendingBundles = 0);
}
