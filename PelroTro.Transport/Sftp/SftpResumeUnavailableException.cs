/*
 * Thrown when a transfer would have to continue from a confirmed position, which is not supported.
 * It records the transfer operation and the resume generation that was requested.
 */
namespace PelroTro.Transport.Sftp;

public sealed class SftpResumeUnavailableException : IOException
{
    public SftpResumeUnavailableException(Guid transferOperationId, int resumeGeneration)
        : base("Продолжение передачи с подтверждённой позиции ещё не поддерживается. Запустите новую передачу явно.")
    {
        if (transferOperationId == Guid.Empty)
            throw new ArgumentException("A transfer operation is required.", nameof(transferOperationId));
        // Values below 2 throw, so every constructed instance has a ResumeGeneration of at least
        // 2.
        if (resumeGeneration < 2)
            throw new ArgumentOutOfRangeException(nameof(resumeGeneration));
        TransferOperationId = transferOperationId;
        ResumeGeneration = resumeGeneration;
    }

    public Guid TransferOperationId { get; }
    public int ResumeGeneration { get; }
}
