/*
 * Declares the diagnostic bundle upload queue and a client that uploads batches of diagnostic
 * events. The queue accepts bundle paths and gateway session requests, either of which can be sent
 * immediately. It recovers earlier gateway sessions against the active set and current run id, and
 * collects the next session through a bundle service. It tracks each pending bundle through
 * attempts, failures with an optional retry time, and uploads, reporting a queue outcome.
 */
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// These outcomes are returned when marking an upload, recording an attempt, or looking up a
/// pending bundle.
/// </summary>
public enum DiagnosticBundleQueueOutcome { Pending, AlreadyStored, TerminalUnknown, Deferred, None }

public interface IDiagnosticBundleUploadQueue
{
    event Action? ImmediateUploadQueued;
    void Enqueue(string bundlePath, bool sendImmediately = false, DateTimeOffset? sessionEndedAtUtc = null);
    void RequestGatewaySession(DiagnosticsBundleRequest request, bool sendImmediately, bool stillActive = false);
    bool RecoverPreviousGatewaySessions(IReadOnlySet<Guid> activeSessions, string currentRunId);
    Task<bool> CollectNextGatewaySessionAsync(IDiagnosticsBundleService bundles, CancellationToken token);
    IReadOnlyList<PendingDiagnosticBundle> GetPending();
    DiagnosticBundleQueueOutcome MarkUploaded(PendingDiagnosticBundle pending, DiagnosticBundleUploadResponse receipt);
    DiagnosticBundleQueueOutcome RecordAttempt(PendingDiagnosticBundle pending, string? attemptId = null);
    DiagnosticBundleQueueOutcome GetOutcome(PendingDiagnosticBundle pending);
    void RecordFailure(PendingDiagnosticBundle pending, string errorCode,
        string? attemptId = null, DateTimeOffset? retryAfterUtc = null);
    DiagnosticBundleQueueStatus GetStatus();
}

public interface IDiagnosticEventClient
{
    Task<PelroTro.Protocol.Diagnostics.DiagnosticEventBatchResponse> UploadAsync(
        IReadOnlyList<PelroTro.Protocol.Diagnostics.DiagnosticEventDto> events,
        CancellationToken cancellationToken = default);
}
