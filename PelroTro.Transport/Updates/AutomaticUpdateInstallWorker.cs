/*
 * Runs a background polling loop that hands a prepared update package to an installer when
 * conditions allow, then asks the application to shut down. Each pass reads the options and the
 * update status snapshot. It goes on only if an update is prepared and either automatic install is
 * enabled or the user requested that exact package. It then waits while a session or connection
 * operation is active. Packages that require an installer go through the optional desktop service
 * component, guarded by the activity state's installation flag, while other packages go through
 * the installer service. Start failures are tracked per package so that retries stay limited and
 * spaced out.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Runtime;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Updates;

public sealed class AutomaticUpdateInstallWorker : BackgroundService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Only failures with a transient cause are counted, and the third counted failure clears
    /// retryPending, so a package gets at most two automatic retries.
    /// </summary>
    private const int MaximumAttempts = 3;
    private readonly IUpdateStatusStore updates;
    private readonly IUpdateInstallerService installer;
    private readonly IUpdateApplicationLifetime lifetime;
    private readonly IApplicationActivityState activity;
    private readonly IUpdateRestartContext restart;
    private readonly IOptions<UpdateOptions> options;
    private readonly ILogger<AutomaticUpdateInstallWorker> logger;
    private readonly IDesktopServiceUpdate? serviceUpdate;

    public AutomaticUpdateInstallWorker(
        IUpdateStatusStore updateStatusStore,
        IUpdateInstallerService installerService,
        IUpdateApplicationLifetime applicationLifetime,
        IApplicationActivityState activityState,
        IUpdateRestartContext restartContext,
        IOptions<UpdateOptions> options,
        ILogger<AutomaticUpdateInstallWorker> logger,
        IDesktopServiceUpdate? serviceUpdate = null)
    {
        updates = updateStatusStore;
        installer = installerService;
        lifetime = applicationLifetime;
        activity = activityState;
        restart = restartContext;
        this.options = options;
        this.logger = logger;
        this.serviceUpdate = serviceUpdate;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        (string Path, string AvailableVersion, string CurrentVersion)? failedPackage = null;
        // These locals persist across passes and describe only the most recent package that failed
        // to start.
        var failures = 0;
        var retryPending = false;
        var lastFailure = 0L;
        while (!stoppingToken.IsCancellationRequested)
        {
            var settings = options.Value;
            // The poll interval is clamped to 1–300 seconds, so a setting of 0 waits 1 second and
            // 600 waits 300. A cancelled delay throws and ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(settings.InstallPollSeconds, 1, 300)), stoppingToken);
            var update = updates.Snapshot;
            // A request counts only when it names the same path as the prepared package, and a
            // request bypasses the automatic-install setting and the installer requirement.
            var requested = update.RequestedPackagePath is not null
                && update.RequestedPackagePath == update.PackagePath;
            if (!settings.Enabled || !update.UpdateAvailable || !update.PackagePrepared
                || (!requested && !settings.InstallAutomatically)
                || string.IsNullOrWhiteSpace(update.PackagePath)
                || (!requested && update.RequiresInstaller)
                || update.Progress is not null)
            {
                continue;
            }

            // The path and both versions together identify a package, so a new available version
            // is treated as a fresh package with no failure history.
            var package = (update.PackagePath, update.AvailableVersion!, update.CurrentVersion);
            // Unrequested retries of the last failed package are skipped unless a retry is pending
            // and 30 seconds have passed since that failure.
            if (!requested
                && failedPackage == package
                && (!retryPending || Stopwatch.GetElapsedTime(lastFailure) < RetryDelay))
            {
                continue;
            }

            if (activity.HasActiveSession || activity.HasPendingConnectionOperation)
            {
                updates.SetMessage($"Обновление {update.AvailableVersion} готово и будет установлено после завершения сессии.");
                continue;
            }

            // Without a user request, installation waits until the restart context reports
            // ShouldRestartHidden.
            var visiblyRestarted = restart.ShouldRestartHidden;
            if (!visiblyRestarted && !requested)
            {
                updates.SetMessage($"Обновление {update.AvailableVersion} готово и будет установлено после сворачивания приложения.");
                continue;
            }

            if (!AutomaticUpdateInstallPolicy.CanInstall(
                    update,
                    activity.HasActiveSession,
                    activity.HasPendingConnectionOperation,
                    visiblyRestarted || requested,
                    activity.UpdateInstallationStarting))
            {
                continue;
            }

            try
            {
                updates.SetMessage(
                    visiblyRestarted
                        ? $"Устанавливается обновление {update.AvailableVersion}. Приложение перезапустится в фоне."
                        : $"Устанавливается обновление {update.AvailableVersion}. Окно закроется и откроется автоматически.");
                if (update.RequiresInstaller)
                {
                    if (serviceUpdate == null || update.AvailableVersion is null)
                    {
                        throw new InvalidOperationException("Компонент установки недоступен.");
                    }
                    // If the activity state refuses to begin an installation, the pass is skipped
                    // without reporting a failure.
                    if (!activity.TryBeginUpdateInstallation())
                    {
                        continue;
                    }
                    try
                    {
                        if (!await serviceUpdate.BeginInstallAsync(update.AvailableVersion, update.PackagePath!, stoppingToken))
                        {
                            updates.ReportInstallFailure(update, keepPackage: true, "Установка отложена.");
                            // The installation flag is cleared whenever the service declines or
                            // throws, so later passes can try again.
                            activity.CancelUpdateInstallation();
                            continue;
                        }
                    }
                    catch
                    {
                        activity.CancelUpdateInstallation();
                        throw;
                    }
                }
                else if (requested)
                {
                    await installer.StartInstallAsync(update.PackagePath!, stoppingToken);
                }
                else
                {
                    await installer.StartAutomaticInstallAsync(update.PackagePath!, stoppingToken);
                }
                logger.LogInformation("Automatic update installation handed off. Current={Current}; Available={Available}; Package={Package}", update.CurrentVersion, update.AvailableVersion, update.PackagePath);
                // After a successful handoff, shutdown is requested and the loop exits for good.
                lifetime.RequestShutdownForUpdate();
                break;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Exceptions raised after cancellation bypass this handler and leave ExecuteAsync.
                // A deferred installation is neither counted nor reported.
                if (exception is UpdateInstallationDeferredException)
                {
                    continue;
                }
                // Failure counting restarts for a different package and for every user request.
                if (failedPackage != package || requested)
                {
                    failures = 0;
                }
                failedPackage = package;
                // Short-circuiting means failures is incremented only for qualifying exceptions.
                // Starting from 0, the first two such failures leave a retry pending and the third
                // does not.
                retryPending = exception is HttpRequestException { } http
                    && (UpdateTransportFailure.IsTransient(http) || exception is DesktopDeviceAuthenticationException { Permanent: false })
                    && ++failures < MaximumAttempts;
                lastFailure = Stopwatch.GetTimestamp();
                // An access-denied message is shown as is. Otherwise the text depends on whether a
                // retry is pending.
                var message = exception is TestUpdateAccessDeniedException
                    ? exception.Message
                    : retryPending
                        ? "Не удалось запустить установку. Проверьте связь или повторите позже."
                        : "Не удалось запустить установку. Проверьте обновление ещё раз.";
                // The package is kept only when a retry is pending.
                updates.ReportInstallFailure(update, retryPending, message);
                logger.LogWarning(exception, "Automatic update installation failed to start.");
            }
        }
    }
}
