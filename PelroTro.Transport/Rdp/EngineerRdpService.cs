/*
 * Runs an engineer-side RDP viewer against a remote session: it opens a local TCP listener, points
 * the viewer at it, and bridges each accepted local connection to a new remote channel over a
 * WebSocket. RunAsync allows only one run at a time. When credentials are given, it retries on a
 * fresh random loopback address if the target is in use. RunAttemptAsync owns an attempt-wide
 * lifetime token that is shared by an accept loop, a session-watch loop and the per-connection
 * handlers, and cancelling it tears all of them down. Transport failures are counted inside a time
 * window, and RecoveryChanged reports each state transition.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using PelroTro.Core.Identity;
using PelroTro.Core.Sessions;
using PelroTro.Diagnostics.Diagnostics;
using Microsoft.Extensions.Logging;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Sessions;
using System.Security.Cryptography;

namespace PelroTro.Transport.Rdp;

public sealed class EngineerRdpService : IDisposable
{
    /// <summary>
    /// Limits both the listener backlog and the number of local connections bridged at once.
    /// </summary>
    private const int MaximumConcurrentConnections = 4;
    /// <summary>
    /// Count of recoverable transport failures, counted within the window, at which the attempt
    /// ends with a Failed transition.
    /// </summary>
    private const int MaximumTransportFailures = 3;
    /// <summary>
    /// Failures further apart than this many milliseconds, measured with Environment.TickCount64,
    /// restart the count.
    /// </summary>
    private const long TransportFailureWindowMs = 30000;
    private readonly RdpTunnelApi _api;
    private readonly ISessionManager _sessions;
    private readonly IRdpViewerLauncher _viewer;
    private readonly ILogger<EngineerRdpService> _logger;
    private readonly LocalGatewayGuard? _localGatewayGuard;
    /// <summary>
    /// Set for the duration of a run. IsRunning and Stop rely on it.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// The gate is taken with a zero timeout, so a second concurrent run fails at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public EngineerRdpService(RdpTunnelApi api, ISessionManager sessions, IRdpViewerLauncher viewer, ILogger<EngineerRdpService> logger, LocalGatewayGuard? localGatewayGuard = null) { _api = api; _sessions = sessions; _viewer = viewer; _logger = logger; _localGatewayGuard = localGatewayGuard; }
    public event Action<RdpRecoveryTransition>? RecoveryChanged;
    public bool IsRunning => _lifetime != null;
    public Task<RdpHostStatus> GetStatusAsync(Guid sessionId, CancellationToken token) => _api.StatusAsync(sessionId, token);
    /// <summary>
    /// Cancelling after the run has disposed its source can throw ObjectDisposedException. That
    /// exception is swallowed so Stop can be called at any time.
    /// </summary>
    public void Stop() { try { _lifetime?.Cancel(); } catch (ObjectDisposedException) { } }
    public void Dispose() => Stop();

    /// <summary>
    /// Overload without credentials, which always listens on the plain loopback address.
    /// </summary>
    public async Task RunAsync(Guid sessionId, string gatewayId, bool fullScreen, CancellationToken token)
        => await RunAsync(sessionId, gatewayId, fullScreen, null, token);

    public async Task RunAsync(Guid sessionId, string gatewayId, bool fullScreen,
        RdpCredentials? credentials, CancellationToken token)
    {
        _localGatewayGuard?.EnsureRemote(gatewayId);
        // The check sits before the try because the finally releases the gate; a failed wait must
        // not release a slot it never took.
        if (!await _gate.WaitAsync(0, token))
            throw new InvalidOperationException("Окно RDP уже открыто.");
        using var runLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // Publishing the linked source lets Stop cancel both this retry loop and the attempt
            // currently running.
            _lifetime = runLifetime;
            // Records every address tried in this run, so a retry never reuses one.
            var attemptedAddresses = new HashSet<IPAddress>();
            for (var attempt = 0; ; attempt++)
            {
                runLifetime.Token.ThrowIfCancellationRequested();
                // Without credentials, every attempt uses 127.0.0.1. With credentials, each
                // attempt draws a random 127.x.x.x address that has not been tried yet.
                var localAddress = IPAddress.Loopback;
                if (credentials is not null)
                    do { localAddress = CreateCredentialLoopbackAddress(); } while (!attemptedAddresses.Add(localAddress));
                try
                {
                    // Returns after the first attempt that completes. Only
                    // RdpCredentialTargetInUseException with credentials set leads to another try,
                    // for attempts 0 to 14, so at most 16 attempts are made. The in-use failure on
                    // attempt 15, or any other exception, propagates.
                    await RunAttemptAsync(sessionId, gatewayId, fullScreen, credentials, localAddress, runLifetime.Token);
                    return;
                }
                catch (RdpCredentialTargetInUseException) when (credentials is not null && attempt < 15) { }
            }
        }
        finally { _lifetime = null; _gate.Release(); }
    }

    /// <summary>
    /// Forces the first byte to 127, maps a second byte of 0 to 1, and maps a last byte of 0 or 255
    /// to 1. For example, random bytes 200,0,7,255 give 127.1.7.1.
    /// </summary>
    public static IPAddress CreateCredentialLoopbackAddress()
    {
        var bytes = RandomNumberGenerator.GetBytes(4);
        bytes[0] = 127;
        if (bytes[1] == 0) bytes[1] = 1;
        if (bytes[3] is 0 or 255) bytes[3] = 1;
        return new IPAddress(bytes);
    }

    private async Task RunAttemptAsync(Guid sessionId, string gatewayId, bool fullScreen,
        RdpCredentials? credentials, IPAddress address, CancellationToken token)
    {
        // Cancelling this stops the viewer, both loops and every bridge of this attempt, without
        // touching the caller's run token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // All handler tasks are kept so the finally can wait for them before disposing slots.
        var connections = new ConcurrentBag<Task>();
        var slots = new SemaphoreSlim(MaximumConcurrentConnections, MaximumConcurrentConnections);
        // Concurrent handlers share transportFailures, lastTransportFailure and
        // recoveredAfterFailure, and access them only through Volatile or Interlocked.
        var transportFailures = 0;
        // Reuses the ambient action id when one exists, so listener, connection and failure events
        // correlate. Otherwise it creates a new id.
        var rdpActionId = OperationTrace.CurrentActionId ?? Guid.NewGuid().ToString("N");
        var acceptedConnectionSequence = 0L;
        var lastTransportFailure = 0L;
        var recoveredAfterFailure = 0;
        // Port 0 lets the OS pick a free port. The viewer reads the actual endpoint from
        // LocalEndpoint after Start.
        var listener = new TcpListener(address, 0);
        Task? accepting = null;
        Task? watching = null;
        var actionTrace = new OperationTrace(
            _logger, "rdp.master.action", rdpActionId, sessionId.ToString(),
            clientActionId: rdpActionId,
            module: "RDP", mode: "Engineer");
        try
        {
            try
            {
                // The session is checked both before and after the awaited status call, because
                // the session may change while that call is in progress.
                AssertSession(sessionId, gatewayId);
                var status = await GetStatusAsync(sessionId, lifetime.Token);
                if (!status.Ready) throw new InvalidOperationException(status.Message);
                AssertSession(sessionId, gatewayId);
                listener.Start(MaximumConcurrentConnections);
                actionTrace.Event("listener.started", new { ActionId = rdpActionId, LocalConnectionId = "UNAVAILABLE" });
                // Neither loop is awaited here. Their completion is awaited in the finally.
                accepting = AcceptLoop();
                watching = WatchLoop();
                // The attempt lasts as long as the viewer runs. When the viewer returns, the
                // finally cancels lifetime and dismantles everything.
                await _viewer.RunAsync((IPEndPoint)listener.LocalEndpoint, fullScreen, credentials,
                    lifetime.Token);

                async Task AcceptLoop()
                {
                    while (!lifetime.IsCancellationRequested)
                    {
                        // Cancelling lifetime or stopping the listener ends this loop with an
                        // exception, which the finally absorbs.
                        var tcp = await listener.AcceptTcpClientAsync(lifetime.Token);
                        // When all slots are taken, the new socket is closed rather than queued.
                        // Every admitted handler releases its slot in its finally.
                        if (!slots.Wait(0)) { tcp.Dispose(); continue; }
                        // Local connection ids start at 1 within each attempt.
                        var localConnectionId = Interlocked.Increment(ref acceptedConnectionSequence).ToString();
                        actionTrace.Event("local.accepted", new
                        { ActionId = rdpActionId, LocalConnectionId = localConnectionId });
                        connections.Add(HandleAsync(tcp, localConnectionId));
                    }
                }

                async Task HandleAsync(TcpClient tcp, string acceptedLocalConnectionId)
                {
                    using var trace = new OperationTrace(_logger, "rdp.master", rdpActionId,
                        sessionId.ToString(),
                        clientActionId: rdpActionId, module: "RDP", mode: "Engineer");
                    string? id = null;
                    // Stays default until the WebSocket connect begins, so a cancellation before
                    // that point is never attributed to the attempt timeout.
                    CancellationToken attemptToken = default;
                    try
                    {
                        long bridgeStarted = 0;
                        tcp.NoDelay = true;
                        AssertSession(sessionId, gatewayId);
                        trace.Stage("channel.create");
                        // Each local TCP connection gets its own remote channel. Once the id is
                        // known, the finally deletes that channel.
                        var channel = await _api.CreateAsync(sessionId, lifetime.Token);
                        id = channel.ChannelId;
                        trace.BindChannel(id);
                        trace.Event("channel.created", new
                        {
                            ActionId = rdpActionId, LocalConnectionId = acceptedLocalConnectionId,
                            RemoteChannelId = id, RecoveryFailures = Volatile.Read(ref transportFailures)
                        });
                        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                        ClientWebSocket? ws = null;
                        try
                        {
                            // The 20-second limit covers only the WebSocket connect. The bridge
                            // itself runs on lifetime.Token with no timeout.
                            connectCts.CancelAfter(TimeSpan.FromSeconds(20));
                            attemptToken = connectCts.Token;
                            trace.Stage("ws.connect");
                            ws = await _api.ConnectAsync(id, ownerRole: "master", connectCts.Token);
                            trace.Succeeded("ws.connect");
                            bridgeStarted = Stopwatch.GetTimestamp();
                            trace.Stage("bridge");
                            await RdpStreamBridge.RunAsync(tcp.GetStream(), ws, lifetime.Token, trace,
                                cancellationInitiator: RdpStreamBridge.CloseInitiator.LocalSessionEnd,
                                firstPeerPayloadWritten: () =>
                                {
                                    trace.Event("bridge.first-peer-payload", new
                                    {
                                        TimeFromBridgeStart = Stopwatch.GetElapsedTime(bridgeStarted).TotalMilliseconds
                                    });
                                    // After an earlier failure, sets the recovered flag, which
                                    // makes the next Fail reset the count. The flag is reported as
                                    // attempt failures + 1, so after two failures it reports 3.
                                    // Otherwise it reports Connected.
                                    var failures = Volatile.Read(ref transportFailures);
                                    if (failures > 0)
                                    {
                                        Interlocked.Exchange(ref recoveredAfterFailure, 1);
                                        RecoveryChanged?.Invoke(new(RdpCapabilityState.Recovered, failures + 1, id,
                                            "RDP-канал восстановлен"));
                                    }
                                    else RecoveryChanged?.Invoke(new(RdpCapabilityState.Connected, 1, id, "RDP подключён"));
                                });
                            // Reached only when the bridge returns without throwing.
                            RecoveryChanged?.Invoke(new(RdpCapabilityState.Closed, 1, id, "RDP-канал закрыт"));
                        }
                        finally { ws?.Dispose(); }
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Telemetry separates a stop of the attempt from other cancellations, and
                        // both tokens are passed so the trace shows which one fired.
                        trace.Cancelled(ex, lifetime.IsCancellationRequested
                            ? ResilienceFailureClass.UserStop : ResilienceFailureClass.Unknown,
                            new CancellationSignal("SESSION_LIFETIME", lifetime.Token),
                            new CancellationSignal("ATTEMPT_TIMEOUT", attemptToken));
                        // With lifetime still live, the cancellation came from the connect timeout
                        // or from inside the bridge. It is turned into a TimeoutException so it
                        // counts as a transport failure.
                        if (!lifetime.IsCancellationRequested)
                        {
                            if (!attemptToken.IsCancellationRequested) trace.Fail(ex);
                            Fail(new TimeoutException("Истекло время ожидания канала RDP.", ex));
                        }
                    }
                    catch (Exception ex) { trace.Fail(ex); _logger.LogWarning("RDP connection failed: {Error}", ex.Message); Fail(ex); }
                    finally
                    {
                        tcp.Dispose();
                        // The remote channel is deleted with its own 3-second timeout, because
                        // lifetime may already be cancelled. Errors are ignored so that the slot
                        // release below always runs.
                        if (id != null) try
                        {
                            using var deleteTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                            await _api.DeleteAsync(id, deleteTimeout.Token);
                        }
                        catch { }
                        slots.Release();
                    }

                    void Fail(Exception ex)
                    {
                        // The count is reset before incrementing when this is the first failure,
                        // when it comes over 30 s after the previous one, or when it follows a
                        // recovery. For example, failures at t=0 s and t=10 s give counts 1 and 2,
                        // and each announces Reconnecting. A third at t=20 s reaches 3 and cancels
                        // the attempt, while a third at t=50 s would restart at 1.
                        if (!lifetime.IsCancellationRequested && IsRecoverableTransportFailure(ex))
                        {
                            var now = Environment.TickCount64;
                            var previous = Interlocked.Exchange(ref lastTransportFailure, now);
                            if (previous == 0 || now - previous > TransportFailureWindowMs
                                || Interlocked.Exchange(ref recoveredAfterFailure, 0) != 0)
                                Interlocked.Exchange(ref transportFailures, 0);
                            var failures = Interlocked.Increment(ref transportFailures);
                            trace.Event("transport.failure", new
                            {
                                ActionId = rdpActionId, LocalConnectionId = acceptedLocalConnectionId,
                                RemoteChannelId = id, RecoveryFailures = failures,
                                ResilienceClass = ResilienceTelemetry.ToWire(ResilienceTelemetry.Classify(ex))
                            });
                            RecoveryChanged?.Invoke(new(RdpCapabilityState.Degraded, failures, id, "Связь RDP потеряна"));
                            // Nothing reconnects here. Recovery depends on a later accepted
                            // connection getting a new channel.
                            if (failures < MaximumTransportFailures && IsSessionActive(sessionId, gatewayId))
                            {
                                RecoveryChanged?.Invoke(new(RdpCapabilityState.Reconnecting, failures + 1, null, "Восстановление RDP…"));
                            }
                            else
                            {
                                RecoveryChanged?.Invoke(new(RdpCapabilityState.Failed, failures, id, "Не удалось восстановить RDP"));
                                lifetime.Cancel();
                            }
                            return;
                        }
                        // Non-recoverable errors end the whole attempt at once, and nothing is
                        // reported if the attempt is already stopping.
                        if (!lifetime.IsCancellationRequested)
                        {
                            RecoveryChanged?.Invoke(new(RdpCapabilityState.Failed, 1, id, "RDP завершён из-за ошибки"));
                            lifetime.Cancel();
                        }
                    }
                }

                async Task WatchLoop()
                {
                    while (!lifetime.IsCancellationRequested)
                    {
                        // Polls every 500 ms. A session that disconnects or switches to another id
                        // or gateway cancels the attempt.
                        await Task.Delay(500, lifetime.Token);
                        try
                        {
                            AssertSession(sessionId, gatewayId);
                        }
                        catch (InvalidOperationException)
                        {
                            lifetime.Cancel();
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Cancelling before stopping the listener lets a pending accept fail with one
                    // of the exception types that are swallowed below.
                    lifetime.Cancel();
                    listener.Stop();
                    if (accepting is not null)
                    {
                        try
                        {
                            await accepting;
                        }
                        catch (Exception ex) when (ex is OperationCanceledException or SocketException
                            or ObjectDisposedException)
                        {
                        }
                    }
                    if (watching is not null)
                    {
                        try
                        {
                            await watching;
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    // Waiting for every handler ensures that each channel delete and slot release
                    // has finished before slots is disposed.
                    await Task.WhenAll(connections);
                }
                finally { slots.Dispose(); }
            }
        }
        finally { actionTrace?.Dispose(); }
    }

    /// <summary>
    /// Throws unless the current session is Connected and matches both the id and the gateway. The
    /// gateway is compared case-insensitively.
    /// </summary>
    private void AssertSession(Guid id, string gatewayId)
    {
        var session = _sessions.CurrentSession;
        if (session is null || session.State != SessionState.Connected || session.Id != id ||
            !string.Equals(session.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Сначала подключитесь к выбранному клиенту.");
    }

    /// <summary>
    /// Same test as AssertSession but without throwing. It decides whether Reconnecting is
    /// announced or the attempt fails.
    /// </summary>
    private bool IsSessionActive(Guid id, string gatewayId)
    {
        var session = _sessions.CurrentSession;
        return session is not null && session.State == SessionState.Connected && session.Id == id && string.Equals(session.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the exception and then its inner chain, and the first matching rule decides. Permanent
    /// device-authentication errors and HTTP 401/403 stop recovery. Socket, WebSocket, IO, timeout
    /// and other HTTP errors count as recoverable, as does a Win32Exception with the one listed
    /// native code. For example, an IOException wrapping a 401 is recoverable because the outer
    /// exception matches first.
    /// </summary>
    internal static bool IsRecoverableTransportFailure(Exception error)
    {
        for (var e = error; e is not null; e = e.InnerException)
        {
            if (e is DesktopDeviceAuthenticationException { Permanent: true }
                or HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden })
                return false;
            if (e is SocketException or System.Net.WebSockets.WebSocketException or IOException
                or TimeoutException or HttpRequestException) return true;
            if (e is System.ComponentModel.Win32Exception native && native.NativeErrorCode == unchecked((int)0x8009030F))
                return true;
        }
        return false;
    }
}
