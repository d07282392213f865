/*
 * Immutable snapshot of an upload pipeline's byte counts, outstanding requests, progress and ack
 * ages, and credit-wait timings.
 */
namespace PelroTro.Transport.Sftp;

internal readonly record struct SftpUploadPipelineSnapshot(
    long ProcessedBytes,
    long AcknowledgedBytesTotal,
    int OutstandingRequests,
    bool RemoteHandleOpened,
    double LastProgressAgeMs,
    double LastAckAgeMs,
    double CreditWaitTotalMs,
    double CreditWaitMaxMs,
    long CreditWaitCount);
