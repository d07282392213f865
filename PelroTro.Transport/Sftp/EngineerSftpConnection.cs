/*
 * Runs an SFTP client over a WebSocket channel by bridging a one-shot loopback TCP listener to the
 * socket and pointing an SSH.NET SftpClient at that local port. StartAsync starts the bridge,
 * connects with a pinned host-key fingerprint, reads the resume capabilities, then starts a
 * watcher that polls the session check and the SSH connection. Operations go through
 * UseAsync/UseTransferAsync, which run one at a time, or UseReadOnlyAsync, which has its own lane.
 * Every failure, cancellation or disposal funnels into BeginClose, where only the first caller
 * tears down the transport and completes Closed. DisposeAsync tries an orderly close first, then
 * waits a bounded time for cleanup.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.Rdp;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace PelroTro.Transport.Sftp;

public sealed class EngineerSftpConnection : IAsyncDisposable
{
    /// <summary>
    /// Timeout applied to each SSH.NET request on the client; an expiry surfaces as
    /// SshOperationTimeoutException, which the operation paths treat as a connection failure.
    /// </summary>
    internal static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Lock that serialises the closing transition with installing _client and _tcp and creating
    /// the dispose task, so nothing gets installed once closing has begun.
    /// </summary>
    private readonly object _state = new();
    private readonly SftpTunnelApi _api;
    private readonly string _channelId;
    private readonly CancellationTokenSource _lifetime;
    private readonly ClientWebSocket _socket;
    private readonly Action _checkSession;
    private readonly ILogger? _logger;
    private readonly string? _sessionId;
    private readonly OperationTrace _trace;
    private readonly CancellationToken _lifetimeToken;
    /// <summary>
    /// Lane for mutating or transfer operations: at most one runs at a time, and an abandoned
    /// operation keeps holding it until it actually finishes.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Separate lane for navigation reads, so a listing can run alongside an operation from
    /// _operations but not alongside another listing.
    /// </summary>
    private readonly SemaphoreSlim _reads = new(1, 1);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed only by DisposeRequestedAsync; the bridge treats it as a request to finish the
    /// WebSocket in an orderly way rather than abort it.
    /// </summary>
    private readonly TaskCompletionSource _orderlyCloseRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Port 0 makes the OS pick a free loopback port, which StartAsync reads back and hands to the
    /// SSH client.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private SftpClient? _client;
    private TcpClient? _tcp;
    /// <summary>
    /// _cancellation starts as a completed task so cleanup can await it even when no close has
    /// stored the lifetime-cancel task.
    /// </summary>
    private Task? _bridge, _watch, _cancellation = Task.CompletedTask, _disposeTask;
    private int _disposed, _closing;
    /// <summary>
    /// Holds the first failure class that is not Unknown; later closes cannot overwrite it.
    /// </summary>
    private int _firstFailureClass = (int)ResilienceFailureClass.Unknown;
    /// <summary>
    /// User-facing text that BeginClose replaces with the reason for the close; IOExceptions thrown
    /// after close carry it.
    /// </summary>
    private string _closedMessage = "Файловое соединение закрыто. Подключитесь снова.";
    public string? FirstFailureEventId => _trace.FirstFailureEventId;
    public string PhysicalChannelId => _channelId;
    public bool SupportsDownloadResume { get; private set; }
    public bool SupportsUploadResume { get; private set; }

    internal EngineerSftpConnection(SftpTunnelApi api, string channelId, CancellationTokenSource lifetime, ClientWebSocket socket, Action checkSession, ILogger? logger = null, string? sessionId = null)
    {
        _api = api; _channelId = channelId; _lifetime = lifetime; _socket = socket; _checkSession = checkSession; _logger = logger; _lifetimeToken = lifetime.Token; _sessionId = sessionId;
        _trace = CreateTrace("sftp.master");
        _trace.Event("channel.opened");
    }
    /// <summary>
    /// Builds a trace tagged with this connection's session and channel ids; the resume generation
    /// is formatted with invariant culture, so 3 is written as "3" whatever the locale.
    /// </summary>
    public OperationTrace CreateTrace(string component, string? operationId = null, string? jobId = null, string? attemptId = null, string? actionId = null, string? actor = null, int? resumeGeneration = null) => new(_logger, component, operationId, _sessionId, _channelId, jobId, attemptId, actionId, actor, ResumeGenerationId: resumeGeneration?.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public Task Closed => _closed.Task;
    public string ClosedMessage => Volatile.Read(ref _closedMessage);
    public bool IsConnected
    {
        get
        {
            // Reports false once disposal or closing has started, or the lifetime is cancelled,
            // even if SSH.NET still thinks it is connected.
            if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _closing) != 0 || _lifetimeToken.IsCancellationRequested) return false;
            // Cleanup can dispose the client concurrently, so ObjectDisposedException is treated
            // as disconnected.
            try { return _client?.IsConnected ?? false; }
            catch (ObjectDisposedException) { return false; }
        }
    }
    internal CancellationToken LifetimeToken => _lifetimeToken;
    internal ResilienceFailureClass CurrentFailureClass => (ResilienceFailureClass)Volatile.Read(ref _firstFailureClass);
    internal async Task StartAsync(PrivateKeyFile privateKey, byte[] fingerprint, CancellationToken token)
    {
        // A backlog of one is enough because only the SSH client connects here, and the bridge
        // stops the listener after the first accept.
        _lifetimeToken.ThrowIfCancellationRequested(); _listener.Start(1); var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The bridge has to be accepting before the SSH connect below, because the SSH client
        // connects to this listener.
        _bridge = Task.Run(BridgeAsync);
        var info = new ConnectionInfo("127.0.0.1", port, "pelrotro", new PrivateKeyAuthenticationMethod("pelrotro", privateKey)) { Timeout = TimeSpan.FromSeconds(20) };
        var ssh = new SftpClient(info) { OperationTimeout = OperationTimeout, KeepAliveInterval = TimeSpan.FromSeconds(15) };
        bool hostKeyMismatch = false;
        // Trust is granted only when the SHA-256 of the received host key equals the expected
        // fingerprint, compared in constant time; a mismatch is remembered so the connect failure
        // can be reported as a key mismatch.
        ssh.HostKeyReceived += (_, e) => { e.CanTrust = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(e.HostKey), fingerprint); if (!e.CanTrust) hostKeyMismatch = true; };
        ssh.ErrorOccurred += OnSshError;
        // If a close already happened while the listener was being set up, the new client is
        // disposed instead of being installed into a closing connection.
        lock (_state)
        {
            if (_closing is not 0) { ssh.Dispose(); throw new IOException(ClosedMessage); }
            _client = ssh;
        }
        _trace.Stage("ssh.connect");
        // The catch converts the connect error only when the host-key handler flagged a mismatch;
        // every other connect failure propagates unchanged.
        try { await Task.Run(() => ssh.ConnectAsync(token), token).ConfigureAwait(false); }
        catch (Exception originalError) when (hostKeyMismatch)
        {
            throw new SftpHostKeyMismatchException("Ключ SFTP-клиента не совпал с ключом канала.", originalError);
        }
        _trace.Stage("ssh.ready");
        // Resume support is decided purely from the server identification string received during
        // the handshake.
        SupportsDownloadResume = SftpDownloadResumeProtocol.Supports(ssh.ConnectionInfo.ServerVersion);
        SupportsUploadResume = SftpUploadResumeProtocol.Supports(ssh.ConnectionInfo.ServerVersion);
        _trace.Event("capability.negotiated", new { Name = "sftp-download-resume-v1", Supported = SupportsDownloadResume, Direction = "download", Source = "SSH_SERVER_IDENTIFICATION" });
        _trace.Event("capability.negotiated", new { Name = "sftp-upload-resume-v1", Supported = SupportsUploadResume, Direction = "upload", Source = "SSH_SERVER_IDENTIFICATION" });
        _lifetimeToken.ThrowIfCancellationRequested();
        // The session check runs once before the watcher starts, so a session that is already gone
        // fails StartAsync itself.
        _checkSession();
        _watch = Task.Run(WatchAsync);
    }
    /// <summary>
    /// Accepts exactly one loopback connection and pumps it to the WebSocket until either side
    /// ends. Whatever happens, the finally block requests a close; because BeginClose lets only its
    /// first caller act, a graceful_complete or transport_error recorded earlier keeps its reason.
    /// </summary>
    private async Task BridgeAsync()
    {
        try
        {
            using var tcp = await _listener.AcceptTcpClientAsync(_lifetimeToken).ConfigureAwait(false);
            lock (_state)
            {
                // If closing started while accept was pending, the accepted socket is disposed by
                // the using and never bridged.
                if (_closing is not 0) return;
                _tcp = tcp;
            }
            _listener.Stop();
            tcp.NoDelay = true;
            await RdpStreamBridge.RunAsync(tcp.GetStream(), _socket, _lifetimeToken, trace: _trace, localEofInitiator: RdpStreamBridge.CloseInitiator.Unknown, cancellationInitiator: RdpStreamBridge.CloseInitiator.LocalDispose, orderlyCloseRequested: _orderlyCloseRequested.Task).ConfigureAwait(false);
            // The bridge ending after DisposeRequestedAsync asked for an orderly close counts as a
            // graceful completion, so the socket is not aborted.
            if (_orderlyCloseRequested.Task.IsCompletedSuccessfully)
                BeginClose("graceful_complete", "Файловое соединение штатно закрыто.");
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Cancellation from the lifetime token is swallowed above, so only real transport
            // errors reach this close.
            BeginClose("transport_error", "Связь при передаче файлов прервалась. Подключитесь снова.", error);
        }
        finally { BeginClose("transport_closed", "Канал передачи файлов закрыт. Подключитесь снова."); }
    }

    /// <summary>
    /// Polls every 500 ms: calls the session check and then IsConnected, and stops quietly once
    /// disposal or closing has begun. An exception from the session check (other than lifetime
    /// cancellation) closes the channel as common_session_ended.
    /// </summary>
    private async Task WatchAsync()
    {
        try
        {
            while (!_lifetimeToken.IsCancellationRequested)
            {
                await Task.Delay(500, _lifetimeToken).ConfigureAwait(false);
                // The shutdown check is repeated around the session check so that a close started
                // meanwhile is not misreported as a session end or disconnect.
                if (IsExpectedShutdown) break;
                _checkSession();
                if (IsExpectedShutdown) break;
                if (!IsConnected) { BeginClose("ssh_disconnected", "Файловое соединение прервалось. Подключитесь снова."); return; }
            }
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested) { }
        catch (Exception error)
        {
            if (!IsExpectedShutdown)
                BeginClose("common_session_ended", "Подключение к клиенту завершено. Сначала подключитесь к клиенту снова.", error);
        }
    }

    /// <summary>
    /// True only when the connection is neither disposed nor closing; IsExpectedShutdown is its
    /// negation.
    /// </summary>
    internal static bool ShouldWatchConnection(bool disposed, bool closing) =>
        !disposed && !closing;
    private bool IsExpectedShutdown =>
        !ShouldWatchConnection(Volatile.Read(ref _disposed) != 0, Volatile.Read(ref _closing) != 0);

    private void OnSshError(object? sender, ExceptionEventArgs error)
    {
        BeginClose("ssh_error", "Файловое соединение прервалось. Подключитесь снова.", error.Exception);
    }
    /// <summary>
    /// Single teardown path. The failure class is recorded first and outside the lock, so even a
    /// late caller can fill it if it is still Unknown. Only the caller that flips _closing does the
    /// rest: it records trace events, sets the message, cancels the lifetime, aborts the socket,
    /// stops the listener, disposes the TCP client, logs, and completes Closed.
    /// </summary>
    private void BeginClose(string reason, string message, Exception? error = null)
    {
        var failureClass = ClassifyFailure(reason, error);
        // Writes only while the stored class is still Unknown, which makes the first meaningful
        // classification stick.
        Interlocked.CompareExchange(ref _firstFailureClass, (int)failureClass, (int)ResilienceFailureClass.Unknown);
        lock (_state)
        {
            if (_closing is not 0) return;
            if (error is not null) _trace.Fail(error);
            _trace.Event("sftp.terminal.transition", new { Reason = reason, Origin = error is null ? "LOCAL_INITIATED" : "REMOTE_OBSERVED", CauseEventId = _trace.FirstFailureEventId, Error = error is null ? null : OperationTrace.ExceptionDetails(error) });
            Volatile.Write(ref _closing, 1);
            Volatile.Write(ref _closedMessage, message);
            _trace.Event("cancellation.requested", new { Origin = error is null ? "LOCAL_INITIATED" : "SECONDARY_CLEANUP", Scope = "PHYSICAL_CHANNEL_OWNER", CauseEventId = _trace.FirstFailureEventId });
            // CancelAsync runs the lifetime callbacks off this thread while the lock is held; its
            // task is kept so cleanup can await it.
            _cancellation = _lifetime.CancelAsync();
            _trace.Event("channel.lifetime.cancelled", new { Origin = error is null ? "LOCAL_INITIATED" : "SECONDARY_CLEANUP", Scope = "PHYSICAL_CHANNEL_OWNER", CauseEventId = _trace.FirstFailureEventId });
        }
        _trace.Event("local.dispose.initiated", new { Origin = error is null ? "LOCAL_INITIATED" : "SECONDARY_CLEANUP", Objects = "websocket,loopback-tcp", CauseEventId = _trace.FirstFailureEventId });
        var orderly = reason == "graceful_complete";
        // An orderly close leaves the WebSocket to the bridge's own close handshake; every other
        // reason aborts it at once.
        if (!orderly) try { _socket.Abort(); } catch (ObjectDisposedException) { }
        try { _listener.Stop(); } catch (SocketException) { }
        // Exchange makes the TCP client disposal happen at most once even if the bridge races with
        // this close.
        Interlocked.Exchange(ref _tcp, null)?.Dispose();
        var (origin, shutdown) = ClassifyClose(reason, error);
        var terminalInitiator = reason == "operation_cancelled" ? "USER_WINDOW" : reason == "graceful_complete" ? "LOCAL_DISPOSE" : reason == "common_session_ended" ? "SESSION_LIFETIME" : error is not null ? "TRANSPORT_ERROR_CLEANUP" : "UNKNOWN";
        _trace.LifecycleEvent("channel.closed", ResilienceTelemetry.ToWire(CurrentFailureClass), CurrentFailureClass == ResilienceFailureClass.GracefulCommonSessionEnd ? "SESSION_END" : CurrentFailureClass == ResilienceFailureClass.UserCancel ? "USER_CANCEL" : CurrentFailureClass == ResilienceFailureClass.GracefulLocalDispose ? "LOCAL_DISPOSE" : error is not null ? "TRANSPORT_HARD_CLOSE" : "UNKNOWN", origin, new { Reason = reason, Origin = origin, Shutdown = shutdown, TerminalInitiator = terminalInitiator, ProtocolFinalize = orderly });
        _trace.Dispose();
        if (error is null) _logger?.LogInformation("SFTP connection closed. ChannelId={ChannelId}; Reason={Reason}", _channelId, reason);
        else _logger?.LogWarning(error, "SFTP connection failed. ChannelId={ChannelId}; Reason={Reason}", _channelId, reason);
        // Closed completes only after the trace is disposed and the log is written.
        _closed.TrySetResult();
    }
    /// <summary>
    /// Only the exact SshException type counts, not its subclasses; the other listed types match
    /// including subclasses.
    /// </summary>
    internal static bool IsConnectionFailure(Exception error) =>
        error is SshConnectionException or SshOperationTimeoutException or SocketException or WebSocketException ||
        error.GetType() == typeof(SshException);
    /// <summary>
    /// Maps a close reason to a failure class. Transport-type reasons whose error classifies as
    /// Unknown become RemoteObservedError; unlisted reasons such as browse_transport_error take
    /// whatever the error classifies as, including Unknown.
    /// </summary>
    private static ResilienceFailureClass ClassifyFailure(string reason, Exception? error) => reason switch
    {
        "common_session_ended" => ResilienceFailureClass.GracefulCommonSessionEnd,
        "disposed" or "graceful_complete" => ResilienceFailureClass.GracefulLocalDispose,
        "operation_cancelled" => ResilienceFailureClass.UserCancel,
        "ssh_disconnected" or "transport_closed" or "transport_error" or "ssh_error" or "upload_handle_cleanup_required" or "cancel_cleanup_transport_error" or "operation_transport_error" =>
            ResilienceTelemetry.Classify(error) == ResilienceFailureClass.Unknown ? ResilienceFailureClass.RemoteObservedError : ResilienceTelemetry.Classify(error),
        _ => ResilienceTelemetry.Classify(error)
    };

    /// <summary>
    /// Closes the whole channel rather than retrying on it.
    /// </summary>
    internal void AbortFailedUpload(Exception error)
    {
        BeginClose("upload_handle_cleanup_required", "Передача прервана. Для продолжения подключитесь к файлам снова.", error);
    }

    /// <summary>
    /// Returns the origin and shutdown kind for the closed event. Named reasons map directly. With
    /// no error, transport_closed gives ("UNKNOWN","UNKNOWN") and anything else
    /// ("LOCAL_DISPOSE","ABORT"). Otherwise the exception chain is searched from the outside in,
    /// and the first match wins: an IOException wrapping a SocketException with ConnectionReset
    /// yields ("TRANSPORT_ERROR","RESET").
    /// </summary>
    internal static (string Origin, string Shutdown) ClassifyClose(string reason, Exception? error)
    {
        if (reason == "common_session_ended") return ("LOCAL_SESSION_END", "ABORT");
        if (reason == "graceful_complete") return ("LOCAL_DISPOSE", "ORDERLY");
        if (reason == "disposed") return ("LOCAL_DISPOSE", "ABORT");
        if (reason == "operation_cancelled") return ("LOCAL_USER", "ABORT");
        if (error is null) return ((reason == "transport_closed" ? "UNKNOWN" : "LOCAL_DISPOSE", reason == "transport_closed" ? "UNKNOWN" : "ABORT"));
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == unchecked((int)0x8009030F)) return ("TRANSPORT_ERROR", "TLS_FAILURE");
            if (current is SocketException socket && socket.SocketErrorCode == SocketError.ConnectionReset) return ("TRANSPORT_ERROR", "RESET");
            if (current is WebSocketException) return ("TRANSPORT_ERROR", "WEBSOCKET_PROTOCOL_FAILURE");
        }
        return ("TRANSPORT_ERROR", "UNKNOWN");
    }
    /// <summary>
    /// Short-operation entry point: after a user cancel it waits up to 250 ms for the abandoned
    /// operation before judging the channel unusable.
    /// </summary>
    public Task<T> UseAsync<T>(Func<SftpClient, CancellationToken, Task<T>> action, CancellationToken token)
        => UseCoreAsync(action, token, TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Transfer entry point: allows 3 s for a cancelled transfer to wind down before the channel is
    /// closed.
    /// </summary>
    internal Task<T> UseTransferAsync<T>(Func<SftpClient, CancellationToken, Task<T>> action, CancellationToken token)
        => UseCoreAsync(action, token, TimeSpan.FromSeconds(3));
    /// <summary>
    /// Runs one action on the shared client inside the _operations lane, with a token linked to
    /// both the caller and the channel lifetime. Cancellation returns to the caller immediately,
    /// while the action itself may still be running on the thread pool; in that case the lane is
    /// released only when the action finishes.
    /// </summary>
    private async Task<T> UseCoreAsync<T>(Func<SftpClient, CancellationToken, Task<T>> action, CancellationToken token, TimeSpan cancelGrace)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetimeToken);
        var operationToken = linked.Token;
        var ownsOperation = false;
        Task<T>? operation = null;
        try
        {
            // If the wait for the lane is cancelled, ownsOperation stays false, so the finally
            // block does not release a slot it never took.
            await _operations.WaitAsync(operationToken).ConfigureAwait(false);
            ownsOperation = true;
            try { _checkSession(); }
            catch (Exception error)
            {
                BeginClose("common_session_ended", "Подключение к клиенту завершено. Сначала подключитесь к клиенту снова.", error);
                throw;
            }
            // An Unknown class is reported as RemoteObservedError so callers always get a concrete
            // reason.
            if (!IsConnected) throw new SftpChannelLifetimeException(_channelId, CurrentFailureClass == ResilienceFailureClass.Unknown ? ResilienceFailureClass.RemoteObservedError : CurrentFailureClass);
            var client = _client!;
            // Started with CancellationToken.None so the task always exists and can be awaited
            // later; the action sees the linked token and checks it first.
            operation = Task.Run(() => { operationToken.ThrowIfCancellationRequested(); return action(client, operationToken); }, CancellationToken.None);
            // WaitAsync returns on cancellation without stopping the action, which is why
            // operation may still be running in the catch and finally blocks.
            return await operation.WaitAsync(operationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException error) when (linked.IsCancellationRequested)
        {
            // Decides whether the caller's own token, rather than the channel lifetime, caused the
            // cancel.
            var localUserCancel = SftpCancellationClassifier.Classify(token, _lifetimeToken) == SftpCancellationOrigin.UserCancel;
            var channelCancelled = _lifetimeToken.IsCancellationRequested;
            var failureClass = CurrentFailureClass == ResilienceFailureClass.Unknown && channelCancelled ? ResilienceFailureClass.RemoteObservedError : CurrentFailureClass;
            _trace.Cancelled(
                error,
                localUserCancel ? ResilienceFailureClass.UserCancel : failureClass,
                new CancellationSignal("USER_WINDOW", token, false),
                new CancellationSignal("PHYSICAL_CHANNEL_LIFETIME", _lifetimeToken, false));
            if (localUserCancel)
            {
                // The grace wait only makes sense while the channel is still alive and the action
                // actually started.
                if (!channelCancelled && operation is not null)
                {
                    try
                    {
                        // The outcome of this wait is judged by the checks below, so cancellation
                        // and timeout are both ignored here.
                        await operation.WaitAsync(cancelGrace).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    catch (TimeoutException) { }
                    catch (Exception cleanupError)
                    {
                        if (IsConnectionFailure(cleanupError))
                        {
                            BeginClose("cancel_cleanup_transport_error", "Передача отменена. Подключитесь к файлам снова.", cleanupError);
                        }
                        else
                        {
                            _logger?.LogDebug(cleanupError, "SFTP cancelled operation cleanup failed: {ChannelId}", _channelId);
                        }
                    }
                    // An action still running after the grace period, or a connection lost
                    // meanwhile, leaves the client in an unknown state, so the channel is closed
                    // instead of being reused.
                    if (!operation.IsCompleted || !IsConnected) BeginClose("operation_cancelled", "Передача отменена. Для продолжения подключитесь к файлам снова.");
                }
                throw;
            }
            // A cancel caused by the channel lifetime is turned into SftpChannelLifetimeException,
            // carrying the recorded failure class.
            if (channelCancelled)
            {
                _trace.Event("operation.channel-lifetime-cancelled", new { Origin = "CHANNEL_LIFETIME_CANCEL", FailureClass = ResilienceTelemetry.ToWire(failureClass), CauseEventId = _trace.FirstFailureEventId });
                throw new SftpChannelLifetimeException(_channelId, failureClass, error);
            }
            throw;
        }
        catch (Exception error) when (IsConnectionFailure(error))
        {
            // A timeout gets a 'client not responding' message; every other connection failure
            // gets the generic 'link lost' one.
            BeginClose("operation_transport_error", error is SshOperationTimeoutException ? "Клиент долго не отвечает при передаче файлов. Подключитесь снова." : "Связь при передаче файлов прервалась. Подключитесь снова.", error);
            throw new IOException(ClosedMessage, error);
        }
        finally { if (ownsOperation) { if (operation is not null && !operation.IsCompleted) ReleaseAfterOperationAsync(operation); else _operations.Release(); } }
    }
    /// <summary>
    /// Keeps the operation lane held until an abandoned action finishes, so the next operation
    /// never shares the client with it; its late result or error is only logged.
    /// </summary>
    private async Task ReleaseAfterOperationAsync(Task operation)
    {
        try { await operation.ConfigureAwait(false); }
        catch (Exception error) { _logger?.LogDebug(error, "SFTP operation finished after cancellation: {ChannelId}", _channelId); }
        finally { _operations.Release(); }
    }
    /// <summary>
    /// Navigation variant: the action runs under the channel lifetime only, so a caller cancel
    /// abandons the wait but not the read. If the read is abandoned, the _reads lane is released
    /// only after it completes.
    /// </summary>
    internal async Task<T> UseReadOnlyAsync<T>(Func<SftpClient, CancellationToken, Task<T>> action, CancellationToken token)
    {
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetimeToken);
        // A cancel while waiting here throws before the try block, so no lane release is
        // attempted.
        await _reads.WaitAsync(waiting.Token).ConfigureAwait(false);
        Task<T>? operation = null;
        try
        {
            try { _checkSession(); }
            catch (Exception error)
            {
                BeginClose("common_session_ended", "Подключение к клиенту завершено. Сначала подключитесь к клиенту снова.", error);
                throw;
            }
            // Unlike UseCoreAsync, a disconnected channel surfaces here as a plain IOException
            // with the close message.
            if (!IsConnected) throw new IOException(ClosedMessage);
            var client = _client!;
            // Navigation is read-only. If the user leaves the page, keep reading only this ignored
            // result; the SFTP channel stays usable for later navigation and uploads.
            operation = Task.Run(() => action(client, _lifetimeToken), CancellationToken.None);
            return await operation.WaitAsync(waiting.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (IsConnectionFailure(error))
        {
            BeginClose("browse_transport_error", "Связь с файлами клиента прервалась. Подключитесь снова.", error);
            throw new IOException(ClosedMessage, error);
        }
        finally
        {
            // An abandoned read keeps the lane until it ends, so reads never overlap on the
            // client.
            if (operation is null || operation.IsCompleted) _reads.Release();
            else ReleaseReadAfterOperationAsync(operation);
        }
    }
    /// <summary>
    /// Awaits an abandoned read: a connection failure there still closes the channel, and any other
    /// error is only logged before the lane is released.
    /// </summary>
    private async Task ReleaseReadAfterOperationAsync(Task operation)
    {
        try { await operation.ConfigureAwait(false); }
        catch (Exception error)
        {
            if (IsConnectionFailure(error))
            {
                BeginClose("browse_transport_error", "Связь с файлами клиента прервалась. Подключитесь снова.", error);
                return;
            }
            _logger?.LogDebug(error, "SFTP abandoned navigation finished: {ChannelId}", _channelId);
        }
        finally { _reads.Release(); }
    }
    /// <summary>
    /// Lists a directory on the read lane and returns directories first, then names ordered
    /// case-insensitively by the current culture; for example, a directory "A" with files "b.txt"
    /// and "a.txt" gives A, a.txt, b.txt.
    /// </summary>
    public Task<IReadOnlyList<SftpFileEntry>> ListAsync(string path, CancellationToken token) => UseReadOnlyAsync<IReadOnlyList<SftpFileEntry>>(async (client, ct) =>
    {
        var normalized = SftpPaths.Normalize(path);
        var result = new List<SftpFileEntry>();
        await foreach (var file in client.ListDirectoryAsync(normalized, ct))
        {
            // Dot entries and symbolic links are never returned.
            if (file.Name is "." or ".." || file.IsSymbolicLink) continue;
            SftpPaths.ValidateName(file.Name);
            // The 100,000-entry limit aborts the whole listing instead of truncating it.
            if (result.Count >= 100_000) throw new IOException("Слишком много файлов в одной папке.");
            result.Add(new(file.Name, SftpPaths.Join(normalized, file.Name), file.IsDirectory, file.Length, file.LastWriteTimeUtc));
        }
        return result.OrderByDescending(static x => x.IsDirectory).ThenBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }, token);
    /// <summary>
    /// Creates parent/name through the short-operation lane and returns true once the server
    /// accepts it.
    /// </summary>
    public Task<bool> CreateDirectoryAsync(string parent, string name, CancellationToken token) => UseAsync(async (client, ct) =>
    {
        var path = SftpPaths.Join(parent, name); await client.CreateDirectoryAsync(path, ct); return true;
    }, token);
    /// <summary>
    /// The lock ensures repeated or concurrent calls all get the same disposal task, and Task.Run
    /// keeps the caller from running teardown synchronously.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_state)
        {
            return new ValueTask(_disposeTask ??= Task.Run(DisposeRequestedAsync));
        }
    }
    /// <summary>
    /// Marks the connection disposed, tries an orderly close when the channel is idle, falls back
    /// to a "disposed" close if nothing has closed it yet, then runs bounded cleanup.
    /// </summary>
    private async Task DisposeRequestedAsync()
    {
        Interlocked.Exchange(ref _disposed, 1);
        // An orderly close is attempted only when neither lane is currently held, the lifetime is
        // intact, the socket is open, and the bridge was started.
        if (_operations.CurrentCount > 0 && _reads.CurrentCount > 0 && !_lifetimeToken.IsCancellationRequested && _socket.State == WebSocketState.Open && _bridge is not null)
        {
            _trace.Event("successful-feature-close.requested", new { Origin = "LOCAL_INITIATED", CloseCode = 1000, Orderly = true });
            _orderlyCloseRequested.TrySetResult();
            try { await _bridge.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException) { _trace.Event("successful-feature-close.timeout", new { TimeoutMs = 2000 }); }
            catch (Exception error) { _trace.Event("successful-feature-close.failed", new { Error = OperationTrace.ExceptionDetails(error) }); }
        }
        // If the orderly path or any earlier failure already closed the channel, this call is
        // skipped.
        if (Volatile.Read(ref _closing).Equals(0)) BeginClose("disposed", "Окно передачи файлов закрыто.");
        await DisposeCoreAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// Waits at most 4 s for cleanup; past that, disposal returns and the remaining cleanup keeps
    /// running, with its errors observed and logged.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        var cleanup = CompleteCleanupAsync();
        // Do not report successful disposal until cleanup has completed its own short,
        // already-bounded waits.
        try { await cleanup.WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            _logger?.LogWarning("SFTP background cleanup exceeded its wait budget: {ChannelId}", _channelId);
            _ = ObserveCleanupAsync(cleanup);
        }
        catch (Exception error) { _logger?.LogDebug(error, "SFTP cleanup failed: {ChannelId}", _channelId); }
    }
    /// <summary>
    /// Disposes the SSH client, deletes the server-side channel, and waits for the bridge, watcher
    /// and lifetime cancel; the socket and lifetime source are disposed only after all of these
    /// finish or fail.
    /// </summary>
    private async Task CompleteCleanupAsync()
    {
        var sshCleanup = Task.Run(async () =>
        {
            // Do not wait forever for SemaphoreSlim during exit.
            var acquired = false;
            try
            {
                // Waits up to 1 s for the operation lane so a running operation is not disposed
                // mid-call, but disposes the client whether or not the lane was obtained.
                acquired = await _operations.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                try { Interlocked.Exchange(ref _client, null)?.Dispose(); }
                catch (Exception error) { _logger?.LogDebug(error, "SFTP SSH cleanup failed: {ChannelId}", _channelId); }
            }
            finally { if (acquired) _operations.Release(); }
        });
        // Started before the wait below so the channel delete runs in parallel with SSH teardown.
        var deleteCleanup = DeleteChannelAsync();
        try
        {
            await Task.WhenAll(sshCleanup, deleteCleanup, _bridge ?? Task.CompletedTask, _watch ?? Task.CompletedTask, _cancellation).ConfigureAwait(false);
        }
        finally { _socket.Dispose(); _lifetime.Dispose(); }
    }
    /// <summary>
    /// Asks the tunnel API to delete the channel under a 3 s timeout; any failure is only logged,
    /// so disposal cannot fail here.
    /// </summary>
    private async Task DeleteChannelAsync()
    {
        try { using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3)); await _api.DeleteAsync(_channelId, cleanup.Token).ConfigureAwait(false); }
        catch (Exception error) { _logger?.LogDebug(error, "SFTP channel cleanup failed: {ChannelId}", _channelId); }
    }
    /// <summary>
    /// Keeps an overrunning cleanup task observed so its eventual exception is logged rather than
    /// left unobserved.
    /// </summary>
    private async Task ObserveCleanupAsync(Task cleanup)
    {
        try { await cleanup.ConfigureAwait(false); }
        catch (Exception error) { _logger?.LogDebug(error, "SFTP delayed cleanup failed: {ChannelId}", _channelId); }
    }
}
