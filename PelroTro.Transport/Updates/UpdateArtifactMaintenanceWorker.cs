/*
 * Runs update maintenance in the background by periodically asking the privileged component to
 * perform update.maintain. It also provides file helpers that move a staged updater executable
 * into place and remove the backup directory. The worker waits a clamped start delay, then repeats
 * on a clamped interval until stopped, logging failed calls and retrying on the next cycle. The
 * helpers report outcomes through result records and catch only IO and access errors.
 */
using PelroTro.Core.Configuration;
using PelroTro.Privileged;
using PelroTro.Privileged.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Updates;

// Periodically asks the privileged component to run update maintenance.
public sealed class UpdateArtifactMaintenanceWorker : BackgroundService
{
    private readonly IOptions<UpdateOptions> _options;
    private readonly ILogger<UpdateArtifactMaintenanceWorker> _logger;
    private readonly IPrivilegedClient? _privileged;

    public UpdateArtifactMaintenanceWorker(
        IOptions<UpdateOptions> options,
        ILogger<UpdateArtifactMaintenanceWorker> logger,
        IPrivilegedClient? privileged = null)
    {
        _options = options;
        _logger = logger;
        _privileged = privileged;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = _options.Value;
        // The start delay is clamped to 30–600 seconds, so a configured 0 waits 30 seconds and
        // 3600 waits 600.
        await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(settings.ArtifactCleanupDelaySeconds, 30, 600)), stoppingToken);
        // The interval is clamped to between 5 minutes and 1440 minutes (one day).
        var interval = TimeSpan.FromMinutes(Math.Clamp(settings.ArtifactMaintenanceIntervalMinutes, 5, 1440));
        while (!stoppingToken.IsCancellationRequested)
        {
            // Without a privileged client the loop still runs but only waits.
            if (_privileged is not null)
            {
                try
                {
                    await _privileged.CallAsync<PrivilegedUpdateMaintenanceRequest, PrivilegedUpdateMaintenanceResponse>(
                        "update.maintain",
                        new PrivilegedUpdateMaintenanceRequest(),
                        stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning(exception, "Protected update maintenance will be retried through the PelroTro privileged component.");
                }
            }
            // When stopping, this delay throws and ends ExecuteAsync, which is how the loop exits.
            await Task.Delay(interval, stoppingToken);
        }
    }
}

internal static class UpdateArtifactMaintenance
{
    public static UpdaterPromotionResult TryPromoteStagedUpdater(string targetDirectory)
    {
        // The staged file is copied to a temporary name and then moved over the updater, so the
        // updater path is replaced by a move rather than written in place.
        var updater = Path.Combine(targetDirectory, "PelroTro.Updater.exe");
        var staged = Path.Combine(targetDirectory, "PelroTro.Updater.next.exe");
        // With no staged file, both StagedFound and Promoted are false and Error is null.
        if (!File.Exists(staged))
            return new(updater, false, false, null);

        var temp = updater + ".promoting";
        try
        {
            File.Copy(staged, temp, true);
            File.Move(temp, updater, true);
            File.Delete(staged);
            return new(updater, true, true, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // On failure the temporary copy is removed but the staged file is kept, so a later
            // call can try the promotion again.
            TryDeleteFile(temp);
            return new(updater, true, false, exception);
        }
    }

    public static BackupCleanupResult TryDeleteSuccessfulBackups(string targetDirectory)
    {
        // Trailing separators are trimmed so that the containment check below compares against the
        // root plus exactly one separator.
        var root = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var backup = Path.GetFullPath(Path.Combine(root, ".pelrotro-backup"));
        // Example: a root of C:\App gives C:\App\.pelrotro-backup, which starts with C:\App\ and
        // passes. Any path that resolves outside the root is refused, and the comparison ignores
        // case.
        if (!backup.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return new(backup, false, new InvalidOperationException("Backup path is outside the application directory."));
        // A missing backup directory is not an error: Deleted is false and Error is null.
        if (!Directory.Exists(backup))
            return new(backup, false, null);
        try
        {
            Directory.Delete(backup, true);
            return new(backup, true, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(backup, false, exception);
        }
    }

    /// <summary>
    /// Best-effort cleanup that swallows IO and access errors.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

internal sealed record UpdaterPromotionResult(string UpdaterPath, bool StagedFound, bool Promoted, Exception? Error);
internal sealed record BackupCleanupResult(string BackupRoot, bool Deleted, Exception? Error);
