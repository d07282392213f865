/*
 * Unit tests for the screen transport's timing and recovery logic. They cover ScreenFramePacer
 * deadlines, ScreenAdaptiveController profile changes over time, how ScreenReconnectRunner
 * classifies exceptions as retryable, and the runner's retry loop. The runner tests replace real
 * waiting with FakeClock, whose delay callback records each requested delay and advances a virtual
 * tick counter. Connector stands in for the channel: it fails with scripted exceptions before
 * returning a stream.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using PelroTro.Transport.Screen;
using Xunit;

namespace PelroTro.Tests.Media;

public class ScreenPacingTests
{
    /// <summary>
    /// One frame interval at 10 frames per second, in Stopwatch ticks.
    /// </summary>
    private static readonly long Interval = Stopwatch.Frequency / 10;

    [Fact]
    public void PacerKeepsCadenceAndResetsWhenLateOrRateChanges()
    {
        var pacer = new ScreenFramePacer();
        // The first deadline is now plus Interval. At 1.5 intervals in, the next deadline stays on
        // the grid at 1000 + 2 Interval rather than moving to now + Interval. At five intervals
        // in, the pacer is late and restarts at now + Interval. At 20 fps the deadline becomes the
        // call time plus Frequency / 20.
        Assert.Equal(1000 + Interval, pacer.NextDeadline(1000, 10));
        Assert.Equal(1000 + 2 * Interval, pacer.NextDeadline(1000 + Interval + Interval / 2, 10));
        var late = 1000 + 5 * Interval;
        Assert.Equal(late + Interval, pacer.NextDeadline(late, 10));
        Assert.Equal(late + Interval + Stopwatch.Frequency / 20, pacer.NextDeadline(late + Interval, 20));
    }

    [Fact]
    public void AutomaticProfileStepsDownThenWaitsForThreeHealthyWindows()
    {
        var target = new ScreenStreamOptions(ScreenQualityProfile.Auto, 100, 30, 6000, MaxResolutionHeight: 1080);
        var controller = new ScreenAdaptiveController(target);
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        // Readings of .30 and 5 step Auto down to 720 lines at 2000 kbps, still at 30 fps. A worse
        // reading five seconds later returns the same reduced instance.
        var reduced = controller.Evaluate(target, .30, 5, t0);
        Assert.Equal((720, 2000, 30), (reduced.MaxResolutionHeight, reduced.BitrateKbps, reduced.FpsLimit));
        Assert.Same(reduced, controller.Evaluate(reduced, .50, 5, t0.AddSeconds(5)));

        // Healthy readings at 11 and 12 seconds leave the reduced options in place. The third
        // healthy reading in a row, at 13 seconds, restores the full target.
        Assert.Same(reduced, controller.Evaluate(reduced, 0, 1, t0.AddSeconds(11)));
        Assert.Same(reduced, controller.Evaluate(reduced, 0, 1, t0.AddSeconds(12)));
        Assert.Equal(target, controller.Evaluate(reduced, 0, 1, t0.AddSeconds(13)));
    }

    [Fact]
    public void FixedProfileOnlyTunesRateWhenAllowed()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        var high = ScreenStreamOptions.ForProfile(ScreenQualityProfile.High);
        // A fixed profile without AutoTuneRate is returned unchanged, even under heavy readings.
        Assert.Same(high, new ScreenAdaptiveController(high).Evaluate(high, .9, 500, t0));
        var tuned = high with { AutoTuneRate = true };
        // With AutoTuneRate, the rate drops to 20 fps and 4000 kbps while resolution stays at 100
        // percent. A first reading of 1.5 is refused as out of range.
        var lowered = new ScreenAdaptiveController(tuned).Evaluate(tuned, .9, 5, t0);
        Assert.Equal((20, 4000, 100), (lowered.FpsLimit, lowered.BitrateKbps, lowered.ResolutionPercent));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ScreenAdaptiveController(tuned).Evaluate(tuned, 1.5, 5, t0));
    }

    [Theory]
    [InlineData("io", true)]
    [InlineData("websocket", true)]
    [InlineData("http-503", true)]
    [InlineData("wrapped-timeout", true)]
    [InlineData("output-changed", true)]
    [InlineData("http-401", false)]
    [InlineData("invalid-data", false)]
    [InlineData("desktop-unavailable", false)]
    [InlineData("plain", false)]
    public void FailureIsClassifiedAsRetryOrStop(string kind, bool retry)
    {
        // Transport faults are retryable: I/O, WebSocket, HTTP 503, a TimeoutException found as an
        // inner exception, and a capture output change. Authentication failures, bad data, an
        // unavailable desktop created without the OutputChanged kind, and other errors stop the
        // runner.
        Exception error = kind switch
        {
            "io" => new IOException("reset"),
            "websocket" => new WebSocketException(WebSocketError.ConnectionClosedPrematurely),
            "http-503" => new HttpRequestException("busy", null, HttpStatusCode.ServiceUnavailable),
            "wrapped-timeout" => new InvalidOperationException("outer", new TimeoutException()),
            "output-changed" => new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure, "m", null, ScreenCaptureFailureKind.OutputChanged),
            "http-401" => new HttpRequestException("auth", null, HttpStatusCode.Unauthorized),
            "invalid-data" => new InvalidDataException(),
            "desktop-unavailable" => new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure, "m"),
            _ => new InvalidOperationException()
        };
        Assert.Equal(retry, ScreenReconnectRunner.IsRecoverableTransportFailure(error));
    }

    [Fact]
    public async Task RunnerRetriesTransportFailuresWithBackoff()
    {
        var clock = new FakeClock();
        // Connect attempts one and two throw and the third returns a stream, so the session
        // callback runs once with attempt number 3.
        var connector = new Connector(new IOException(), new IOException());
        var attempts = new List<int>();
        var states = new List<string>();
        await ScreenReconnectRunner.RunAsync(connector, (_, attempt, _) => { attempts.Add(attempt); return Task.CompletedTask; },
            ScreenReconnectRunner.IsRecoverableTransportFailure, t => states.Add(t.State), CancellationToken.None, null, clock.Timing);

        Assert.Equal([3], attempts);
        // Backoff doubles from 250 ms. Each failure reports INTERRUPTED, and the success ends on
        // PHYSICAL_CONNECTED.
        Assert.Equal([TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500)], clock.Delays);
        Assert.Equal(2, states.Count(state => state == "INTERRUPTED"));
        Assert.Equal("PHYSICAL_CONNECTED", states[^1]);
    }

    [Fact]
    public async Task RunnerStopsAfterAttemptLimit()
    {
        var clock = new FakeClock();
        var states = new List<string>();
        // Four failures are scripted, but MaxAttempts 3 stops after the third connect. The runner
        // rethrows the last IOException and reports TERMINAL.
        var failing = new Connector(new IOException(), new IOException(), new IOException(), new IOException());
        await Assert.ThrowsAsync<IOException>(() => ScreenReconnectRunner.RunAsync(failing, (_, _, _) => Task.CompletedTask,
            ScreenReconnectRunner.IsRecoverableTransportFailure, t => states.Add(t.State), CancellationToken.None,
            new ScreenReconnectOptions(MaxAttempts: 3), clock.Timing));
        Assert.Equal(3, failing.Connects);
        Assert.Equal("TERMINAL", states[^1]);
    }

    private sealed class Connector(params Exception[] failures) : IScreenChannelConnector
    {
        public int Connects { get; private set; }
        public Task<Stream> ConnectAsync(CancellationToken cancellationToken)
        {
            // Each call consumes the next index. Calls beyond the scripted failures return an
            // empty MemoryStream.
            var index = Connects++;
            return index < failures.Length ? Task.FromException<Stream>(failures[index]) : Task.FromResult<Stream>(new MemoryStream());
        }
    }

    private sealed class FakeClock
    {
        private long _now = 1;
        public List<TimeSpan> Delays { get; } = [];
        /// <summary>
        /// Elapsed time is measured against the virtual counter. The delay callback completes at
        /// once after advancing the counter by the requested ticks, so backoff takes no real time.
        /// </summary>
        public ScreenReconnectTiming Timing => new(() => _now, start => TimeSpan.FromTicks(_now - start), (delay, _) =>
        {
            Delays.Add(delay);
            _now += delay.Ticks;
            return Task.CompletedTask;
        });
    }
}
