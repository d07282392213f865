/*
 * Picks the next screen-stream settings from the share of blocked sends and the p95 encode time,
 * moving one step at a time. Evaluate is meant to be called repeatedly for one stream, because it
 * keeps the time of the last change and a count of consecutive healthy evaluations between calls.
 * Downgrades apply at once, while upgrades wait for three healthy evaluations in a row. The Auto
 * profile walks a resolution-and-frame-rate ladder, other profiles only move frame rate and
 * bitrate, and every change is capped at the target's frame rate and bitrate.
 */
namespace PelroTro.Transport.Screen;
public sealed class ScreenAdaptiveController
{
    private ScreenStreamOptions _target; private DateTimeOffset _lastChange; private int _healthyWindows;
    public ScreenAdaptiveController(ScreenStreamOptions target) { _target = target; _lastChange = DateTimeOffset.MinValue; }
    public ScreenStreamOptions Evaluate(ScreenStreamOptions current, double blockedFraction, double encodeP95Ms, DateTimeOffset now)
    {
        if (double.IsNaN(blockedFraction) || blockedFraction is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(blockedFraction));
        var automatic = current.Profile == ScreenQualityProfile.Auto;
        // && binds tighter than ||, so a fixed profile without AutoTuneRate never changes, and any
        // profile stays frozen for 10 seconds after its last change.
        if (!automatic && !current.AutoTuneRate || now - _lastChange < TimeSpan.FromSeconds(10)) return current;
        ScreenStreamOptions next;
        // Degrade when at least 20% of sends are blocked or p95 encoding overruns the frame
        // interval, e.g. above 33.3 ms at 30 fps.
        if (blockedFraction >= .20 || encodeP95Ms > 1000.0 / current.FpsLimit)
        {
            _healthyWindows = 0;
            next = automatic ? StepDown(current) : StepFixedResolution(current, false);
        }
        else
        {
            next = automatic ? StepUp(current) : StepFixedResolution(current, true);
            // Reaching the target's frame rate and height snaps to the full target, picking up its
            // bitrate and other settings.
            if (next.FpsLimit >= _target.FpsLimit && next.MaxResolutionHeight == _target.MaxResolutionHeight) next = _target;
            // Upgrades need headroom: 500/fps ms when resolution grows, otherwise 800/fps; at 30
            // fps that is 16.7 or 26.7 ms.
            var upwardBudget = (next.MaxResolutionHeight is int upwardHeight && current.MaxResolutionHeight is int currentHeight && upwardHeight > currentHeight ? 500.0 : 800.0) / next.FpsLimit;
            if (encodeP95Ms >= upwardBudget)
            {
                _healthyWindows = 0;
                return current;
            }
            if (blockedFraction > .08) return current;
            // Only evaluations past the cooldown advance the counter; the third healthy one in a
            // row applies the step.
            if (++_healthyWindows < 3) return current;
            _healthyWindows = 0;
        }
        next = next with
        {
            FpsLimit = Math.Min(next.FpsLimit, _target.FpsLimit),
            BitrateKbps = Math.Min(next.BitrateKbps, _target.BitrateKbps)
        };
        // The cooldown restarts only on a real change, compared by record equality.
        if (next != current) _lastChange = now;
        return next;
    }
    private static ScreenStreamOptions StepFixedResolution(ScreenStreamOptions value, bool increase)
    {
        // Ladder 5/10/15/20/30/60: stepping up from 60 stays at 60, and stepping down from 10 or
        // below lands on 5.
        var fps = increase ? value.FpsLimit switch { < 10 => 10, < 15 => 15, < 20 => 20, < 30 => 30, _ => 60 } : value.FpsLimit switch { > 30 => 30, > 20 => 20, > 15 => 15, > 10 => 10, _ => 5 };
        var bitrate = fps switch { 5 => 700, 10 => 1200, 15 => 3000, 20 => 4000, 30 => 6000, _ => 9000 };
        if (value.Profile == ScreenQualityProfile.LowBandwidth) bitrate = Math.Min(bitrate, 2500);
        // Stepping down never raises bitrate; e.g. 30 fps at 3000 kbps drops to 20 fps and keeps
        // 3000.
        return value with { FpsLimit = fps, BitrateKbps = increase ? bitrate : Math.Min(bitrate, value.BitrateKbps) };
    }
    /// <summary>
    /// Resolution drops first (1080 to 720 to 480), and only then frame rate.
    /// </summary>
    private static ScreenStreamOptions StepDown(ScreenStreamOptions value) => value switch
    {
        { MaxResolutionHeight: 1080 } => value with { MaxResolutionHeight = 720, BitrateKbps = 2000 },
        { MaxResolutionHeight: 720 } => value with { MaxResolutionHeight = 480, BitrateKbps = 1200 },
        { FpsLimit: > 30 } => value with { FpsLimit = 30 },
        { FpsLimit: > 20 } => value with { FpsLimit = 20 },
        { FpsLimit: > 15 } => value with { FpsLimit = 15 },
        { FpsLimit: > 10 } => value with { FpsLimit = 10, BitrateKbps = Math.Min(value.BitrateKbps, 2000) },
        _ => value with { FpsLimit = 5, BitrateKbps = Math.Min(value.BitrateKbps, 700) }
    };
    /// <summary>
    /// Frame rate rises to 15, when the target allows, before resolution climbs to 1080; a null
    /// height past 30 fps stays as it is.
    /// </summary>
    private ScreenStreamOptions StepUp(ScreenStreamOptions value) => value switch
    {
        { FpsLimit: < 10 } when value.FpsLimit < _target.FpsLimit => value with { FpsLimit = 10, BitrateKbps = 1200 },
        { FpsLimit: < 15 } when value.FpsLimit < _target.FpsLimit => value with { FpsLimit = 15 },
        { MaxResolutionHeight: 480 } => value with { MaxResolutionHeight = 720, BitrateKbps = 2000 },
        { MaxResolutionHeight: 720 } => value with { MaxResolutionHeight = 1080, BitrateKbps = 3000 },
        { FpsLimit: < 20 } => value with { FpsLimit = 20, BitrateKbps = 4000 },
        { FpsLimit: < 30 } => value with { FpsLimit = 30, BitrateKbps = 6000 },
        { MaxResolutionHeight: not null } => value with { FpsLimit = 60, BitrateKbps = 9000 },
        _ => value
    };
}
