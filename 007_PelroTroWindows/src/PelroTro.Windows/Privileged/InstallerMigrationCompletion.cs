namespace PelroTro.Windows.Privileged;

public sealed record InstallerMigrationCompletionResult(bool Completed, int DeletedProgramFiles, int RetainedProgramFiles, int PendingProgramFiles, bool InstallerRemoved, string? Error)
{
    public string? ReadinessEvidence { get; init; }
}
