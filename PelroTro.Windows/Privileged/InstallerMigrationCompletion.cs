/*
 * Holds the result of finishing a migration, and a check that ties a readiness receipt to one
 * migration journal and one exact process instance.
 */
namespace PelroTro.Windows.Privileged;

public sealed record InstallerMigrationCompletionResult(bool Completed, int DeletedProgramFiles, int RetainedProgramFiles, int PendingProgramFiles, bool InstallerRemoved, string? Error)
{
    public string? ReadinessEvidence { get; init; }
}

internal static class InstallerMigrationCompletion
{
    /// <summary>Throws unless the readiness receipt was written by the expected process for this journal's migration.</summary>
    internal static void ValidateReadinessReceipt(
        InstallerMigrationBootstrap.MigrationReady ready,
        InstallerMigrationBootstrap.MigrationJournal journal,
        int processId,
        DateTime creationUtc)
    {
        ArgumentNullException.ThrowIfNull(ready);
        ArgumentNullException.ThrowIfNull(journal);
        // Null nonces become empty strings here, so two nulls compare equal; the separate
        // empty-journal-nonce test below rejects that case.
        var nonceMatches = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(ready.Nonce ?? ""),
            System.Text.Encoding.UTF8.GetBytes(journal.Nonce ?? ""));
        // DateTime equality compares ticks only, so creationUtc must hold the same tick value as
        // the receipt whatever its Kind.
        if (!nonceMatches || string.IsNullOrEmpty(journal.Nonce) ||
            ready.ProcessId != processId || ready.CreationUtc != creationUtc ||
            ready.Role != journal.Role || ready.Version != journal.Version ||
            ready.Sid != journal.OriginalSid || ready.Session != journal.OriginalSession)
        {
            throw new InvalidDataException("Подтверждение готовности не относится к этому переносу PelroTro.");
        }
    }
}
