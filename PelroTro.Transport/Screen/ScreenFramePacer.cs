/*
 * Paces capture frames on a fixed Stopwatch schedule, so per-frame work doesn't add drift.
 */
using System.Diagnostics;

namespace PelroTro.Transport.Screen;
internal sealed class ScreenFramePacer
{
    private long nextStart;
    private int previousFps;

    internal long NextDeadline(long started, int fps)
    {
        var interval = Stopwatch.Frequency / fps;
        // Restarting on a rate change or after missing a whole interval avoids bursts of catch-up
        // frames.
        if (fps != previousFps || started - nextStart >= interval) nextStart = started;
        previousFps = fps;
        nextStart += interval;
        return nextStart;
    }

    public Task DelayRemainingAsync(long started, ScreenStreamOptions options, CancellationToken token)
    {
        var deadline = NextDeadline(started, options.FpsLimit);
        var delay = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), deadline);
        return delay > TimeSpan.Zero ? Task.Delay(delay, token) : Task.CompletedTask;
    }
}
