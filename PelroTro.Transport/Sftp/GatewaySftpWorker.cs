/*
 * Runs a background loop that reports this gateway's SFTP readiness to the tunnel API every two
 * seconds and starts a local file-host bridge for each channel the poll returns. Each bridge
 * starts a host process, reports its host key, and then copies bytes between a WebSocket and a
 * loopback TCP connection to that host. The Allowed flag is saved to a file, and clearing it
 * cancels every running channel through its registered ActiveCancellation. Channel tasks live in
 * _channels until a later poll prunes them, and shutdown cancels them all and awaits them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.Rdp;
using PelroTro.Transport.Sessions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Sftp;

public sealed class GatewaySftpWorker(SftpTunnelApi api, ISftpHostLauncher hosts, IDeviceIdentityProvider identity, IOptionsMonitor<SftpOptions> options,ILogger<GatewaySftpWorker> logger,GatewayAccessPermitStore? accessPermits = null,IDiagnosticEventSink? diagnostics = null):BackgroundService
{
    /// <summary>
    /// Marked recovered after each successful poll and failed with the current stage name when a
    /// poll iteration throws.
    /// </summary>
    private readonly ModuleHealth _pollHealth = new("SFTP", diagnostics);
    /// <summary>
    /// Starts as not ready, so nothing is reported ready until the first host check finishes.
    /// </summary>
    public SftpHostStatus Status { get; private set; } = new(false, "Проверка передачи файлов…");
    /// <summary>
    /// _channels maps a channel id to its running task; completed entries stay until the next poll
    /// removes them.
    /// </summary>
    public event EventHandler? Changed; public event Action? FilesOpened; readonly ConcurrentDictionary<string, Task> _channels=new();
    readonly ConcurrentDictionary<string, ActiveCancellation> _activeCancellation=new();
    /// <summary>
    /// Counts channels from when RunChannelAsync registers them until its finally block, so it can
    /// differ from _channels.Count.
    /// </summary>
    public int ActiveChannels => _activeCancellation.Count;
    /// <summary>
    /// Read once at construction: the saved file wins, and the configured Allowed value is used
    /// only when no file exists.
    /// </summary>
    volatile bool _allowed=LoadPermission(options.CurrentValue.Allowed);
    DateTimeOffset? _lastSuccessfulReadinessUpdateUtc;
    /// <summary>
    /// The file is written before the flag changes, so a failed write leaves the flag as it was;
    /// setting false also revokes and cancels every active channel.
    /// </summary>
    public bool Allowed {get=>_allowed;set{Directory.CreateDirectory(Path.GetDirectoryName(PermissionPath)!);File.WriteAllText(PermissionPath,value?"true":"false");_allowed=value;if(!value)foreach(var cancellation in _activeCancellation.Values)cancellation.RevokePermission();NotifyChanged();}}
    static string PermissionPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"PelroTro","sftp-allowed.json");
    private sealed class ActiveCancellation(CancellationTokenSource source)
    {
        private int _permissionRevoked;
        public bool PermissionRevoked=>Volatile.Read(ref _permissionRevoked)!=0;
        public void RevokePermission(){Volatile.Write(ref _permissionRevoked,1);Cancel();}
        /// <summary>
        /// The source belongs to RunChannelAsync and is disposed when it exits, so a late cancel
        /// from the setter or from shutdown must tolerate disposal.
        /// </summary>
        public void Cancel(){try{source.Cancel();}catch(ObjectDisposedException){}}
    }
    /// <summary>
    /// An unreadable file or one whose contents are not a boolean yields false, denying access
    /// rather than using the fallback.
    /// </summary>
    static bool LoadPermission(bool fallback) { try { return File.Exists(PermissionPath) ? bool.Parse(File.ReadAllText(PermissionPath)) : fallback; } catch { return false; } }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string? gatewayId=null;
        try{
            while(!stoppingToken.IsCancellationRequested){
                // stage names the step that was running when an exception occurs, and it is passed
                // to the health report.
                long pollStarted=Stopwatch.GetTimestamp();DateTimeOffset pollStartedUtc=DateTimeOffset.UtcNow;string stage="identity";
                try{
                    // The device id is fetched once and cached; if fetching throws, the next
                    // iteration retries it.
                    gatewayId??=identity.GetIdentity().DeviceId;
                    stage="host";
                    // Pruning completed tasks first lets the capacity check below count only live
                    // channels.
                    foreach(var pair in _channels.Where(pair=>pair.Value.IsCompleted))_channels.TryRemove(pair.Key,out _);
                    logger.LogInformation("readiness.poll.start GatewayId={GatewayId} Allowed={Allowed} ActiveChannels={ActiveChannels} LastSuccessfulReadinessUpdateUtc={LastSuccessfulReadinessUpdateUtc} BaseSessionState={BaseSessionState}",gatewayId,Allowed,ActiveChannels,_lastSuccessfulReadinessUpdateUtc,"NOT_AVAILABLE_IN_WORKER");
                    // Only runs the host check when access is allowed; otherwise it reports a
                    // fixed not-ready message.
                    Status=Allowed ? await hosts.CheckAsync(stoppingToken) : new SftpHostStatus(false,"Доступ к файлам запрещён в настройках клиента.");
                    NotifyChanged();
                    stage="poll";
                    var response=await api.PollAsync(new SftpPollRequest(gatewayId,Status.Ready,Status.Message),stoppingToken);
                    _pollHealth.Recovered();_lastSuccessfulReadinessUpdateUtc=DateTimeOffset.UtcNow;
                    logger.LogInformation("readiness.poll.result GatewayId={GatewayId} Ready={Ready} PollDurationMs={PollDurationMs} ChannelsReturned={ChannelsReturned} LastSuccessfulReadinessUpdateUtc={LastSuccessfulReadinessUpdateUtc} ConnectionState={ConnectionState}",gatewayId,Status.Ready,Stopwatch.GetElapsedTime(pollStarted).TotalMilliseconds,response.Channels?.Length??0,_lastSuccessfulReadinessUpdateUtc,Status.Ready?"READY":"NOT_READY");
                    // The channel limit is MaxChannels clamped to 1..4, so 0 gives 1 and 10 gives
                    // 4; it caps both how many returned channels are read and how many run at
                    // once. Guid.Parse is reached only after IsRequestedForGateway has validated
                    // the session id. A missing permit store counts as allowed.
                    foreach(var channel in (response.Channels??[]).Take(Math.Clamp(options.CurrentValue.MaxChannels,1,4)))if(Allowed && Status.Ready && IsRequestedForGateway(channel,gatewayId) && accessPermits?.IsSessionAllowed(Guid.Parse(channel.SessionId))!=false && !_channels.ContainsKey(channel.ChannelId) && _channels.Count<Math.Clamp(options.CurrentValue.MaxChannels,1,4))_channels[channel.ChannelId]=RunChannelAsync(channel,stoppingToken);
                }
                catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){return;}
                catch(Exception ex){_pollHealth.Failed(stage,ex);logger.LogWarning(ex,"readiness.poll.failure GatewayId={GatewayId} PollDurationMs={PollDurationMs} PollStartedUtc={PollStartedUtc} LastSuccessfulReadinessUpdateUtc={LastSuccessfulReadinessUpdateUtc} ActiveChannels={ActiveChannels} ErrorType={ErrorType}", gatewayId,Stopwatch.GetElapsedTime(pollStarted).TotalMilliseconds,pollStartedUtc,_lastSuccessfulReadinessUpdateUtc,ActiveChannels,ex.GetType().FullName);Status=new(false,"Передача файлов временно недоступна. Проверка повторяется.");NotifyChanged();}
                // Waits two seconds between polls, including after a failure; cancellation during
                // the wait ends the loop.
                try{await Task.Delay(TimeSpan.FromSeconds(2),stoppingToken);}catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){return;}
            }
        }finally{foreach(var cancellation in _activeCancellation.Values) cancellation.Cancel();await Task.WhenAll(_channels.Values);}
    }
    /// <summary>
    /// A channel is accepted only if its gateway id matches exactly, its session id is a non-empty
    /// GUID, and its channel id and public key pass protocol validation.
    /// </summary>
    public static bool IsRequestedForGateway(SftpChannel channel,string gatewayId)=>string.Equals(channel.GatewayId,gatewayId,StringComparison.Ordinal)&&Guid.TryParse(channel.SessionId,out var sessionId)&&sessionId!=Guid.Empty&&SftpProtocolValidation.IsChannelId(channel.ChannelId)&&SftpProtocolValidation.IsPublicKey(channel.ClientPublicKey);
    /// <summary>
    /// Registers a cancellation, confirms the channel with the API, starts a host and validates
    /// what it reports, then announces readiness. It then connects the WebSocket and the loopback
    /// TCP socket and bridges them until either the bridge or the host ends. Cleanup always
    /// deregisters the channel and asks the API to delete it.
    /// </summary>
    async Task RunChannelAsync(SftpChannel channel,CancellationToken stoppingToken)
    {
        using var trace=new OperationTrace(logger,"sftp.gateway",sessionId:channel.SessionId,channelId:channel.ChannelId);
        // Without a permit store, the session can never be revoked through this token.
        var accessToken=accessPermits?.SessionToken(Guid.Parse(channel.SessionId))??CancellationToken.None;
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(stoppingToken,accessToken);
        // Registering here lets the Allowed setter and shutdown cancel this channel.
        var active=new ActiveCancellation(lifetime);_activeCancellation[channel.ChannelId]=active;
        try
        {
            // Allowed is checked again after each await because the setter can clear it at any
            // time.
            if(!Allowed)return;
            // Stops quietly unless the API returns a channel equal to the one polled.
            trace.Stage("authorization");if(await api.ChannelAsync(channel.ChannelId,lifetime.Token)!=channel || !Allowed)return;
            trace.Stage("host.start");await using var host=await hosts.StartAsync(new(channel.ClientPublicKey,channel.SessionId,channel.GatewayId),lifetime.Token);
            trace.Event("host.started",new{pid=host.ProcessId,startedAt=host.StartedAt,tempOwnerIdHash=OperationTrace.OpaqueRef("sftp.temp-owner",channel.ChannelId),elevated=false,channelId=channel.ChannelId});
            if(!Allowed)return;
            // Rejects a port outside 1..65535 or a malformed host key before either is sent to the
            // API or used.
            if(host.Port<1||host.Port>65535||!SftpProtocolValidation.IsHostKeySha256(host.HostKeySha256))throw new IOException("Файловый процесс сообщил некорректное состояние.");
            trace.Stage("host.ready");await api.ReadyAsync(channel.ChannelId,host.HostKeySha256,lifetime.Token);
            // The 20-second limit covers only the WebSocket and TCP connects, not the bridge that
            // follows.
            using var connectTimeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);connectTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            trace.Stage("ws.connect");using var socket=await api.ConnectAsync(channel.ChannelId,"gateway",connectTimeout.Token);
            using var tcp=new TcpClient{NoDelay=true};
            trace.Stage("host.connect");await tcp.ConnectAsync(IPAddress.Loopback,host.Port,connectTimeout.Token);
            logger.LogInformation("SFTP channel opened: {ChannelId}",channel.ChannelId);
            if(!lifetime.IsCancellationRequested)FilesOpened?.Invoke();
            // The close reason is chosen in this order: access-authority revoke first, then
            // permission revoke, then application shutdown, and otherwise the session simply
            // ended.
            NotifyChanged();trace.Stage("bridge");var bridge=RdpStreamBridge.RunAsync(tcp.GetStream(),socket,lifetime.Token,trace,localEofInitiator:RdpStreamBridge.CloseInitiator.LocalUser,cancellationInitiator:RdpStreamBridge.CloseInitiator.LocalSessionEnd,cancellationObservation:()=>accessToken.IsCancellationRequested?new(ResilienceFailureClass.Security,"ACCESS_AUTHORITY",accessPermits!.TerminationReason(Guid.Parse(channel.SessionId)),RdpStreamBridge.CloseInitiator.ServerRevoke):active.PermissionRevoked?new(ResilienceFailureClass.Security,"SERVER_REVOKE","PERMISSION_REVOKED",RdpStreamBridge.CloseInitiator.ServerRevoke):stoppingToken.IsCancellationRequested?new(ResilienceFailureClass.User,"APPLICATION_SHUTDOWN","LOCAL_DISPOSE",RdpStreamBridge.CloseInitiator.LocalDispose):new(ResilienceFailureClass.External,"SESSION_LIFETIME","SESSION_END",RdpStreamBridge.CloseInitiator.LocalSessionEnd));
            // Whichever finishes first, the bridge or the host, decides how the termination is
            // labelled below.
            var done=await Task.WhenAny(bridge,host.Completion).ConfigureAwait(false);
            trace.Event("channel.stopping",new{hostCompleted=host.Completion.IsCompleted,bridgeCompleted=bridge.IsCompleted,cancellationRequested=lifetime.IsCancellationRequested});
            trace.Event("sftp.terminal.transition",new{initiator=ReferenceEquals(done,host.Completion)?"LOCAL_INITIATED":"REMOTE_OBSERVED",failingComponent=ReferenceEquals(done,host.Completion)?"SFTP_HOST":"WEBSOCKET_BRIDGE",hostCompleted=host.Completion.IsCompleted,bridgeCompleted=bridge.IsCompleted,primaryCause=trace.FirstFailureEventId});
            if(ReferenceEquals(done,host.Completion)&&!bridge.IsCompleted)logger.LogWarning("SFTP worker exited while its channel was active: {ChannelId}",channel.ChannelId);
            trace.Event("cancellation.requested",new{reason="SECONDARY_CLEANUP",initiator="CHANNEL_OWNER",primaryCause=trace.FirstFailureEventId});
            // Cancellation starts before the transports close, and aborting the socket and
            // disposing the TCP client unblock the bridge. If the bridge takes longer than 3
            // seconds, WaitAsync throws TimeoutException, which the general catch handles.
            var cancelling=lifetime.CancelAsync();
            trace.Event("channel.lifetime.cancelled",new{reason="SECONDARY_CLEANUP",initiator="CHANNEL_OWNER",primaryCause=trace.FirstFailureEventId});
            trace.Event("local.dispose.initiated",new{reason="SECONDARY_CLEANUP",transportsClosed="websocket,loopback-tcp",primaryCause=trace.FirstFailureEventId});
            socket.Abort();tcp.Dispose();await bridge.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);await cancelling.ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when(lifetime.IsCancellationRequested) { trace.Cancelled(ex,active.PermissionRevoked||accessToken.IsCancellationRequested?ResilienceFailureClass.Security:stoppingToken.IsCancellationRequested?ResilienceFailureClass.External:ResilienceFailureClass.User,new CancellationSignal("APPLICATION_SHUTDOWN",stoppingToken),new CancellationSignal("SERVER_REVOKE",default,active.PermissionRevoked),new CancellationSignal(accessPermits?.TerminationReason(Guid.Parse(channel.SessionId))??"ACCESS_AUTHORITY",accessToken),new CancellationSignal("PHYSICAL_CHANNEL_LIFETIME",lifetime.Token)); }
        catch(Exception ex){ModuleHealth.ReportOperation(diagnostics,"SFTP",trace.StageName,ex);trace.Fail(ex);trace.Event("sftp.terminal.transition",new{initiator=lifetime.IsCancellationRequested?"SECONDARY_CLEANUP":"REMOTE_OBSERVED",failingComponent="EXCEPTION",primaryCause=trace.FirstFailureEventId,details=OperationTrace.ExceptionDetails(ex)});logger.LogWarning(ex,"SFTP channel failed: {ChannelId}",channel.ChannelId);}
        finally{
            // Deregistering first stops later revokes from reaching a source that is about to be
            // disposed.
            _activeCancellation.TryRemove(channel.ChannelId,out _);
            // Deletion is best effort, has a 3-second limit and ignores all errors, so cleanup
            // continues.
            try{using var deleteTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));await api.DeleteAsync(channel.ChannelId,deleteTimeout.Token);}catch{}
            logger.LogInformation("SFTP channel closed: {ChannelId}",channel.ChannelId);
            // The reason is chosen in this order: shutdown first, then a cleared Allowed flag, and
            // otherwise the channel ended.
            trace.Event("host.exited",new{channelId=channel.ChannelId,reason=stoppingToken.IsCancellationRequested?"APPLICATION_SHUTDOWN":!Allowed?"PERMISSION_REVOKED":"CHANNEL_ENDED",ownerProcessBound=true,success="OWNER_PROCESS_BOUND"});
            trace.Event("sftp.host.stop.reason",new{category="SECONDARY_CLEANUP",reason=stoppingToken.IsCancellationRequested?"APPLICATION_SHUTDOWN":!Allowed?"PERMISSION_REVOKED":"CHANNEL_ENDED",primaryCause=trace.FirstFailureEventId});
            NotifyChanged();
        }
    }
    /// <summary>
    /// An exception from a subscriber is logged at debug level so it cannot break polling or
    /// channel cleanup.
    /// </summary>
    void NotifyChanged(){try{Changed?.Invoke(this,EventArgs.Empty);}catch(Exception ex){logger.LogDebug(ex,"SFTP status subscriber failed.");}}
}

/// <summary>
/// Fresh is optional and defaults to null.
/// </summary>
public sealed record SftpHostStatus(bool Ready,string Message,bool? Fresh=null);

public static class SftpHostStatusMessages
{
    public const string AccessDisabled="Доступ к файлам запрещён в настройках клиента.";
    /// <summary>
    /// Recognises the status the worker reports when access is disabled, by an exact ordinal match
    /// on the message; any ready status returns false.
    /// </summary>
    public static bool IsAccessDisabled(SftpHostStatus status)=>!status.Ready&&string.Equals(status.Message,AccessDisabled,StringComparison.Ordinal);
}

/// <summary>
/// An IOException subtype that offers a constructor with and without an inner exception.
/// </summary>
public sealed class SftpChannelUnavailableException:IOException
{
    public SftpChannelUnavailableException(string message):base(message){}
    public SftpChannelUnavailableException(string message,Exception innerException):base(message,innerException){}
}
/// <summary>
/// An IOException subtype that carries a message only.
/// </summary>
public sealed class SftpPermissionRevokedException(string message):IOException(message);
/// <summary>
/// An IOException subtype that always wraps an inner exception.
/// </summary>
public sealed class SftpHostKeyMismatchException(string message,Exception innerException):IOException(message,innerException);
