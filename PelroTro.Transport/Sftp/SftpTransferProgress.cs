namespace PelroTro.Transport.Sftp;

/// <summary>
/// Represents an SftpTransferProgress value.
/// </summary>
/// <param name="Name">The Name value.</param>
/// <param name="Transferred">The Transferred value.</param>
/// <param name="Total">The Total value.</param>
/// <param name="LogicalVerifiedBytes">The LogicalVerifiedBytes value.</param>
/// <param name="AttemptProcessedBytes">The AttemptProcessedBytes value.</param>
/// <param name="RetransmittedBytes">The RetransmittedBytes value.</param>
/// <param name="AttemptAcknowledgedBytes">The AttemptAcknowledgedBytes value.</param>
/// <param name="OutstandingRequests">The OutstandingRequests value.</param>
/// <param name="CreditWaitTotalMs">The CreditWaitTotalMs value.</param>
/// <param name="CreditWaitMaxMs">The CreditWaitMaxMs value.</param>
/// <param name="LastProgressAgeMs">The LastProgressAgeMs value.</param>
/// <param name="LastAckAgeMs">The LastAckAgeMs value.</param>
/// <param name="LiveTransferredBytes">The LiveTransferredBytes value.</param>
public sealed record SftpTransferProgress(
    string Name,
    long Transferred,
    long Total,
    long? LogicalVerifiedBytes = null,
    long? AttemptProcessedBytes = null,
    long RetransmittedBytes = 0,
    long? AttemptAcknowledgedBytes = null,
    int? OutstandingRequests = null,
    double? CreditWaitTotalMs = null,
    double? CreditWaitMaxMs = null,
    double? LastProgressAgeMs = null,
    double? LastAckAgeMs = null,
    long? LiveTransferredBytes = null)
{
    /// <summary>
    /// Gets verified bytes.
    /// </summary>
    public long VerifiedBytes => Math.Clamp(LogicalVerifiedBytes ?? Transferred, 0, Math.Max(0, Total));

    /// <summary>
    /// Gets live progress bytes, never less than the verified bytes.
    /// </summary>
    public long LiveBytes => Math.Clamp(Math.Max(VerifiedBytes, LiveTransferredBytes ?? Transferred), 0, Math.Max(0, Total));

    /// <summary>
    /// Gets percent complete.
    /// </summary>
    public double Percent => Total == 0 ? 100
        : Math.Clamp(((LogicalVerifiedBytes ?? Transferred) * 100d) / Total, 0, 100);

    /// <summary>
    /// Gets live percent complete.
    /// </summary>
    public double LivePercent => Total == 0 ? 100
        : Math.Clamp((LiveBytes * 100d) / Total, 0, 100);
}
