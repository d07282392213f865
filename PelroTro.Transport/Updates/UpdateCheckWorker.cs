/*
 * Runs a background loop that checks for updates and, when allowed, downloads them automatically,
 * storing every outcome in the shared update status store. Each pass either waits while a package
 * path is already requested, or samples system idleness, asks AutomaticUpdateDownloadPolicy
 * whether a download may run, and then calls CheckAndPrepareAsync. The awaiting_download flag
 * carries state between passes and switches the sleep between the long check interval and the
 * short readiness poll. Failures are logged and stored, and the next delay comes from
 * UpdateTransportFailure.
 */
using PelroTro.Core.Configuration;
using PelroTro.Transport.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace PelroTro.Transport.Updates;
public sealed class UpdateCheckWorker:BackgroundService
{
    private IUpdatePackageService _updatePackageService;private IUpdateStatusStore _statusStore;private IApplicationActivityState _activityState;private ISystemIdleMonitor _idleMonitor;
    private IOptions<UpdateOptions>_options;private ILogger<UpdateCheckWorker>_logger;
    public UpdateCheckWorker(IUpdatePackageService updatePackageService,IUpdateStatusStore updateStatusStore,IApplicationActivityState activityState,ISystemIdleMonitor idleMonitor,IOptions<UpdateOptions>options,ILogger<UpdateCheckWorker>logger){_updatePackageService=updatePackageService;_statusStore=updateStatusStore;_activityState=activityState;_idleMonitor=idleMonitor;_options=options;_logger=logger;}
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {var o=_options.Value;if(!o.Enabled){_logger.LogInformation("Update checker disabled by configuration.");return;}
        // Both intervals are clamped. For example, CheckIntervalMinutes 0 becomes 5 minutes and
        // 10000 becomes 1440 minutes, while a poll of 1 second becomes 5 seconds.
        var base_delay=TimeSpan.FromMinutes(Math.Clamp(o.CheckIntervalMinutes,5,1440));
        var readiness_delay=TimeSpan.FromSeconds(Math.Clamp(o.DownloadReadinessPollSeconds,5,300));
        // This flag becomes true after a check finds a published update that automatic download is
        // enabled for but that could not be prepared yet.
        var awaiting_download=false;
        while(!stoppingToken.IsCancellationRequested)
        {if(_statusStore.Snapshot.RequestedPackagePath!=null){await Task.Delay(readiness_delay,stoppingToken);continue;}
            var delay=awaiting_download?readiness_delay:base_delay;
            // The policy gets a CPU cap clamped to 1–95 and a network cap of at least 1024 bytes
            // per second, so a configured 0 becomes 1024.
            try{var sample=_idleMonitor.Sample();var decision=AutomaticUpdateDownloadPolicy.Evaluate(
                    _activityState.HasActiveSession,sample,Math.Clamp(o.DownloadMaxSystemCpuPercent,1,95),
                    Math.Max(1024L,o.DownloadMaxNetworkBytesPerSecond));
                // While waiting with conditions still unmet, the network check is skipped and only
                // the status message is refreshed. A new check runs only once the policy allows
                // the download.
                if(awaiting_download&&!decision.CanDownload){_statusStore.SetMessage("Обновление доступно; скачивание ожидает два из трёх условий ("+decision.Summary+").");delay=readiness_delay;}
                else{var r=await _updatePackageService.CheckAndPrepareAsync(o.DownloadAutomatically&&decision.CanDownload,stoppingToken);_statusStore.Update(r);
                    // With DownloadAutomatically off this stays false, so found updates are
                    // reported but the loop returns to the base interval.
                    awaiting_download=o.DownloadAutomatically&&r.UpdateAvailable&&r.DownloadPublished&&!r.PackagePrepared;
                    if(awaiting_download){_statusStore.SetMessage($"Обновление {r.AvailableVersion} доступно; скачивание ожидает два из трёх условий ({decision.Summary}).");delay=readiness_delay;}else delay=base_delay;_logger.LogInformation("Update check finished. UpdateAvailable={UpdateAvailable}; PackagePrepared={PackagePrepared}; Current={Current}; Available={Available}; DownloadAllowed={DownloadAllowed}; Conditions={Conditions}; Message={Message}",r.UpdateAvailable,r.PackagePrepared,r.CurrentVersion,r.AvailableVersion,decision.CanDownload,decision.SatisfiedConditionCount,r.Message);}}
            catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){throw;}
            catch(Exception ex){_logger.LogWarning(ex,"Update check failed.");_statusStore.SetMessage("Обновление не проверено: "+ex.Message);delay=UpdateTransportFailure.NextCheckDelay(ex,base_delay,readiness_delay);}
            // This delay also observes stoppingToken, so shutdown during the sleep throws and ends
            // ExecuteAsync.
            await Task.Delay(delay,stoppingToken);}
    }
}
