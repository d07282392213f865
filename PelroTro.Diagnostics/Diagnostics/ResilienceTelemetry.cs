/*
 * Turns exceptions and cancellation signals into a fixed set of failure classes and their
 * upper-snake-case wire strings. Classify walks an exception's inner chain to find a transport
 * cause. ResolveCancellation picks the highest-precedence triggered signal and maps its source to
 * a final class, using the original failure to refine timeouts, and returns a provenance record.
 * CloseInitiatorFor maps the same source names to close-initiator labels. NormalizeSource and
 * Precedence share one set of seven recognized source names, and every other value becomes
 * "UNKNOWN".
 */
using System.Net.Sockets;
using System.Net.WebSockets;

namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>
/// Stable transport diagnostics vocabulary intentionally kept wire-neutral.
/// Microsoft WebSocket and SocketException shapes stop at this boundary, so
/// later protocol/resilience layers can evolve without parsing .NET messages.
/// </summary>
public enum ResilienceFailureClass
{
    UserCancel,
    SessionEnd,
    PermissionRevoked,
    TransportHardClose,
    TransportHalfOpen,
    TransportSendFailure,
    TransportReceiveFailure,
    TransportTimeout,
    HttpTimeout,
    ProtocolTimeout,
    ProgressTimeout,
    RemoteBusy,
    StaleChannel,
    LocalDispose,
    Unknown,
    Cancellation,
    External,
    GracefulCommonSessionEnd,
    GracefulLocalDispose,
    LocalLifecycle,
    OperationTimeout,
    RemoteObservedError,
    RevokeOrdered,
    Security,
    ServerRevocation,
    Success,
    Timeout,
    TransferHandoff,
    User,
    UserStop
}

