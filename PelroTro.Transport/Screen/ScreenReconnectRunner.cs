/*
 * Runs a screen-channel session and reconnects after recoverable failures, with capped exponential
 * backoff inside a grace window. Each attempt connects, hands the stream to runAttempt and returns
 * once it completes; the transition callback receives a state snapshot at each step. Failures in a
 * row share one recovery clock and counter, and both reset when a connected attempt reports
 * progress. IsRecoverableTransportFailure can serve as the shouldReconnect filter, and
 * ScreenReconnectTiming makes the clock and delays replaceable.
 */
using System.Diagnostics;

namespace PelroTro.Transport.Screen;

public static class ScreenReconnectRunner
{
    public static Task RunAsync(
        IScreenChannelConnector connector,
        Func<Stream, int, CancellationToken, Task> runAttempt,
        Func<Exception, bool> shouldReconnect,
        Action<ScreenReconnectTransition> transition,
        CancellationToken token,
        ScreenReconnectOptions? options = null,
        Func<bool>? attemptMadeProgress = null) =>
        RunAsync(connector, runAttempt, shouldReconnect, transition, token, options, ScreenReconnectTiming.System, attemptMadeProgress);

    internal static async Task RunAsync(
        IScreenChannelConnector connector,
        Func<Stream, int, CancellationToken, Task> runAttempt,
        Func<Exception, bool> shouldReconnect,
        Action<ScreenReconnectTransition> transition,
        CancellationToken token,
        ScreenReconnectOptions? options,
        ScreenReconnectTiming timing,
        Func<bool>? attemptMadeProgress = null)
    {
        options ??= new();
        if (options.MaxAttempts is < 1 or > 256 || options.Grace <= TimeSpan.Zero || options.Grace > TimeSpan.FromMinutes(2) || options.RetryDelayLimit < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options));
        long? recoveryStarted = null;
        var failedAttempts = 0;
        for (var attempt = 1; ; attempt++)
        {
            // Cancellation is checked before each attempt, so a retry delay that ends as
            // cancellation arrives starts no new connection.
            token.ThrowIfCancellationRequested();
            var attemptStarted = timing.Timestamp();
            Stream? stream = null;
            try
            {
                transition?.Invoke(Transition(attempt == 1 ? "OPENING" : "RECONNECTING", attempt, connector, timing, recoveryStarted, attemptStarted));
                stream = await connector.ConnectAsync(token).ConfigureAwait(false);
                transition?.Invoke(Transition("PHYSICAL_CONNECTED", attempt, connector, timing, recoveryStarted, attemptStarted));
                await runAttempt(stream, attempt, token).ConfigureAwait(false);
                return;
            }
            catch (Exception error) when (!token.IsCancellationRequested && shouldReconnect(error))
            {
                // Progress counts only if a stream was obtained, so connect failures never reset
                // the counters.
                if (stream is not null && attemptMadeProgress?.Invoke() == true)
                {
                    recoveryStarted = null;
                    failedAttempts = 0;
                }
                // The recovery clock starts at the first failure of a streak and keeps running
                // across later retries.
                recoveryStarted ??= timing.Timestamp();
                var age = timing.Elapsed(recoveryStarted.Value);
                // Connectors that cannot resume get at most 3 attempts.
                var maximumAttempts = connector is IRemoteScreenChannelConnector { SupportsResume: false }
                    ? Math.Min(3, options.MaxAttempts)
                    : options.MaxAttempts;
                // With MaxAttempts 3, the third failure in a row is terminal even inside the grace
                // window.
                if (++failedAttempts >= maximumAttempts || age >= options.Grace)
                {
                    transition?.Invoke(Transition("TERMINAL", attempt, connector, timing, recoveryStarted, attemptStarted, error));
                    throw;
                }
                transition?.Invoke(Transition("INTERRUPTED", attempt, connector, timing, recoveryStarted, attemptStarted, error));
                // Stream and channel are released before waiting; nulling the stream keeps finally
                // from disposing it again.
                stream?.Dispose(); stream = null;
                await ReleaseAsync(connector).ConfigureAwait(false);
                var baseDelay = options.RetryDelay ?? TimeSpan.FromMilliseconds(250);
                // Multiplier doubles per failure up to 16; with the default 250 ms base the delays
                // run 250, 500, 1000, 2000, then 4000 ms, each capped by RetryDelayLimit.
                var multiplier = 1L << Math.Min(4, failedAttempts - 1);
                var delay = TimeSpan.FromTicks(Math.Min(options.RetryDelayLimit.Ticks, checked(baseDelay.Ticks * multiplier)));
                var remaining = options.Grace - timing.Elapsed(recoveryStarted.Value);
                if (remaining <= TimeSpan.Zero)
                {
                    transition?.Invoke(Transition("TERMINAL", attempt, connector, timing, recoveryStarted, attemptStarted, error));
                    throw;
                }
                // The wait never outlasts the grace window, so the last retry starts before it
                // closes.
                if (delay > remaining) delay = remaining;
                transition?.Invoke(Transition("RECONNECTING", attempt + 1, connector, timing, recoveryStarted, attemptStarted, error, delay));
                if (delay > TimeSpan.Zero)
                    await timing.Delay(delay, token).ConfigureAwait(false);
            }
            finally
            {
                stream?.Dispose();
                // Release also runs when the connect failed but a channel id exists, or when
                // cancellation is unwinding the loop.
                if (stream is not null || connector is IRemoteScreenChannelConnector { ChannelId: not null } || token.IsCancellationRequested)
                    await ReleaseAsync(connector).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Walks the exception chain from the outermost exception inward, and the first rule that
    /// matches decides; a chain with no match is not recoverable.
    /// </summary>
    public static bool IsRecoverableTransportFailure(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is ScreenDesktopUnavailableException unavailable)
                return unavailable.FailureKind is ScreenCaptureFailureKind.AccessDenied or ScreenCaptureFailureKind.Unsupported or ScreenCaptureFailureKind.OutputChanged;
            if (current is InvalidDataException or ScreenOperationTerminatedException or UnauthorizedAccessException) return false;
            // The 401/403 check comes before the general HttpRequestException rule, which would
            // otherwise mark these as recoverable.
            if (current is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }) return false;
            if (current is System.Net.WebSockets.WebSocketException or System.Net.Sockets.SocketException or HttpRequestException or TimeoutException) return true;
            if (current is IOException) return true;
        }
        return false;
    }
    private static ScreenReconnectTransition Transition(string state, int attempt, IScreenChannelConnector connector, ScreenReconnectTiming timing, long? recoveryStarted, long attemptStarted, Exception? error = null, TimeSpan? nextDelay = null)
    {
        var channel = connector as IRemoteScreenChannelConnector;
        // Non-remote connectors report a null channel and generation 0, and the recovery age stays
        // null until a failure streak starts.
        return new(state, attempt, channel?.ChannelId, error, channel?.Generation ?? 0, channel?.AttemptId,
            recoveryStarted is { } started ? timing.Elapsed(started) : null, nextDelay, timing.Elapsed(attemptStarted));
    }
    private static string? CurrentChannel(IScreenChannelConnector connector) => (connector as IRemoteScreenChannelConnector)?.ChannelId;
    private static async Task ReleaseAsync(IScreenChannelConnector connector)
    {
        // Only a remote connector that holds a channel id has anything to release.
        if (connector is not IRemoteScreenChannelConnector { ChannelId: not null } remote) return;
        try
        {
            // The 3-second timeout and the empty catch keep a stuck or failing release from
            // delaying retries or replacing the original error.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await remote.ReleaseCurrentAsync(cleanup.Token).ConfigureAwait(false);
        }
        catch { }
    }
}
/// <summary>
/// Clock and delay hooks for the reconnect loop: Timestamp reads the clock, Elapsed measures from a
/// reading, and Delay waits.
/// </summary>
internal sealed record ScreenReconnectTiming(
    Func<long> Timestamp,
    Func<long, TimeSpan> Elapsed,
    Func<TimeSpan, CancellationToken, Task> Delay)
{
    public static ScreenReconnectTiming System { get; } = new(
        Stopwatch.GetTimestamp,
        Stopwatch.GetElapsedTime,
        Task.Delay);
}
