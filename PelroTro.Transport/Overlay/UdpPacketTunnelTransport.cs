/*
 * Routes each session's overlay packets over a keyed UDP data plane when UDP is enabled and the
 * credential store has a credential for the session, and otherwise through the WebSocket
 * transport. Send and receive both call TryUseUdpAsync first and use WebSocket when it returns
 * null. That method builds and caches one UDP transport per session under a single lock, checking
 * the credential again after each slow step. UDP failures and a silent relay go through
 * ActivateFallback, which removes the failed session object and sets a time until which that
 * session skips UDP.
 */
using System.Collections.Concurrent; using System.Net; using System.Net.Sockets; using PelroTro.Core.Configuration; using PelroTro.Protocol.Overlay; using PelroTro.Transport.DataPlane; using Microsoft.Extensions.DependencyInjection; using Microsoft.Extensions.Logging; using Microsoft.Extensions.Options;
namespace PelroTro.Transport.Overlay;

/// <summary>
/// Mode tells which path carried the session's traffic. SentBytes and ReceivedBytes come from UDP
/// stats when there are any, and from the WebSocket snapshot otherwise; AccountingBasis names which
/// of the two was used.
/// </summary>
public sealed record UdpTunnelDiagnosticsSnapshot(
    Guid SessionId,
    DateTimeOffset CapturedAtUtc,
    string Mode,
    DateTimeOffset? RetryUdpAfterUtc,
    long ConfiguredRateLimitBytesPerSecond,
    bool AdaptivePacingEnabled,
    UdpDataPlaneStats? Udp,
    string? CounterEpoch = null,
    long? SentBytes = null,
    long? ReceivedBytes = null,
    string AccountingBasis = "unavailable",
    WebSocketTunnelDiagnosticsSnapshot? WebSocket = null);