public static class ResilienceTelemetry
{
    /// <summary>
    /// Maps each member to its name in upper snake case, e.g. TransportHalfOpen becomes
    /// "TRANSPORT_HALF_OPEN"; Unknown has no arm of its own and falls to the discard arm, which
    /// also catches any integer cast outside the enum.
    /// </summary>
    public static string ToWire(ResilienceFailureClass value) => value switch
    {
        ResilienceFailureClass.UserCancel => "USER_CANCEL",
        ResilienceFailureClass.SessionEnd => "SESSION_END",
        ResilienceFailureClass.PermissionRevoked => "PERMISSION_REVOKED",
        ResilienceFailureClass.TransportHardClose => "TRANSPORT_HARD_CLOSE",
        ResilienceFailureClass.TransportHalfOpen => "TRANSPORT_HALF_OPEN",
        ResilienceFailureClass.TransportSendFailure => "TRANSPORT_SEND_FAILURE",
        ResilienceFailureClass.TransportReceiveFailure => "TRANSPORT_RECEIVE_FAILURE",
        ResilienceFailureClass.TransportTimeout => "TRANSPORT_TIMEOUT",
        ResilienceFailureClass.HttpTimeout => "HTTP_TIMEOUT",
        ResilienceFailureClass.ProtocolTimeout => "PROTOCOL_TIMEOUT",
        ResilienceFailureClass.ProgressTimeout => "PROGRESS_TIMEOUT",
        ResilienceFailureClass.RemoteBusy => "REMOTE_BUSY",
        ResilienceFailureClass.StaleChannel => "STALE_CHANNEL",
        ResilienceFailureClass.LocalDispose => "LOCAL_DISPOSE",
        ResilienceFailureClass.Cancellation => "CANCELLATION",
        ResilienceFailureClass.External => "EXTERNAL",
        ResilienceFailureClass.GracefulCommonSessionEnd => "GRACEFUL_COMMON_SESSION_END",
        ResilienceFailureClass.GracefulLocalDispose => "GRACEFUL_LOCAL_DISPOSE",
        ResilienceFailureClass.LocalLifecycle => "LOCAL_LIFECYCLE",
        ResilienceFailureClass.OperationTimeout => "OPERATION_TIMEOUT",
        ResilienceFailureClass.RemoteObservedError => "REMOTE_OBSERVED_ERROR",
        ResilienceFailureClass.RevokeOrdered => "REVOKE_ORDERED",
        ResilienceFailureClass.Security => "SECURITY",
        ResilienceFailureClass.ServerRevocation => "SERVER_REVOCATION",
        ResilienceFailureClass.Success => "SUCCESS",
        ResilienceFailureClass.Timeout => "TIMEOUT",
        ResilienceFailureClass.TransferHandoff => "TRANSFER_HANDOFF",
        ResilienceFailureClass.User => "USER",
        ResilienceFailureClass.UserStop => "USER_STOP",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// Extension form of ToWire with identical output, so callers can write
    /// failure.ToResponsibilityWireValue().
    /// </summary>
    public static string ToResponsibilityWireValue(this ResilienceFailureClass value) => ToWire(value);

    /// <summary>
    /// Checks each link from the outer exception inward and returns on the first transport-related
    /// type, so an unrelated wrapper does not hide a socket error inside it; a null error or a
    /// chain with no match, such as a plain OperationCanceledException, yields Unknown.
    /// </summary>
    public static ResilienceFailureClass Classify(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is TimeoutException) return ResilienceFailureClass.TransportTimeout;
            if (current is WebSocketException) return ResilienceFailureClass.TransportHardClose;
            // Socket errors are split by code: only SocketError.TimedOut counts as a timeout, and
            // any other code counts as a hard close.
            if (current is SocketException socket)
            {
                return socket.SocketErrorCode == SocketError.TimedOut
                    ? ResilienceFailureClass.TransportTimeout
                    : ResilienceFailureClass.TransportHardClose;
            }
            // Tested before any inner exception is reached, so an IOException wrapping a
            // SocketException with TimedOut yields TransportHardClose because the outer link
            // matches first.
            if (current is IOException) return ResilienceFailureClass.TransportHardClose;
        }
        return ResilienceFailureClass.Unknown;
    }

    /// <summary>
    /// Connection cancellation sources are attribution evidence only; callers
    /// must continue using the original connection failure for automatic retry.
    /// </summary>
    public static string? ConnectionCancellationSource(Exception error, string localOrigin)
    {
        // Only the top-level type is tested here; anything other than a cancellation or timeout
        // returns null without looking at inner exceptions.
        if (error is not (OperationCanceledException or TimeoutException)) return null;
        // A TimeoutException, or a cancellation whose inner chain holds a timeout or a timed-out
        // socket error, is attributed to the attempt timeout.
        if (Classify(error) == ResilienceFailureClass.TransportTimeout) return "ATTEMPT_TIMEOUT";
        // The comparison is exact and case-sensitive: only "USER_WINDOW" and
        // "APPLICATION_SHUTDOWN" pass through, and any other origin, including the other
        // recognized source names, becomes "UNKNOWN".
        return localOrigin is "USER_WINDOW" or "APPLICATION_SHUTDOWN" ? localOrigin : "UNKNOWN";
    }

    public static CancellationProvenance ResolveCancellation(
        Exception error,
        ResilienceFailureClass originalFailure,
        params CancellationSignal[] signals)
    {
        // Takes the triggered signal with the lowest precedence number, e.g. SESSION_LIFETIME (2)
        // and USER_WINDOW (0) yield USER_WINDOW; OrderBy is stable, so ties keep argument order,
        // and with nothing triggered FirstOrDefault returns null.
        var triggered = signals
            .Where(value => value.IsTriggered)
            .OrderBy(value => Precedence(value.Source))
            .Select(value => value.Source)
            .FirstOrDefault();
        // A null or blank source becomes "UNKNOWN"; otherwise normalization trims and upper-cases
        // it, so " user_window " matches "USER_WINDOW".
        var source = string.IsNullOrWhiteSpace(triggered) ? "UNKNOWN" : NormalizeSource(triggered);
        // ATTEMPT_TIMEOUT keeps a protocol or progress timeout from the original failure and
        // otherwise reports a transport timeout, e.g. an original HttpTimeout yields
        // TransportTimeout.
        var final = source switch
        {
            "USER_WINDOW" => ResilienceFailureClass.UserCancel,
            "SESSION_LIFETIME" => ResilienceFailureClass.SessionEnd,
            "PHYSICAL_CHANNEL_LIFETIME" => ResilienceFailureClass.TransportHardClose,
            "TRANSPORT_ERROR_CLEANUP" => ResilienceFailureClass.TransportHardClose,
            "ATTEMPT_TIMEOUT" => originalFailure switch
            {
                ResilienceFailureClass.ProtocolTimeout => ResilienceFailureClass.ProtocolTimeout,
                ResilienceFailureClass.ProgressTimeout => ResilienceFailureClass.ProgressTimeout,
                _ => ResilienceFailureClass.TransportTimeout
            },
            "SERVER_REVOKE" => ResilienceFailureClass.PermissionRevoked,
            "APPLICATION_SHUTDOWN" => ResilienceFailureClass.LocalDispose,
            _ => ResilienceFailureClass.Unknown
        };
        // The provenance holds the normalized source, the final and original failures as wire
        // strings, and the exception's full type name, falling back to the short name when
        // FullName is null.
        return new(source, ToWire(final), ToWire(originalFailure), error.GetType().FullName ?? error.GetType().Name);
    }

    /// <summary>
    /// Normalizes first, so case and spacing do not matter; ATTEMPT_TIMEOUT and
    /// APPLICATION_SHUTDOWN both report LOCAL_DISPOSE, and any unrecognized value reports UNKNOWN.
    /// </summary>
    public static string CloseInitiatorFor(string cancelSource) => NormalizeSource(cancelSource) switch
    {
        "USER_WINDOW" => "LOCAL_USER",
        "SERVER_REVOKE" => "SERVER_REVOKE",
        "SESSION_LIFETIME" => "LOCAL_SESSION_END",
        "ATTEMPT_TIMEOUT" => "LOCAL_DISPOSE",
        "PHYSICAL_CHANNEL_LIFETIME" or "TRANSPORT_ERROR_CLEANUP" => "TRANSPORT_ERROR",
        "APPLICATION_SHUTDOWN" => "LOCAL_DISPOSE",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// Lower numbers win in ResolveCancellation: user cancellation outranks server revoke, session
    /// end, attempt timeout and shutdown, channel-lifetime and transport-cleanup sources come last,
    /// and unrecognized sources rank 7.
    /// </summary>
    private static int Precedence(string value) => NormalizeSource(value) switch
    {
        "USER_WINDOW" => 0,
        "SERVER_REVOKE" => 1,
        "SESSION_LIFETIME" => 2,
        "ATTEMPT_TIMEOUT" => 3,
        "APPLICATION_SHUTDOWN" => 4,
        "PHYSICAL_CHANNEL_LIFETIME" => 5,
        "TRANSPORT_ERROR_CLEANUP" => 6,
        _ => 7
    };

    /// <summary>
    /// Trims and upper-cases with the invariant culture, then keeps the value only if it is one of
    /// the seven recognized sources, so the switches that call this see only those names or
    /// "UNKNOWN".
    /// </summary>
    private static string NormalizeSource(string value)
    {
        var normalized = value.Trim().ToUpperInvariant();
        return normalized is "USER_WINDOW" or "SESSION_LIFETIME" or "PHYSICAL_CHANNEL_LIFETIME" or "ATTEMPT_TIMEOUT" or "TRANSPORT_ERROR_CLEANUP" or "SERVER_REVOKE" or "APPLICATION_SHUTDOWN"
            ? normalized
            : "UNKNOWN";
    }
}
