namespace PelroTro.Transport.Updates;

public interface IUpdateStatusStore
{
    UpdateStatusSnapshot Snapshot { get; }
    void Update(UpdateCheckResult result);
    void SetMessage(string message);
    void ReportInstallFailure(UpdateStatusSnapshot attempted, bool keepPackage, string message);
    void SetProgress(string? message) { }
    bool RequestInstall(string packagePath) => false;
}

public sealed record UpdateStatusSnapshot(
    bool UpdateAvailable,
    bool PackagePrepared,
    string CurrentVersion,
    string AvailableVersion,
    string Message,
    string? PackagePath,
    string? Progress = null,
    string? RequestedPackagePath = null,
    bool RequiresInstaller = false);
