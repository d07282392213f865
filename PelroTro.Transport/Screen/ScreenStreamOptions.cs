/*
 * Defines stream quality settings with fixed presets and a whitelist check, records for displays
 * and metrics, and a collector for timing metrics. Capture, encode and ack timings go into three
 * capped sample lists under one lock, while the frame, byte and skip counters are bumped with
 * Interlocked. Snapshot reports totals and rates since construction. TakeWindowSnapshot reports
 * counts since the previous window, then clears the window counters and all three sample lists, so
 * later Snapshot percentiles only cover samples taken since then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PelroTro.Transport.Screen;

/// <summary>
/// User-facing quality controls for the remote screen stream. <see cref="Validate"/> rejects values
/// outside the supported set.
/// </summary>
public sealed record ScreenStreamOptions(
    ScreenQualityProfile Profile = ScreenQualityProfile.Auto,
    int ResolutionPercent = 75,
    int FpsLimit = 15,
    int BitrateKbps = 3000,
    bool Grayscale = false,
    string? MonitorId = null,
    int? MaxResolutionHeight = null,
    bool AutoTuneRate = false)
{
    /// <summary>
    /// Also the highest FpsLimit that Validate accepts.
    /// </summary>
    public const int MaxFps = 60;
    /// <summary>
    /// This sits outside the positional parameters, so ForProfile results keep it false unless it
    /// is set with an initializer or a with expression.
    /// </summary>
    public bool ExactGeometry { get; init; }

    /// <summary>
    /// Caps FpsLimit at 30, so 60 becomes 30 and 15 stays 15. It clears the newer fields and
    /// carries resolution, bitrate, grayscale and monitor over unchanged.
    /// </summary>
    internal ScreenStreamOptions ForLegacyPeer() => this with
    {
        FpsLimit = Math.Min(FpsLimit, 30),
        MaxResolutionHeight = null,
        AutoTuneRate = false,
        ExactGeometry = false
    };

    /// <summary>
    /// Auto and any undefined enum value get the Balanced numbers, and only LowBandwidth turns on
    /// grayscale. MaxResolutionHeight and AutoTuneRate keep their defaults of null and false.
    /// </summary>
    public static ScreenStreamOptions ForProfile(
        ScreenQualityProfile profile,
        string? monitorId = null) => profile switch
    {
        ScreenQualityProfile.High => new(profile, 100, 30, 6000, false, monitorId),
        ScreenQualityProfile.Balanced => new(profile, 75, 15, 3000, false, monitorId),
        ScreenQualityProfile.LowBandwidth => new(profile, 50, 10, 1200, true, monitorId),
        ScreenQualityProfile.Auto => new(profile, 75, 15, 3000, false, monitorId),
        _ => new(profile, 75, 15, 3000, false, monitorId)
    };

    /// <summary>
    /// Returns the same instance so calls can chain, as in ForProfile(p).Validate(). It throws on
    /// the first failing field in the order below.
    /// </summary>
    public ScreenStreamOptions Validate()
    {
        if (!Enum.IsDefined(Profile))
        {
            throw new ArgumentOutOfRangeException(nameof(Profile));
        }
        // Only these four values pass, so 60 throws.
        if (ResolutionPercent is not (33 or 50 or 75 or 100))
        {
            throw new ArgumentOutOfRangeException(nameof(ResolutionPercent));
        }
        if (FpsLimit is not (5 or 10 or 15 or 20 or 30 or MaxFps))
        {
            throw new ArgumentOutOfRangeException(nameof(FpsLimit));
        }
        // Null means no height cap and passes.
        if (MaxResolutionHeight is not null and not (480 or 720 or 1080))
        {
            throw new ArgumentOutOfRangeException(nameof(MaxResolutionHeight));
        }
        // The bounds are inclusive, so 256 and 12000 both pass.
        if (BitrateKbps is < 256 or > 12000)
        {
            throw new ArgumentOutOfRangeException(nameof(BitrateKbps));
        }
        // Null passes. The length counts UTF-16 chars.
        if (MonitorId is { Length: > 256 })
        {
            throw new ArgumentOutOfRangeException(nameof(MonitorId));
        }
        return this;
    }
}

/// <summary>A display identified by id, with its position, size and primary flag.</summary>
public sealed record ScreenDisplayDescriptor(
    string Id,
    string Name,
    int Left,
    int Top,
    int Width,
    int Height,
    bool Primary);

/// <summary>Latest and lifetime screen-session metrics. Durations are milliseconds.</summary>
public sealed record ScreenPerformanceSnapshot(
    long Frames,
    long EncodedBytes,
    double FramesPerSecond,
    double BytesPerSecond,
    double CaptureP50Ms,
    double CaptureP95Ms,
    double EncodeP50Ms,
    double EncodeP95Ms,
    double AckP50Ms,
    double AckP95Ms,
    long DroppedOrSkippedFrames);

/// <summary>
/// Bounded timing sample buffers and counters for an interactive screen stream, safe for concurrent
/// producer/metric-reader access.
/// </summary>
public sealed class ScreenPerformanceMetrics
{
    /// <summary>
    /// Once a list reaches this size, Add drops its oldest 1024 samples before appending, so a full
    /// list falls back to 3073 entries.
    /// </summary>
    private const int MaxSamples = 4096;
    private readonly object _gate = new();
    /// <summary>
    /// Start point for the lifetime rates that Snapshot reports.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    private readonly List<double> _capture = new();
    private readonly List<double> _encode = new();
    private readonly List<double> _ack = new();
    private long _frames;
    private long _bytes;
    private long _skipped;
    private long _windowFrames;
    private long _windowBytes;
    private long _windowSkipped;

    public void RecordCapture(TimeSpan elapsed, bool changed)
    {
        Add(_capture, elapsed.TotalMilliseconds);
        // An unchanged capture still records its time, but it also counts as skipped in both the
        // lifetime and window counters.
        if (!changed)
        {
            Interlocked.Increment(ref _skipped);
            Interlocked.Increment(ref _windowSkipped);
        }
    }

    public void RecordEncode(TimeSpan elapsed, int bytes)
    {
        Add(_encode, elapsed.TotalMilliseconds);
        Interlocked.Increment(ref _frames);
        Interlocked.Add(ref _bytes, bytes);
        Interlocked.Increment(ref _windowFrames);
        Interlocked.Add(ref _windowBytes, bytes);
    }

    public void RecordAck(TimeSpan elapsed) => Add(_ack, elapsed.TotalMilliseconds);

    public ScreenPerformanceSnapshot Snapshot()
    {
        lock (_gate)
        {
            // The 1 ms floor avoids dividing by zero or by a tiny value right after construction.
            var elapsed = Math.Max(0.001, Stopwatch.GetElapsedTime(_started).TotalSeconds);
            return new ScreenPerformanceSnapshot(
                _frames,
                _bytes,
                _frames / elapsed,
                _bytes / elapsed,
                Percentile(_capture, 0.50),
                Percentile(_capture, 0.95),
                Percentile(_encode, 0.50),
                Percentile(_encode, 0.95),
                Percentile(_ack, 0.50),
                Percentile(_ack, 0.95),
                _skipped);
        }
    }


    /// <summary>Returns counts since the previous window and resets the bounded sample buffers.</summary>
    public ScreenPerformanceSnapshot TakeWindowSnapshot(TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
        lock (_gate)
        {
            // elapsed is already positive, but values under 1 ms are treated as 1 ms, so 0.5 ms
            // divides by 0.001 s.
            var seconds = Math.Max(0.001, elapsed.TotalSeconds);
            var snapshot = new ScreenPerformanceSnapshot(
                _windowFrames, _windowBytes,
                _windowFrames / seconds, _windowBytes / seconds,
                Percentile(_capture, 0.50), Percentile(_capture, 0.95),
                Percentile(_encode, 0.50), Percentile(_encode, 0.95),
                Percentile(_ack, 0.50), Percentile(_ack, 0.95),
                _windowSkipped);
            // Only the window counters reset, and the lifetime totals used by Snapshot keep
            // growing.
            _windowFrames = _windowBytes = _windowSkipped = 0;
            _capture.Clear(); _encode.Clear(); _ack.Clear();
            return snapshot;
        }
    }

    private void Add(List<double> values, double value)
    {
        lock (_gate)
        {
            if (values.Count == MaxSamples)
            {
                values.RemoveRange(0, MaxSamples / 4);
            }
            values.Add(value);
        }
    }

    /// <summary>
    /// Nearest-rank percentile with index ceil(p*n)-1, clamped into range. For n=10 and p=0.95,
    /// ceil(9.5)-1=9 picks the largest sample. For p=0.5, ceil(5)-1=4 picks the fifth smallest. An
    /// empty list yields 0.
    /// </summary>
    private static double Percentile(List<double> source, double percentile)
    {
        if (source.Count == 0) return 0;
        // Sorting a copy keeps the stored list in arrival order, which the oldest-first trim in
        // Add relies on.
        var samples = source.ToArray();
        Array.Sort(samples);
        var index = (int)Math.Clamp(Math.Ceiling(percentile * samples.Length) - 1, 0, samples.Length - 1);
        return samples[index];
    }
}
