/*
 * Outcome of an update check, including version strings and whether a package was prepared.
 */
namespace PelroTro.Transport.Updates;

public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    bool PackagePrepared,
    string CurrentVersion,
    string AvailableVersion,
    string Message,
    string? PackagePath = null,
    bool RequiresInstaller = false,
    bool DownloadPublished = true);