public sealed class UdpPacketTunnelTransport(IServiceProvider services,IUdpSessionCredentialStore credentialStore,WebSocketPacketTunnelTransport fallback,IOptions<UdpDataPlaneOptions> udpOptions,IOptions<OverlayTransportOptions> overlayOptions,ILogger<UdpPacketTunnelTransport> logger):IPacketTunnelTransport,IAsyncDisposable{
 /// <summary>
 /// Keeps the role, security state and relay endpoint from the credential it was built with, so
 /// Matches can tell when the stored credential has changed. Each instance gets a new CounterEpoch,
 /// so counters from a rebuilt transport can be told apart from the old one.
 /// </summary>
 private sealed class SessionTransport(UdpDataPlaneTransport transport,UdpSessionCredential credential):IAsyncDisposable{
  public UdpDataPlaneTransport Transport{get;}=transport;public string CounterEpoch {get;} = Guid.NewGuid().ToString("N"); private readonly UdpEndpointRole _role=credential.Role;private readonly UdpSessionSecurityState _security=credential.SecurityState;
  private readonly string _relayHost=credential.Value.RelayHost;private readonly int _relayPort=credential.Value.RelayPort;
  /// <summary>
  /// The relay host is compared without regard to case. A change in role, keys, port or host makes
  /// the cached transport stale.
  /// </summary>
  public bool Matches(UdpSessionCredential current)=>current.Role==_role&&_security.HasSameKeys(current.SecurityState)&&current.Value.RelayPort==_relayPort&&string.Equals(current.Value.RelayHost,_relayHost,StringComparison.OrdinalIgnoreCase);public ValueTask DisposeAsync()=>Transport.DisposeAsync();}
 /// <summary>
 /// _fallbackUntil entries are never cleared when they expire, only when the session is closed.
 /// _receiveSequence is shared by all sessions and is incremented atomically.
 /// </summary>
 private readonly ConcurrentDictionary<Guid,SessionTransport> _sessions=new();private readonly ConcurrentDictionary<Guid,DateTimeOffset> _fallbackUntil=new();private readonly SemaphoreSlim _startLock=new(1,1);private long _receiveSequence;
 public bool IsUsingWebSocketFallback(Guid sessionId)=>_fallbackUntil.TryGetValue(sessionId,out var until)&&until>DateTimeOffset.UtcNow;
 public UdpTunnelDiagnosticsSnapshot GetDiagnosticSnapshot(Guid sessionId){
  var now=DateTimeOffset.UtcNow;var inFallback=_fallbackUntil.TryGetValue(sessionId,out var until)&&until>now;
  _sessions.TryGetValue(sessionId,out var udp);var websocket=fallback.GetDiagnosticSnapshot(sessionId);
  // The checks run in order of precedence. For example, with UDP enabled, no fallback in force, no
  // UDP session and a WebSocket snapshot present, the mode is "websocket".
  var mode=!udpOptions.Value.Enabled ? websocket is null?"not-started":"websocket" : inFallback?"websocket-fallback" : udp is not null?"udp" : websocket is not null ? "websocket" : "not-started";
  var stats=mode=="udp"?udp?.Transport.GetStats():null;
  var rate=Math.Max(0L,udpOptions.Value.RateLimitBytesPerSecond);
  // A negative rate is reported as 0. A positive rate is raised to at least 32000, so 10000 is
  // reported as 32000. Adaptive pacing is reported as on only when the rate is positive.
  return new(sessionId,now,mode,inFallback?until:null,rate>0?Math.Max(32000L,rate):0L,rate>0 && udpOptions.Value.AdaptivePacingEnabled,stats,stats is not null?udp!.CounterEpoch:websocket?.CounterEpoch,stats?.SentBytes ?? websocket?.SentBytes,stats?.ReceivedBytes ?? websocket?.ReceivedBytes,stats is not null?"udp-datagram-bytes":websocket is not null?"websocket-ipv4-payload-bytes":"unavailable",websocket);
 }
 public Task SendAsync(OverlayPacketEnvelope packet,CancellationToken cancellationToken=default)=>SendBatchAsync(new[]{packet},cancellationToken);
 public async Task SendBatchAsync(IReadOnlyList<OverlayPacketEnvelope> packets,CancellationToken cancellationToken=default){
  if(packets.Count==0) return;var first=packets[0];var udp=await TryUseUdpAsync(first.SessionId,cancellationToken);
  // Only the first packet's session decides the route. When the queue rejects a packet, the
  // IOException triggers fallback, and then the whole batch goes to WebSocket, including packets
  // already queued on UDP. If fallback is disabled, the exception propagates.
  if(udp is not null){try{foreach(var packet in OverlayPacketPrioritizer.OrderForTransport(packets)){var sent=await udp.Transport.SendIpv4Async(packet.Payload,GetPacketPriority(packet.Payload),cancellationToken);if(!sent)throw new IOException($"stage=udp.send.queue; session={packet.SessionId}; queue rejected packet");}return;}catch(Exception ex) when(udpOptions.Value.EnableWebSocketFallback && ex is not OperationCanceledException){ActivateFallback(first.SessionId,"udp.send",ex,udp);}}
  await fallback.SendBatchAsync(packets,cancellationToken);
 }
 public async Task<IReadOnlyList<OverlayPacketEnvelope>> ReceiveAsync(Guid sessionId,string gatewayId,OverlayPacketDirection direction,CancellationToken cancellationToken=default){
  var udp = await TryUseUdpAsync(sessionId,cancellationToken);
  // The wait is clamped to 10–1000 ms and the batch size to 1–256, so a LongPollTimeoutMs of 5000
  // waits at most 1000 ms. When only the internal timeout fires, the result is an empty list, not
  // an exception.
  if(udp is not null){try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromMilliseconds(Math.Clamp(overlayOptions.Value.LongPollTimeoutMs,10,1000)));try{var payloads=await udp.Transport.ReceiveIpv4BatchAsync(Math.Clamp(udpOptions.Value.ReceiveBatchSize,1,256),timeout.Token);var received=DateTimeOffset.UtcNow;return payloads.Select(payload=>new OverlayPacketEnvelope(sessionId,gatewayId,direction,Interlocked.Increment(ref _receiveSequence),payload,received,"overlay.v1")).ToArray();}catch(OperationCanceledException) when(!cancellationToken.IsCancellationRequested){return Array.Empty<OverlayPacketEnvelope>();}}catch(Exception ex) when(udpOptions.Value.EnableWebSocketFallback && ex is not OperationCanceledException){ActivateFallback(sessionId,"udp.receive",ex,udp);}
  }
  return await fallback.ReceiveAsync(sessionId,gatewayId,direction,cancellationToken);
 }
 /// <summary>
 /// Takes the start lock so a concurrent start cannot add the session back after it has been
 /// removed here.
 /// </summary>
 public async Task CloseSessionAsync(Guid sessionId,string gatewayId,CancellationToken cancellationToken=default){await _startLock.WaitAsync(cancellationToken);try{_fallbackUntil.TryRemove(sessionId,out _);if(_sessions.TryRemove(sessionId,out var udp))await udp.DisposeAsync();await fallback.CloseSessionAsync(sessionId,gatewayId,cancellationToken);}finally{_startLock.Release();}}
 public async ValueTask DisposeAsync(){foreach(var session in _sessions.Values)await session.DisposeAsync();_sessions.Clear();}
 private async Task<SessionTransport?> TryUseUdpAsync(Guid sessionId,CancellationToken cancellationToken){
  // This check runs before taking the lock, so sessions that are disabled or in fallback never
  // wait on it.
  if(!udpOptions.Value.Enabled||_fallbackUntil.TryGetValue(sessionId,out var until)&&until>DateTimeOffset.UtcNow)return null;
  await _startLock.WaitAsync(cancellationToken);
  try{
   // If the credential is gone, any cached transport for the session is disposed.
   if(!credentialStore.TryGet(sessionId,out var credential)||credential is null){if(_sessions.TryRemove(sessionId,out var stale))await stale.DisposeAsync();return null;}
   if(_sessions.TryGetValue(sessionId,out var existing)){if(existing.Matches(credential)){
    // A cached session that has sent datagrams must have received an authenticated UDP
    // response recently, otherwise it falls back to WebSocket.
    var udpStats=existing.Transport.GetStats();
    // SilenceFallbackSeconds is clamped to 15–300 s. A value of 10 gives 15000 ms, so fallback
    // starts once the last authenticated receive is at least 15000 ms old.
    var maxAge=TimeSpan.FromSeconds(Math.Clamp(udpOptions.Value.SilenceFallbackSeconds,15,300)).TotalMilliseconds;
    if(udpStats.SentDatagrams>0 && udpStats.LastAuthenticatedReceiveAgeMs>=maxAge){
     ActivateFallback(sessionId,"udp.authenticated-receive-timeout",new TimeoutException($"No authenticated UDP relay response for {udpStats.LastAuthenticatedReceiveAgeMs} ms."),existing);
     return null;
    }
    return existing;}
    // A cached transport whose credential no longer matches is disposed before a new one is built.
    if(_sessions.TryRemove(sessionId,out var outdated))await outdated.DisposeAsync();}
   var transport=new SessionTransport(services.GetRequiredService<UdpDataPlaneTransport>(),credential);
   // The first IPv4 address is used. If there is none, First throws, and this counts as a start
   // failure.
   try{var addresses=await Dns.GetHostAddressesAsync(credential.Value.RelayHost,cancellationToken);var address=addresses.First(item=>item.AddressFamily==AddressFamily.InterNetwork);
    // The credential may change while DNS is awaited. A mismatch here discards the new transport
    // without fallback, so this call uses WebSocket and a later call builds again.
    if(!credentialStore.TryGet(sessionId,out var current)||current is null||!transport.Matches(current)){await transport.DisposeAsync();return null;}
    // Keys are decoded from base64. A malformed key throws FormatException, which counts as a
    // start failure.
    await transport.Transport.StartAsync(new UdpDataPlaneSessionContext(sessionId,credential.Value.KeyId,new IPEndPoint(address,credential.Value.RelayPort),credential.Role,
     Convert.FromBase64String(credential.Value.SendKey),Convert.FromBase64String(credential.Value.ReceiveKey),credential.SecurityState),cancellationToken);
    // Checked again after start for the same reason as the check after DNS.
    if(!credentialStore.TryGet(sessionId,out var latest)||latest is null||!transport.Matches(latest)){await transport.DisposeAsync();return null;}
    _sessions[sessionId]=transport;logger.LogInformation("UDP-first packet tunnel active. Stage=udp.start; SessionId={SessionId}; Role={Role}; Relay={RelayHost}:{RelayPort}",sessionId,credential.Role,credential.Value.RelayHost,credential.Value.RelayPort);return transport;
   }catch(Exception ex) when(udpOptions.Value.EnableWebSocketFallback && ex is not OperationCanceledException){await transport.DisposeAsync();ActivateFallback(sessionId,"udp.start",ex);return null;}
   catch{await transport.DisposeAsync();throw;}
  }finally{_startLock.Release();}
 }
 private void ActivateFallback(Guid sessionId,string stage,Exception exception,SessionTransport? failed=null){
  // A concurrent send failure can race with stale-age cleanup. Only disable UDP if this exact
  // object was removed; never remove and close a newer replacement session from an old failed instance.
  if(failed is not null && !_sessions.TryRemove(new KeyValuePair<Guid,SessionTransport>(sessionId,failed)))return;
  // The retry window is clamped to 5–300 s, so a setting of 2 keeps UDP off for 5 s.
  var retrySeconds=Math.Clamp(udpOptions.Value.FallbackRetrySeconds,5,300);
  _fallbackUntil[sessionId]=DateTimeOffset.UtcNow.AddSeconds(retrySeconds);
  // Disposal is not awaited, so the caller can go on to WebSocket at once. For start failures
  // failed is null, because that transport was already disposed and never cached.
  _ = failed?.DisposeAsync();
  logger.LogWarning(exception,"UDP data plane unavailable; WebSocket fallback activated. Stage={Stage}; SessionId={SessionId}; RetrySeconds={RetrySeconds}",stage,sessionId,retrySeconds);
 }
 /// <summary>
 /// Used by SendBatchAsync to pick the queue priority for each payload.
 /// </summary>
 public static UdpSendPriority GetPacketPriority(byte[] packet) => UdpPacketPriorityClassifier.Classify(packet);
}
