/*
 * Restarts the running application through an updater executable in the application's base
 * directory. ScheduleRestart first checks the process and updater paths and builds a dated log
 * path. It then sets a flag, so only the first call per instance launches a background task. That
 * task waits for the delay, starts the updater with arguments naming this executable and this
 * process id, and then exits or asks the lifetime service to shut down. If the updater fails to
 * start, the flag is cleared so a later call can try again.
 */
using System.Diagnostics;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Commands;

public sealed class UpdaterApplicationRestartService : IApplicationRestartService
{
    private readonly ILogger<UpdaterApplicationRestartService> _logger;
    private readonly IOptions<RuntimePathsOptions>? _runtimeOptions;
    private readonly IUpdateApplicationLifetime? _applicationLifetime;
    /// <summary>
    /// 0 while no restart is pending and 1 once one is scheduled; it is changed only through
    /// Interlocked.
    /// </summary>
    private int _restartScheduled;

    public UpdaterApplicationRestartService(
        ILogger<UpdaterApplicationRestartService> logger,
        IOptions<RuntimePathsOptions>? runtimeOptions = null,
        IUpdateApplicationLifetime? applicationLifetime = null)
    {
        _logger = logger;
        _runtimeOptions = runtimeOptions;
        _applicationLifetime = applicationLifetime;
    }

    /// <summary>
    /// Evaluated on every read, so it reflects the file system at that moment.
    /// </summary>
    public bool IsAvailable =>
        !string.IsNullOrWhiteSpace(Environment.ProcessPath)
        && File.Exists(GetUpdaterPath());

    public void ScheduleRestart(TimeSpan delay)
    {
        var applicationPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Application executable path is unavailable.");
        var updaterPath = GetUpdaterPath();
        if (!File.Exists(updaterPath))
        {
            throw new FileNotFoundException("PelroTro updater was not found.", updaterPath);
        }

        // A missing path or a path-building error throws before the flag is taken, so no restart
        // is left marked pending.
        var paths = new RuntimePathBuilder().Build(_runtimeOptions?.Value ?? RuntimePathBuilder.CreateDefaultOptions());
        var logPath = Path.Combine(paths.LogDirectory, $"updater-{DateTimeOffset.Now:yyyyMMdd}.txt");
        if (Interlocked.Exchange(ref _restartScheduled, 1) != 0)
        {
            return;
        }

        // Fire-and-forget: the caller returns at once, and a start failure inside is logged rather
        // than propagated.
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);

            try
            {
                var arguments =
                    "--restart-only " +
                    $"--restart {Quote(applicationPath)} " +
                    $"--wait {Environment.ProcessId} " +
                    $"--log {Quote(logPath)}";
                // The process handle is disposed right away, because nothing waits on the updater.
                using var updaterProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = arguments,
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = true
                }) ?? throw new InvalidOperationException("The restart helper did not start.");
            }
            catch (Exception error)
            {
                Interlocked.Exchange(ref _restartScheduled, 0);
                _logger.LogWarning(error, "Application restart helper could not start.");
                return;
            }

            _logger.LogInformation(
                "Application restart handed off to updater. ProcessId={ProcessId}",
                Environment.ProcessId);
            // Without a lifetime service the process ends immediately with exit code 0; otherwise
            // the host is asked to shut down.
            if (_applicationLifetime is null)
            {
                Environment.Exit(0);
            }
            else
            {
                _applicationLifetime.RequestShutdownForUpdate();
            }
        });
    }

    private static string GetUpdaterPath() =>
        Path.Combine(AppContext.BaseDirectory, "PelroTro.Updater.exe");

    /// <summary>
    /// Example: C:\My "App" becomes "C:\My \"App\"": embedded quotes are backslash-escaped and the
    /// whole value is wrapped in quotes.
    /// </summary>
    private static string Quote(string value) => $"\"{value.Replace("\"", "\\\"")}\"";
}
