namespace PelroTro.Transport.Commands;

/// <summary>How long an engineer waits for a dispatched command, from the command's own deadline.</summary>
public static class CommandDispatchPolicy
{
    public static readonly TimeSpan MaximumTimeout = TimeSpan.FromMinutes(15);

    /// <summary>Time left until <paramref name="deadlineUtc"/>, never negative and never above <see cref="MaximumTimeout"/>.</summary>
    public static TimeSpan CalculateTimeout(DateTimeOffset deadlineUtc, DateTimeOffset? nowUtc = null)
    {
        var remaining = deadlineUtc - (nowUtc ?? DateTimeOffset.UtcNow);
        // A deadline 40 minutes away gives 15 minutes; one already past gives zero, so a wait is
        // never negative.
        return remaining <= TimeSpan.Zero ? TimeSpan.Zero
            : remaining > MaximumTimeout ? MaximumTimeout
            : remaining;
    }
}
