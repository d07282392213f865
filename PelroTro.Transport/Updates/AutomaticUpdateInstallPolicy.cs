namespace PelroTro.Transport.Updates;

/// <summary>Last gate before an automatic installation hands the prepared package over.</summary>
public static class AutomaticUpdateInstallPolicy
{
    /// <summary>
    /// Every condition must hold. A non-null Progress, or an installation already starting, blocks
    /// installation.
    /// </summary>
    public static bool CanInstall(
        UpdateStatusSnapshot update,
        bool hasActiveSession,
        bool hasPendingConnectionOperation,
        bool restartAllowed,
        bool installationStarting)
        => update.UpdateAvailable
           && update.PackagePrepared
           && !string.IsNullOrWhiteSpace(update.PackagePath)
           && !string.IsNullOrWhiteSpace(update.AvailableVersion)
           && update.Progress is null
           && !hasActiveSession
           && !hasPendingConnectionOperation
           && restartAllowed
           && !installationStarting;
}
