/*
 * Records per-session transport and process resource samples, plus lifecycle and user action
 * markers. It keeps a bounded local history for display and a bounded pending queue for upload.
 * Observe is called repeatedly with the current session id and tunnel snapshot. Each recorded
 * sample becomes the baseline for computing throughput and CPU rates on the next call. PeekPending
 * hands out one session's batch at a time, and Persisted removes the delivered entries by sequence
 * number. All mutable state is guarded by one lock, and AddSessionDiagnostics wires the recorder
 * into dependency injection next to its store, HTTP client, upload worker and event sink.
 */
using PelroTro.Diagnostics.Runtime;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.DataPlane;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
namespace PelroTro.Transport.Diagnostics;
public sealed class SessionDiagnosticsRecorder : IDiagnosticsSnapshotProvider
{
    public bool Enabled{get;}
    public const int HistoryCapacity=3600;public const int PendingCapacity=512;readonly object _sync=new();
    readonly TimeProvider _time;readonly IProcessResourceSampler _resources;readonly int _processorCount;
    readonly Queue<SessionDiagnosticsSample> _history=new();readonly Queue<SessionDiagnosticsAction> _actions=new();
    readonly List<(Guid,SessionDiagnosticsSample)> _pending=[];readonly List<(Guid,SessionDiagnosticsAction)> _pendingActions=[];
    /// <summary>
    /// _sequence numbers samples and actions from one counter, so no two entries share a number.
    /// _lastSession survives session end, so GetLocal and AddAction still target the ended session.
    /// _lostPending counts pending samples and actions dropped on overflow.
    /// </summary>
    string _source,_runId;Guid? _session,_lastSession;string? _epoch,_mode,_basis;long? _sent,_received;long _timestamp,_sequence,_lostPending;
    bool _hasBaseline;string? _deliveryStatus;ProcessResourceSnapshot? _resourceBaseline;
    /// <summary>
    /// The processor count is clamped to at least 1, so the CPU percentage in Observe never divides
    /// by zero.
    /// </summary>
    public SessionDiagnosticsRecorder(string source,string runId,IProcessResourceSampler? resources=null,TimeProvider? timeProvider=null,int? processorCount=null,bool enabled=true)
    {if(source is not ("engineer" or "gateway"))throw new ArgumentException("Unknown diagnostics source.",nameof(source));if(!IsValidRunId(runId))throw new ArgumentException("Run ID required.",nameof(runId));Enabled=enabled;_source=source;_runId=runId;_resources=resources??new CurrentProcessResourceSampler();_time=timeProvider??TimeProvider.System;_processorCount=Math.Max(1,processorCount??Environment.ProcessorCount);}
    /// <summary>
    /// For example, "run_01-a" passes, while an empty string, 81 characters or a space fails.
    /// </summary>
    public static bool IsValidRunId(string runId)=>runId is {Length:>0 and <=80} && runId.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_');
    public string? DeliveryStatus{get{lock(_sync)return _deliveryStatus;}}
    public void SetDeliveryStatus(string? status){lock(_sync)_deliveryStatus=status;}
    public string Name=>"session-diagnostics-history";public string Source=>_source;public long LostPendingObservations{get{lock(_sync)return _lostPending;}}public Guid? SessionId{get{lock(_sync)return _session;}}
    /// <summary>
    /// Returns true only when a new sample was appended to the history. Resources are read before
    /// taking the lock, so a slow sampler does not block other callers.
    /// </summary>
    public bool Observe(Guid? sessionId,UdpTunnelDiagnosticsSnapshot? transport)
    {if(!Enabled)return false;
        var res=_resources.Read();bool changed;lock(_sync){
        var now=_time.GetTimestamp();
        var at=_time.GetUtcNow();
        // A null or empty id means no session. If one was active, one "inactive" sample is
        // recorded with the last counters and no rates, plus a disconnected action. This branch
        // returns false even though it adds a sample.
        if(sessionId is null||sessionId==Guid.Empty)
        {if(_session is not null){var inactiveMemory=ValidSystemMemory(res?.System);var inactive=new SessionDiagnosticsSample(++_sequence,at,null,_sent,_received,null,null,"inactive",_basis??"unavailable",null,null,null,null,null,null,null,res is{WorkingSetBytes:>=0}?res.WorkingSetBytes:null,res is{PrivateBytes:>=0}?res.PrivateBytes:null,_source,_runId,null,inactiveMemory?.TotalPhysicalBytes,inactiveMemory?.AvailablePhysicalBytes);_history.Enqueue(inactive);while(_history.Count>HistoryCapacity)_history.Dequeue();_pending.Add((_session.Value,inactive));while(_pending.Count>PendingCapacity){_pending.RemoveAt(0);_lostPending++;}AddAction(_session.Value,"disconnected","Сессия завершена",at);}
        _session=null;ResetBaseline();return false;}
        var replaced=sessionId!=_session;
        // A different id, including the first one after no session, disconnects the old session
        // and clears the local history and actions. Pending entries stay queued, since each is
        // tagged with its own session id.
        if(replaced)
        {if(_session is not null)AddAction(_session.Value,"disconnected","Сессия заменена",at);_session=_lastSession=sessionId;_history.Clear();_actions.Clear();ResetBaseline();AddAction(sessionId.Value,"connected","Сессия установлена",at);}
        // Measured from the monotonic timestamp of the last recorded sample, and null when there
        // is no baseline.
        var elapsed=_hasBaseline?_time.GetElapsedTime(_timestamp,now).TotalSeconds:(double?)null;
        // Calls closer than 0.75 s to the baseline are skipped without moving it, so the next call
        // measures the full interval. With calls at 0, 0.5 and 1.0 s, only 0 and 1.0 record.
        if(!replaced&&elapsed is >=0 and <0.75){changed=false;}
        else
        {
        var mode=transport?.Mode??"unavailable";var basis=transport?.AccountingBasis??"unavailable";var sentNow=transport?.SentBytes;var receivedNow=transport?.ReceivedBytes;
        // A negative counter voids both, so no rates are computed from it.
        if(sentNow is <0 ||receivedNow is <0){sentNow=receivedNow=null;}
        // Rates require an interval in (0, 5] s, an unchanged epoch, mode and basis, and counters
        // that did not go backwards. For example, sent bytes of 1,000,000 then 1,500,000 over 2 s
        // give 250,000 bytes/s.
        var reliable=!replaced&&elapsed is>0and<=5&&_epoch==transport?.CounterEpoch&&_mode==mode&&_basis==basis&&sentNow is{}&&receivedNow is{}&&_sent is{}&&_received is{}&&sentNow>=_sent&&receivedNow>=_received;
        var sent=reliable?(sentNow!.Value-_sent!.Value)/elapsed!.Value:(double?)null;
        var received=reliable?(receivedNow!.Value-_received!.Value)/elapsed!.Value:(double?)null;
        // Process CPU seconds divided by elapsed time and core count, as a percentage clamped to
        // 0..100. For example, 1.0 s of CPU over 2 s on 4 cores gives 12.5.
        double? clientCpu=null;if(res is not null&&_resourceBaseline is not null&&elapsed is>0and<=5){var cpu=(res.TotalProcessorTime-_resourceBaseline.TotalProcessorTime).TotalSeconds;if(cpu>=0)clientCpu=(double)Math.Min(100,Math.Max(0,cpu/elapsed.Value/_processorCount*100));}
        var systemCpu=elapsed is>0 and<=5?WindowsSystemResourceSampler.CalculateCpuPercent(_resourceBaseline?.System,res?.System):null;
        var memory=ValidSystemMemory(res?.System);var udp=transport?.Udp;
        // Incoming queue depth falls back to the WebSocket snapshot when there is no UDP data.
        // Drop counts add both directions. RTT is kept only with a registered endpoint and a
        // non-negative value.
        _history.Enqueue(new(++_sequence,at,elapsed is>0?elapsed:null,sentNow,receivedNow,sent,received,mode,basis,udp?.OutgoingQueueDepth,udp?.IncomingQueueDepth??transport?.WebSocket?.IncomingQueueDepth,udp is null?null:udp.OutgoingQueueDrops+udp.IncomingQueueDrops,udp is null?null:udp.StaleOutgoingDataDrops+udp.StaleIncomingDataDrops,udp?.CurrentPacingBytesPerSecond is{}pacing?(double)pacing:null,udp is{EndpointRegistrations:>0,LastRttMs:>=0}?udp.LastRttMs:null,clientCpu,res is{WorkingSetBytes:>=0}?res.WorkingSetBytes:null,res is{PrivateBytes:>=0}?res.PrivateBytes:null,_source,_runId,systemCpu,memory?.TotalPhysicalBytes,memory?.AvailablePhysicalBytes));
        while(_history.Count>HistoryCapacity)_history.Dequeue();
        // Queues for upload the sample just appended, which is the last element of the history.
        _pending.Add((sessionId.Value,_history.ToArray()[^1]));while(_pending.Count>PendingCapacity){_pending.RemoveAt(0);_lostPending++;}
        // Every recorded sample becomes the baseline, including ones without rates, so rates
        // resume on the next call.
        _sent=sentNow;_received=receivedNow;_epoch=transport?.CounterEpoch;_mode=mode;_basis=basis;_timestamp=now;_hasBaseline=true;_resourceBaseline=res;changed=true;
        }}
        return changed;
    }
    /// <summary>
    /// Known kinds map to fixed display messages. Unknown kinds and an empty session id are
    /// ignored.
    /// </summary>
    public void Mark(Guid sessionId,string kind){if(!Enabled)return;var message=kind switch
    {
        "project.started" => "Начал передачу проекта",
        "slowdown.observed" => "Заметил просадку",
        "network.started" => "Сетевой канал включён",
        "network.stopped" => "Сетевой канал выключен",
        "network.apply" => "Применение сетевого профиля",
        "network.enable.requested" => "Запрошено включение сети",
        "network.disable.requested" => "Запрошено выключение сети",
        "network.apply.requested" => "Запрошено применение профиля",
        "command.returned" => "Команда завершила обработку (результат — в событиях операции)",
        "command.failed" => "Обработка команды завершилась исключением",
        "rdp.open.requested" => "Запрошено открытие RDP",
        "files.open.requested" => "Запрошено открытие SFTP",
        "ping.gateway.started" => "Запрошен ping с Gateway",
        "ping.gateway.completed" => "Ожидание ping с Gateway завершено",
        "tcp.gateway.started" => "Запрошена проверка TCP с Gateway",
        "tcp.gateway.completed" => "Проверка TCP с Gateway завершена",
        "discovery.gateway.started" => "Запрошен поиск устройств с Gateway",
        "discovery.gateway.completed" => "Поиск с Gateway завершён",
        "monitor.gateway.started" => "Запрошен мониторинг с Gateway",
        "monitor.gateway.stopped" => "Мониторинг с Gateway остановлен",
        "tool.failed" => "Диагностическая проверка не выполнена",
        "tool.cancelled" => "Диагностическая проверка остановлена",
        "ping.started" => "Запущен ping",
        "ping.completed" => "Ping завершён",
        "tcp.started" => "Запущена проверка TCP",
        "tcp.completed" => "Проверка TCP завершена",
        "discovery.started" => "Запущен поиск устройств",
        "discovery.completed" => "Поиск устройств завершён",
        "monitor.started" => "Мониторинг запущен",
        "monitor.stopped" => "Мониторинг остановлен",
        _ => null
    };if(message is null||sessionId==Guid.Empty)return;lock(_sync)AddAction(sessionId,kind,message,_time.GetUtcNow());}
    /// <summary>
    /// The local list only takes actions of the current or last session. Both lists hold at most
    /// 128 actions, and pending overflow adds to the same loss counter as samples.
    /// </summary>
    void AddAction(Guid id,string kind,string message,DateTimeOffset at){var action=new SessionDiagnosticsAction(++_sequence,at,kind,message,_source,_runId);if(id==(_session??_lastSession)){_actions.Enqueue(action);while(_actions.Count>128)_actions.Dequeue();}
        _pendingActions.Add((id,action));while(_pendingActions.Count>128){_pendingActions.RemoveAt(0);_lostPending++;}}
    /// <summary>
    /// Memory figures are used only if total &gt; 0 and 0 &lt;= available &lt;= total.
    /// </summary>
    static SystemResourceSnapshot? ValidSystemMemory(SystemResourceSnapshot? value)=>value is not null&&value.TotalPhysicalBytes>0&&value.AvailablePhysicalBytes>=0&&value.AvailablePhysicalBytes<=value.TotalPhysicalBytes?value:null;
    /// <summary>
    /// Clearing _hasBaseline makes the next recorded sample carry no rates and no client CPU.
    /// </summary>
    void ResetBaseline(){_epoch=_mode=_basis=null;_sent=_received=null;_timestamp=0;_hasBaseline=false;_resourceBaseline=null;}
    /// <summary>
    /// The last flag is true when the history is full, so older samples may already have been
    /// dropped.
    /// </summary>
    public SessionDiagnosticsResponse GetLocal(){lock(_sync)return new(1,(_session??_lastSession)?.ToString()??"",_source,[_source],_history.ToArray(),_actions.ToArray(),_history.Count==HistoryCapacity);}
    /// <summary>
    /// Picks the session of the oldest pending sample, or else of the oldest pending action. It
    /// returns up to 256 samples and 128 actions of that session in queue order, and leaves them
    /// queued until Persisted.
    /// </summary>
    public PendingSessionDiagnostics? PeekPending(){lock(_sync){var id=_pending.Count>0?_pending[0].Item1:_pendingActions.Count>0?_pendingActions[0].Item1:(Guid?)null;return id is null?null:new(id.Value,new(1,_source,_runId,_pending.Where(x=>x.Item1==id).Take(256).Select(x=>x.Item2).ToArray(),_pendingActions.Where(x=>x.Item1==id).Take(128).Select(x=>x.Item2).ToArray()));}}
    /// <summary>
    /// Removes only entries matching both the batch's session and its sequence numbers. Entries
    /// added after the peek stay queued.
    /// </summary>
    public void Persisted(PendingSessionDiagnostics batch){lock(_sync){
        var samples=batch.Batch.Samples.Select(x=>x.Sequence).ToHashSet();
        var actions=batch.Batch.Actions.Select(x=>x.Sequence).ToHashSet();
        _pending.RemoveAll(x=>x.Item1==batch.SessionId&&samples.Contains(x.Item2.Sequence));
        _pendingActions.RemoveAll(x=>x.Item1==batch.SessionId&&actions.Contains(x.Item2.Sequence));
    }}
    /// <summary>
    /// Serializes with web defaults, so property names are camelCase. The three values are read
    /// under separate locks and may come from slightly different moments.
    /// </summary>
    public Task<string?> CaptureAsync(CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();return Task.FromResult<string?>(System.Text.Json.JsonSerializer.Serialize(new{History=GetLocal(),LostPendingObservations,DeliveryStatus},new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)));}
}
/// <summary>
/// Registers one recorder per process, exposed both directly and as the snapshot provider. Stored
/// history goes under LocalApplicationData, separated per source.
/// </summary>
public static class SessionDiagnosticsServices
{public static IServiceCollection AddSessionDiagnostics(this IServiceCollection services,string source)
{services.AddSingleton(provider=>new SessionDiagnosticsRecorder(source,provider.GetRequiredService<PelroTro.Diagnostics.Diagnostics.DiagnosticAppRun>().AppRunId,enabled:provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<PelroTro.Core.Configuration.DiagnosticsOptions>>().Value.Enabled));services.AddSingleton(provider=>new SessionDiagnosticsStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelroTro","session-diagnostics",source)));services.AddSingleton<SessionDiagnosticsHttpClient>();services.AddSingleton<IDiagnosticsSnapshotProvider>(provider=>provider.GetRequiredService<SessionDiagnosticsRecorder>());services.AddHostedService<SessionDiagnosticsUploadWorker>();services.AddSingleton<PelroTro.Diagnostics.Diagnostics.DiagnosticEventSink>();services.AddSingleton<PelroTro.Diagnostics.Diagnostics.IDiagnosticEventSink>(provider=>new SessionDiagnosticsEventSink(provider.GetRequiredService<PelroTro.Diagnostics.Diagnostics.DiagnosticEventSink>(),provider.GetRequiredService<SessionDiagnosticsRecorder>()));return services;}}
