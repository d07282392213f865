/*
 * Relays bytes in both directions between a local stream and a WebSocket, then decides how the
 * bridge ended and reports that through trace events and through the exception it throws. RunAsync
 * starts SendAsync (stream to socket) and ReceiveAsync (socket to stream) at the same time, and
 * whichever finishes first gives the primary stop. Both loops read with a shared linked "upstream"
 * token but write with the caller's token. Cancelling only upstream therefore ends a pending read
 * as an Orderly stop rather than an error. After the first stop, RunAsync cancels upstream and
 * waits up to CloseTimeout for the other loop. It then uses the caller's cancellation observation
 * to return quietly, throw OperationCanceledException, or throw an AuthenticationException, an
 * IOException or the underlying transport exception.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelroTro.Diagnostics.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DiagnosticsOperationTrace = PelroTro.Diagnostics.Diagnostics.OperationTrace;

namespace PelroTro.Transport.Rdp;

public static class RdpStreamBridge
{
    /// <summary>
    /// Serves as both the read buffer size in each loop and the largest reassembled WebSocket
    /// message ReceiveAsync accepts (32768 bytes).
    /// </summary>
    public const int FrameSize = 32 * 1024;
    /// <summary>
    /// Limits how long RunAsync waits for the second loop after it cancels the upstream token.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(1);
    public enum CloseInitiator { LocalUser, LocalDispose, LocalSessionEnd, ServerRevoke, RemotePeer, TransportError, Unknown }
    public enum CloseMode { Orderly, Abort, Reset, TlsFailure, WebSocketProtocolFailure, Unknown }
    /// <summary>
    /// Supplied lazily through the cancellationObservation callback, which RunAsync may invoke
    /// several times. A FailureClass of RevokeOrdered or TransferHandoff makes a cancellation end
    /// silently instead of being rethrown.
    /// </summary>
    public sealed record CancellationObservation(
        ResilienceFailureClass FailureClass,
        string? CancelSource,
        string? CancelReason,
        CloseInitiator Initiator);
    /// <summary>
    /// Result of one relay loop. In the loops it is always Orderly, because their failures are
    /// thrown. ClassifyException produces the non-orderly modes.
    /// </summary>
    internal sealed record BridgeStop(
        CloseInitiator Initiator,
        CloseMode Mode,
        string Stage,
        Exception? Error = null);

    /// <summary>
    /// Completes normally only for an orderly end without error, or for a cancellation whose
    /// observation is RevokeOrdered or TransferHandoff. Every other ending throws.
    /// </summary>
    public static async Task RunAsync(Stream stream, WebSocket socket, CancellationToken token, DiagnosticsOperationTrace? trace = null, CloseInitiator localEofInitiator = CloseInitiator.LocalUser, CloseInitiator cancellationInitiator = CloseInitiator.LocalSessionEnd, Func<CancellationObservation>? cancellationObservation = null, bool emitCloseAttribution = false, Task? orderlyCloseRequested = null, Action? firstPeerPayloadWritten = null)
    {
        // With a non-cancellable caller token, a standalone source is used, so upstream can still
        // be cancelled locally at cleanup.
        using var upstream = token.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(token) : new CancellationTokenSource();
        var send = SendAsync(stream, socket, token, upstream.Token, trace, localEofInitiator, emitCloseAttribution);
        var receive = ReceiveAsync(stream, socket, token, upstream.Token, trace, emitCloseAttribution, firstPeerPayloadWritten);
        // The first loop to finish, by value or by exception, decides the primary stop.
        var firstTask = await Task.WhenAny(send, receive).ConfigureAwait(false);
        BridgeStop stop;
        // Awaiting the first task rethrows its exception into the catches below. The optional
        // orderlyCloseRequested task is also awaited inside this try, so its failure is classified
        // the same way.
        try { stop = await firstTask.ConfigureAwait(false); if (orderlyCloseRequested is not null) await orderlyCloseRequested.ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // With no callback, the failure class defaults to Cancellation, which takes the
            // hard-cancel trace path and then rethrows.
            var observation = cancellationObservation?.Invoke();
            var cancellationClass = observation?.FailureClass ?? ResilienceFailureClass.Cancellation;
            var stage = send == firstTask ? "bridge.send" : "bridge.receive";
            if (cancellationClass is ResilienceFailureClass.Success or ResilienceFailureClass.Cancellation)
            {
                trace?.Event("bridge.cancel.hard", new { outcome = "hard_cancelled", resilienceClass = cancellationClass.ToResponsibilityWireValue(), cancelSource = observation?.CancelSource ?? "local-token", cancelReason = observation?.CancelReason ?? "Application cancellation", initiator = (observation?.Initiator ?? cancellationInitiator).ToResponsibilityWireValue(), terminatesSession = cancellationClass != ResilienceFailureClass.RevokeOrdered && cancellationClass != ResilienceFailureClass.TransferHandoff, trafficObserved = false, stage });
                if (emitCloseAttribution && cancellationClass is not (ResilienceFailureClass.RevokeOrdered or ResilienceFailureClass.TransferHandoff))
                    trace?.Event("bridge.termination.attribution", new { summary = ToWire(cancellationInitiator), canonicalReason = "SESSION_ENDED", traffic = "NOT_OBSERVED", wireCloseMode = "UNVERIFIED", explanation = "Local cancellation ended the RDP bridge; local dispose and local end-session both use SESSION_ENDED (controlCloseObserved=NO)." });
            }
            // A revoke or handoff ends the bridge without an exception, so the caller does not see
            // it as a failure.
            if (cancellationClass is ResilienceFailureClass.RevokeOrdered or ResilienceFailureClass.TransferHandoff) return;
            throw;
        }
        catch (Exception error)
        {
            // ClassifyException never yields Orderly, so a faulted first loop always reaches the
            // non-orderly handling later on.
            stop = ClassifyException(error);
        }
        // Covers a loop that returned normally while the caller's token was already cancelled.
        // This is treated as cancellation and not as a clean finish.
        if (stop.Mode is CloseMode.Orderly or CloseMode.Abort && token.IsCancellationRequested)
        {
            var observation = cancellationObservation?.Invoke();
            var cancellationClass = observation?.FailureClass ?? ResilienceFailureClass.Cancellation;
            if (cancellationClass is ResilienceFailureClass.Success or ResilienceFailureClass.Cancellation)
            {
                // Unknown comes from the upstream-only cancellation path in the loops, so the
                // configured cancellationInitiator is reported in its place.
                var stopInitiator = stop.Initiator == CloseInitiator.Unknown ? cancellationInitiator : stop.Initiator;
                trace?.Event("bridge.cancel.hard", new { outcome = "hard_cancelled", resilienceClass = cancellationClass.ToResponsibilityWireValue(), cancelSource = observation?.CancelSource ?? "local-token", cancelReason = observation?.CancelReason ?? "Application cancellation", initiator = (observation?.Initiator ?? stopInitiator).ToResponsibilityWireValue(), terminatesSession = cancellationClass != ResilienceFailureClass.RevokeOrdered && cancellationClass != ResilienceFailureClass.TransferHandoff, trafficObserved = false, stage = stop.Stage });
                if (emitCloseAttribution && cancellationClass is not (ResilienceFailureClass.RevokeOrdered or ResilienceFailureClass.TransferHandoff))
                    trace?.Event("bridge.termination.attribution", new { summary = ToWire(stopInitiator), canonicalReason = "SESSION_ENDED", traffic = "NOT_OBSERVED", wireCloseMode = "UNVERIFIED", explanation = "Local cancellation ended the RDP bridge; local dispose and local end-session both use SESSION_ENDED (controlCloseObserved=NO)." });
            }
            if (cancellationClass is ResilienceFailureClass.RevokeOrdered or ResilienceFailureClass.TransferHandoff) return;
            throw new OperationCanceledException(token);
        }
        // Cancelling upstream makes the other loop's pending read throw
        // OperationCanceledException, which that loop turns into an Orderly stop with an Unknown
        // initiator. Writes keep the caller's token and are not interrupted.
        upstream.Cancel();
        // The WaitAsync below is bounded by this one-second token, so it ends in
        // OperationCanceledException if a loop hangs.
        using var cleanup = new CancellationTokenSource(CloseTimeout);
        RdpStreamBridge.BridgeStop[] closed;
        // Only the count and the single non-orderly entry of the results are used later, so the
        // array order does not change the outcome. A faulted loop rethrows here, including the
        // first task's already classified exception.
        try { closed = await Task.WhenAll((await Task.WhenAny(send, Task.FromResult(stop))) == send ? new[] { send, receive } : new Task<RdpStreamBridge.BridgeStop>[] { receive, send }).WaitAsync(cleanup.Token).ConfigureAwait(false); }
        catch (Exception cleanupError) when ((stop.Mode == CloseMode.Abort && stop.Initiator == CloseInitiator.LocalUser && cleanupError is OperationCanceledException or SocketException or IOException or WebSocketException or ObjectDisposedException or AuthenticationException or TaskCanceledException or TimeoutException or HttpRequestException) || (stop.Mode == CloseMode.Abort && stop.Initiator == CloseInitiator.RemotePeer && cleanupError is OperationCanceledException or SocketException or IOException or WebSocketException or ObjectDisposedException or TaskCanceledException or TimeoutException or HttpRequestException))
        {
            // The exception is absorbed only when stop is an Abort by LocalUser or RemotePeer and
            // the error is one of the listed types. Otherwise it leaves RunAsync as thrown.
            closed = [stop];
        }
        // Example: send returned tcp.eof as Orderly and receive returned Orderly after the
        // upstream cancel, so the count is 0 and stop is kept. In the fallback, closed holds only
        // stop, so the count is 0 or 1.
        stop = closed.Count(value => value.Mode != CloseMode.Orderly) switch
        {
            0 => stop,
            2 => throw new InvalidOperationException("RDP двунаправленный поток завершился с ошибкой."),
            _ => closed.Single(value => value.Mode != CloseMode.Orderly)
        };
        // Wrapping in an IOException named after the stage keeps TLS and reset detection, because
        // ClassifyException walks inner exceptions. A WebSocketProtocolFailure is reclassified as
        // Unknown with stage "transport", because the outer exception is no longer a
        // WebSocketException.
        var principal = stop.Error is null ? stop : ClassifyException(new IOException(stop.Stage, stop.Error));
        // Keeps the original stop for cancellations, so it is not reported as an Unknown transport
        // failure.
        if (stop.Error is OperationCanceledException && (stop.Mode == CloseMode.Abort || token.IsCancellationRequested)) principal = stop;
        ResilienceFailureClass? principalCancellationClass = null;
        if (principal.Mode != CloseMode.Orderly)
        {
            var observation = cancellationObservation?.Invoke();
            var cancellationClass = observation?.FailureClass;
            principalCancellationClass = cancellationClass;
            // Server revokes and revoke or handoff observations are reported as preserved teardown
            // rather than as a transport close.
            var preservesTerminalOutcome = principal.Initiator == CloseInitiator.ServerRevoke
                || cancellationClass == ResilienceFailureClass.RevokeOrdered
                || cancellationClass == ResilienceFailureClass.TransferHandoff;
            // A remote-peer abort gets the controller-disconnect reason in both teardown events.
            if (principal.Mode == CloseMode.Abort && principal.Initiator == CloseInitiator.RemotePeer)
            {
                trace?.Event("bridge.teardown_complete", new { initiator = ToWire(principal.Initiator), canonicalReason = "REMOTE_CONTROLLER_DISCONNECTED", stage = principal.Stage });
                trace?.Event("transport.remote_abort", new { initiator = ToWire(principal.Initiator), closeMode = ToWire(principal.Mode), canonicalReason = "REMOTE_CONTROLLER_DISCONNECTED", responsibility = "remote_peer_control_loss", localUserClick = false, localSessionEnd = false, explicitProtocolCloseObserved = false, legacyCompatibility = false, stage = principal.Stage });
            }
            else if (preservesTerminalOutcome)
            {
                trace?.Event("bridge.teardown_observation_preserved", new { initiator = ToWire(principal.Initiator), closeMode = ToWire(principal.Mode), cancellationClass = cancellationClass?.ToResponsibilityWireValue(), stage = principal.Stage });
            }
            else
            {
                trace?.Event("bridge.classified_close", new { initiator = ToWire(principal.Initiator), closeMode = ToWire(principal.Mode), stage = principal.Stage });
            }
            trace?.Event("transport.close.classified", new { initiator = ToWire(principal.Initiator), mode = ToWire(principal.Mode), stage = principal.Stage, responsibility = preservesTerminalOutcome ? "terminal_teardown_preserved" : $"transport_{ToWire(principal.Initiator).ToLowerInvariant()}" });
        }

        // The tls.decrypt stage comes only from the Win32 branch of ClassifyException, so only
        // that case becomes an AuthenticationException.
        if (principal.Stage == "tls.decrypt")
            throw new AuthenticationException("TLS-сессия обнаружила повреждение защищённого потока.", principal.Error);
        // Takes the plain path when attribution is off, the close was orderly, or the observation
        // was a revoke or handoff. Here the exception is rethrown without summary wrapping.
        if (!emitCloseAttribution || principal.Mode == CloseMode.Orderly || principalCancellationClass is ResilienceFailureClass.RevokeOrdered or ResilienceFailureClass.TransferHandoff)
        {
            if (principal.Error is null) return;
            // Walks the chain from the outside in and throws the first listed type. After
            // reclassification, Error is the IOException wrapper, which matches first, so the
            // wrapper that carries the stage name is thrown.
            for (Exception? current = principal.Error; current is not null; current = current.InnerException)
                if (current is CryptographicException or WebSocketException or SocketException or IOException or ObjectDisposedException or OperationCanceledException) throw current;
            throw principal.Error;
        }
        var summary = ToWire(principal.Initiator);
        var reason = principal.Mode == CloseMode.Abort && principal.Initiator == CloseInitiator.RemotePeer ? "REMOTE_CONTROLLER_DISCONNECTED" : "SESSION_ENDED";
        // Checked in order: a NormalClosure status on the socket wins, then a cancellation error,
        // then any mode other than Abort or Reset counts as WS+TCP, and the rest is
        // TCP_ONLY_ABORT.
        var traffic = socket.CloseStatus == WebSocketCloseStatus.NormalClosure ? "WS:PEER_CLOSE+TCP" : principal.Error is OperationCanceledException ? "NOT_OBSERVED" : principal.Mode is not CloseMode.Abort and not CloseMode.Reset ? "WS+TCP" : "TCP_ONLY_ABORT";
        trace?.Event("bridge.termination.attribution", new { summary, canonicalReason = reason, traffic, wireCloseMode = principal.Mode is not CloseMode.Abort and not CloseMode.Reset ? "ORDERLY" : "ABORT", explanation = principal.Mode is not CloseMode.Abort and not CloseMode.Reset ? principal.Initiator == CloseInitiator.RemotePeer ? "WebSocket close frame is the controller peer-close signal (controlCloseObserved=YES)." : "Orderly TCP shutdown or WebSocket close frame is evidence (controlCloseObserved=YES)." : principal.Initiator == CloseInitiator.RemotePeer ? "Remote peer disconnect established the local remote-controller lost condition." : "Only local end/cancel/abort evidence established this local path (controlCloseObserved=NO)." });
        // When no callback is given, the null-conditional result matches "not Success and not
        // Cancellation", so any Abort emits this event.
        if (principal.Mode == CloseMode.Abort && cancellationObservation?.Invoke().FailureClass is not ResilienceFailureClass.Success and not ResilienceFailureClass.Cancellation)
        {
            trace?.Event("bridge.cancel.hard", new { outcome = "teardown_abort_no_cancellation", responsibility = summary, canonicalReason = reason, traffic = "NOT_OBSERVED", stage = principal.Stage });
        }
        // Every attributed non-orderly ending throws an IOException whose message is the initiator
        // wire name.
        throw new IOException(summary, principal.Error);
    }

    /// <summary>
    /// Forwards each chunk read from the stream as one complete binary WebSocket message. It
    /// returns on end of stream or on an upstream-only cancellation and throws on anything else.
    /// </summary>
    private static async Task<BridgeStop> SendAsync(Stream stream, WebSocket socket, CancellationToken token, CancellationToken upstreamToken, DiagnosticsOperationTrace? trace, CloseInitiator localEofInitiator, bool emitCloseAttribution)
    {
        var buffer = new byte[FrameSize];
        long bytes = 0, packets = 0; var last = Stopwatch.GetTimestamp();
        double sendWaitTotalMs = 0;
        double sendWaitMaxMs = 0;
        double sendWaitLastMs = 0;
        var stage = "tcp.read";
        DateTimeOffset? lastActivityUtc = null;
        try
        {
            while (true)
            {
                stage = "tcp.read";
                var count = await stream.ReadAsync(buffer.AsMemory(), upstreamToken).ConfigureAwait(false);
                // A zero-byte read is end of stream. The stop is Orderly and uses the
                // caller-chosen localEofInitiator.
                if (count == 0) { trace?.Event("bridge.tcp.eof"); if (emitCloseAttribution) trace?.Event("tcp.read.eof", new { initiator = "LOCAL_INITIATED", stage = "tcp.read", acknowledgment = (int?)null }); return new BridgeStop(localEofInitiator, CloseMode.Orderly, "tcp.eof"); }
                stage = "ws.send"; var sendWaitStarted = Stopwatch.GetTimestamp();
                // Sent with the caller's token and not upstream, so cleanup cancellation does not
                // cut off a message that is already being sent.
                await socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, token).ConfigureAwait(false);
                sendWaitLastMs = Stopwatch.GetElapsedTime(sendWaitStarted).TotalMilliseconds;
                sendWaitTotalMs += sendWaitLastMs;
                sendWaitMaxMs = Math.Max(sendWaitMaxMs, sendWaitLastMs);
                bytes += count; packets++;
                lastActivityUtc = DateTimeOffset.UtcNow;
                // Reports on the first packet and then at most every 10 seconds. The check runs
                // only after a send, so an idle link produces no progress events.
                if (packets == 1 || Stopwatch.GetElapsedTime(last).TotalSeconds >= 10)
                {
                    if (packets == 1) trace?.Succeeded("bridge.send");
                    trace?.Event("bridge.sent", new { bytes, packets, terminal = false, sendWaitLastMs, sendWaitTotalMs, sendWaitMaxMs });
                    last = Stopwatch.GetTimestamp();
                }
            }
        }
        catch (OperationCanceledException) when (upstreamToken.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // Only the local cleanup cancel reaches this path. It is reported as orderly so
            // RunAsync can tell it apart from the caller's cancellation.
            return new BridgeStop(CloseInitiator.Unknown, CloseMode.Orderly, stage);
        }
        catch (Exception error)
        {
            trace?.Stage(stage);
            // Failures after the caller's token is cancelled, and all cancellations, are not
            // recorded as the trace failure, so the first real fault stays the principal one.
            if (error is not OperationCanceledException && !token.IsCancellationRequested) trace?.Fail(error);
            // Marks write failures as secondary cleanup when the caller's token was already
            // cancelled, and otherwise as observed from the remote side.
            if (emitCloseAttribution && stage == "ws.send") trace?.Event("websocket.write.failure", new { initiator = token.IsCancellationRequested ? "SECONDARY_CLEANUP" : "REMOTE_OBSERVED", stage, secondary = token.IsCancellationRequested, principalEventId = trace.FirstFailureEventId, exception = DiagnosticsOperationTrace.ExceptionDetails(error) });
            trace?.Event("bridge.send.stopped", new { stage, outcome = "classified", secondary = token.IsCancellationRequested, principalEventId = trace.FirstFailureEventId, exception = DiagnosticsOperationTrace.ExceptionDetails(error) });
            throw;
        }
        finally
        {
            // Runs on every exit, so totals are traced even when the loop throws.
            trace?.Event("bridge.send.total", new { bytes, packets, truncated = true, lastActivityUtc, sendWaitLastMs, sendWaitTotalMs, sendWaitMaxMs });
        }
    }

    /// <summary>
    /// Writes each binary WebSocket fragment to the stream as it arrives. A received Close frame
    /// ends the loop as a RemotePeer Orderly stop.
    /// </summary>
    private static async Task<BridgeStop> ReceiveAsync(Stream stream, WebSocket socket, CancellationToken token, CancellationToken upstreamToken, DiagnosticsOperationTrace? trace, bool emitCloseAttribution, Action? firstPeerPayloadWritten)
    {
        var buffer = new byte[FrameSize]; int frameBytes = 0; long bytes = 0, packets = 0; var last = Stopwatch.GetTimestamp();
        var stage = "ws.receive";
        DateTimeOffset? lastActivityUtc = null;
        try
        {
            while (true)
            {
                stage = "ws.receive";
                var result = await socket.ReceiveAsync(buffer.AsMemory(), upstreamToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) { trace?.Event("bridge.ws.close", new { CloseStatus = (int?)socket.CloseStatus }); if (emitCloseAttribution) trace?.Event("websocket.close.received", new { initiator = "REMOTE_OBSERVED", acknowledgment = (int?)socket.CloseStatus, stage = "ws.receive" }); return new BridgeStop(CloseInitiator.RemotePeer, CloseMode.Orderly, "ws.close"); }
                // Text messages are rejected. frameBytes adds up fragments of one message, so
                // fragments of 20000 and 15000 bytes reach 35000, which exceeds 32768 and throws.
                if (result.MessageType != WebSocketMessageType.Binary || (frameBytes += result.Count) > FrameSize) throw new IOException("Некорректный пакет RDP.");
                // Resets the running message size only when the final fragment arrives.
                if (result.EndOfMessage) frameBytes = 0;
                stage = "tcp.write";
                // Empty fragments skip the write but still count as packets.
                if (result.Count > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, result.Count), token).ConfigureAwait(false);
                    // bytes still holds the previous total here, so the callback fires once, right
                    // after the first non-empty payload is written.
                    if (bytes == 0) firstPeerPayloadWritten?.Invoke();
                }
                bytes += result.Count; packets++;
                lastActivityUtc = DateTimeOffset.UtcNow;
                if (packets == 1 || Stopwatch.GetElapsedTime(last).TotalSeconds >= 10) { if (packets == 1) trace?.Succeeded("bridge.receive"); trace?.Event("bridge.received", new { bytes, packets, terminal = false }); last = Stopwatch.GetTimestamp(); }
            }
        }
        catch (OperationCanceledException) when (upstreamToken.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // Same upstream-only cancellation rule as in SendAsync, so the cleanup cancel of a
            // pending receive is reported as orderly.
            return new BridgeStop(CloseInitiator.Unknown, CloseMode.Orderly, stage);
        }
        catch (Exception error)
        {
            trace?.Stage(stage);
            if (error is not OperationCanceledException && !token.IsCancellationRequested) trace?.Fail(error);
            if (emitCloseAttribution && stage == "ws.receive")
            {
                var acknowledgment = (int?)socket.CloseStatus;
                trace?.Event("websocket.read.failure", new { initiator = token.IsCancellationRequested ? "SECONDARY_CLEANUP" : "REMOTE_OBSERVED", stage, secondary = token.IsCancellationRequested, acknowledgment, principalEventId = trace.FirstFailureEventId, exception = DiagnosticsOperationTrace.ExceptionDetails(error) });
                // A WebSocketException with no close status recorded on the socket is also traced
                // as an end of stream on the read side.
                if (error is WebSocketException && acknowledgment is null) trace?.Event("websocket.read.eof", new { initiator = token.IsCancellationRequested ? "SECONDARY_CLEANUP" : "REMOTE_OBSERVED", stage, acknowledgment, principalEventId = trace.FirstFailureEventId, exception = DiagnosticsOperationTrace.ExceptionDetails(error) });
            }
            trace?.Event("bridge.receive.stopped", new { stage, outcome = "classified", secondary = token.IsCancellationRequested, principalEventId = trace.FirstFailureEventId, exception = DiagnosticsOperationTrace.ExceptionDetails(error) });
            throw;
        }
        finally
        {
            trace?.Event("bridge.receive.total", new { bytes, packets, truncated = true, lastActivityUtc });
        }
    }

    /// <summary>
    /// Checks each exception in the chain, from the outside in, for the specific Win32 native error
    /// code and then for a socket ConnectionReset. The first match wins. Only the outermost
    /// exception is tested for WebSocketException, and everything else becomes Unknown at stage
    /// "transport".
    /// </summary>
    internal static BridgeStop ClassifyException(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == unchecked((int)0x8009030F))
                return new BridgeStop(CloseInitiator.TransportError, CloseMode.TlsFailure, "tls.decrypt", error);
            if (current is SocketException { SocketErrorCode: SocketError.ConnectionReset })
                return new BridgeStop(CloseInitiator.TransportError, CloseMode.Reset, "socket.reset", error);
        }
        return error is WebSocketException
            ? new BridgeStop(CloseInitiator.TransportError, CloseMode.WebSocketProtocolFailure, "websocket", error)
            : new BridgeStop(CloseInitiator.TransportError, CloseMode.Unknown, "transport", error);
    }

    /// <summary>
    /// Public extension that exposes the same wire names used in this class's trace events.
    /// </summary>
    public static string ToResponsibilityWireValue(this CloseInitiator value) => ToWire(value);

    /// <summary>
    /// Any value not listed maps to "UNKNOWN", so new enum members need a case here to get their
    /// own wire name.
    /// </summary>
    private static string ToWire(CloseInitiator value) => value switch {
        CloseInitiator.LocalUser => "LOCAL_USER",
        CloseInitiator.LocalDispose => "LOCAL_DISPOSE",
        CloseInitiator.LocalSessionEnd => "LOCAL_SESSION_END",
        CloseInitiator.ServerRevoke => "SERVER_REVOKE",
        CloseInitiator.RemotePeer => "REMOTE_PEER",
        CloseInitiator.TransportError => "TRANSPORT_ERROR",
        _ => "UNKNOWN"
    };
    private static string ToWire(CloseMode value) => value switch {
        CloseMode.Orderly => "ORDERLY",
        CloseMode.Abort => "ABORT",
        CloseMode.Reset => "RESET",
        CloseMode.TlsFailure => "TLS_FAILURE",
        CloseMode.WebSocketProtocolFailure => "WEBSOCKET_PROTOCOL_FAILURE",
        _ => "UNKNOWN"
    };
}
