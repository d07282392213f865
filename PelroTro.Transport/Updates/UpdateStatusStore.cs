/*
 * Keeps the latest update status as one immutable snapshot and replaces it under a lock. Readers
 * get a consistent copy. Update merges each check result into it. RequestInstall marks the
 * prepared package as requested, and ReportInstallFailure rolls that request back for the attempt
 * it belongs to.
 */
namespace PelroTro.Transport.Updates;

public sealed class UpdateStatusStore : IUpdateStatusStore
{
    private readonly object _syncRoot = new();
    private UpdateStatusSnapshot _snapshot = new(false, false, "", null, "Обновления ещё не проверялись", null, null, null, false);

    public UpdateStatusSnapshot Snapshot
    {
        get { lock (_syncRoot) return _snapshot; }
    }

    public void Update(UpdateCheckResult result)
    {
        lock (_syncRoot)
        {
            // Once a package that needs the installer has been requested, later check results are
            // ignored so the pending install state is not overwritten.
            if (_snapshot.RequiresInstaller && _snapshot.RequestedPackagePath is not null)
                return;
            // Progress is carried over from the old snapshot. The requested path survives only
            // when the new result is prepared for the same path, with the same installer flag and
            // both versions unchanged; any difference clears it.
            _snapshot = new UpdateStatusSnapshot(
                result.UpdateAvailable, result.PackagePrepared, result.CurrentVersion,
                result.AvailableVersion, result.Message, result.PackagePath, _snapshot.Progress,
                result.PackagePrepared && result.PackagePath == _snapshot.RequestedPackagePath
                && result.RequiresInstaller == _snapshot.RequiresInstaller
                && result.CurrentVersion == _snapshot.CurrentVersion
                && result.AvailableVersion == _snapshot.AvailableVersion
                    ? _snapshot.RequestedPackagePath : null,
                result.RequiresInstaller);
        }
    }

    public void SetMessage(string message)
    {
        lock (_syncRoot) _snapshot = _snapshot with { Message = message };
    }

    public void SetProgress(string? message)
    {
        lock (_syncRoot) _snapshot = _snapshot with { Progress = message };
    }

    public bool RequestInstall(string packagePath)
    {
        lock (_syncRoot)
        {
            // A request succeeds only for the package currently prepared; a different or stale
            // path returns false and changes nothing.
            if (!_snapshot.PackagePrepared || _snapshot.PackagePath != packagePath)
                return false;
            _snapshot = _snapshot with { RequestedPackagePath = packagePath };
            return true;
        }
    }

    /// <summary>Откатывает только ту же подготовленную попытку; границы версий защищают от устаревшего failed-event.</summary>
    public void ReportInstallFailure(UpdateStatusSnapshot attempted, bool keepPackage, string message)
    {
        lock (_syncRoot)
        {
            if (_snapshot.PackagePath != attempted.PackagePath
                || _snapshot.AvailableVersion != attempted.AvailableVersion
                || _snapshot.CurrentVersion != attempted.CurrentVersion
                || !_snapshot.PackagePrepared)
                return;
            // keepPackage false drops the prepared package entirely; true keeps it but always
            // clears the pending request.
            _snapshot = _snapshot with
            {
                RequestedPackagePath = null,
                PackagePrepared = keepPackage && _snapshot.PackagePrepared,
                PackagePath = keepPackage ? _snapshot.PackagePath : null,
                Message = message
            };
        }
    }
}
