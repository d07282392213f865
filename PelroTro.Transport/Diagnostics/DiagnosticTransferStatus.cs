/*
 * Holds the latest diagnostics transfer status as one immutable record, replaced whole under a
 * lock so readers never see a partly updated status.
 */
namespace PelroTro.Transport.Diagnostics;

public sealed record DiagnosticTransferStatus(
    DiagnosticTransferStage Stage,
    string Message,
    int PendingBundles,
    DateTimeOffset UpdatedAtUtc);

public sealed class DiagnosticTransferStatusStore : IDiagnosticTransferStatusStore
{
    private readonly object _sync = new();
    private DiagnosticTransferStatus _snapshot = new(
        DiagnosticTransferStage.Idle,
        "Архивы сессий пока не ожидают отправки",
        0,
        DateTimeOffset.UtcNow);

    public DiagnosticTransferStatus Snapshot { get { lock (_sync) return _snapshot; } }

    /// <summary>
    /// Negative pending counts are stored as 0, and the timestamp is taken when Set runs.
    /// </summary>
    public void Set(DiagnosticTransferStage stage, string message, int pendingBundles = 0)
    {
        lock (_sync)
            _snapshot = new(stage, message, Math.Max(0, pendingBundles), DateTimeOffset.UtcNow);
    }
}
