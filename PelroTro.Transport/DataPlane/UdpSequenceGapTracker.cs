/*
 * Watches incoming sequence numbers and records the highest seen and each forward gap. Sequence
 * numbers skipped within a recent window are held in a set, so later out-of-order arrivals can be
 * counted as recovered. Packets at or below the highest update the largest reorder distance. All
 * updates and Snapshot share one lock, so a snapshot is internally consistent.
 */
namespace PelroTro.Transport.DataPlane;

public sealed record UdpSequenceGapSnapshot(
    ulong HighestSequence,
    long GapEvents,
    long MissingEstimate,
    long RecoveredOutOfOrder,
    int OutstandingRecentMissing,
    ulong MaxReorderDistance);

public sealed class UdpSequenceGapTracker
{
    private readonly int _recentWindow;
    private readonly HashSet<ulong> _recentMissing;
    private readonly object _gate = new();
    private ulong _highest;
    private long _gapEvents;
    private long _missingEstimate;
    private long _recoveredOutOfOrder;
    private ulong _maxReorderDistance;
    private bool _hasHighest;

    public UdpSequenceGapTracker(int recentWindow = 8192)
    {
        // The window is clamped to 128..65536 entries, which bounds both the missing set and the
        // work per jump.
        _recentWindow = Math.Clamp(recentWindow, 128, 65536);
        _recentMissing = new HashSet<ulong>();
    }

    public void Observe(ulong sequence)
    {
        lock (_gate)
        {
            // The first sequence only sets the baseline; nothing before it counts as missing.
            if (!_hasHighest)
            {
                _highest = sequence;
                _hasHighest = true;
                return;
            }

            if (sequence > _highest)
            {
                // Highest 10 followed by 14 gives 3 missing (11, 12, 13) and one gap event.
                var missing = sequence - _highest - 1;
                if (missing > 0)
                {
                    _gapEvents++;
                    _missingEstimate = SaturatingAdd(_missingEstimate, missing);
                    // Only sequences within the window below the new one are recorded. With window
                    // 128, highest 10 and sequence 1000, entries 872 through 999 are added while
                    // the estimate grows by 989.
                    var retainedFirst = sequence > (ulong)_recentWindow
                        ? sequence - (ulong)_recentWindow
                        : 0;
                    for (var missingSequence = Math.Max(_highest + 1, retainedFirst);
                         missingSequence < sequence;
                         missingSequence++)
                    {
                        _recentMissing.Add(missingSequence);
                    }
                }

                _highest = sequence;
                var cutoff = _highest > (ulong)_recentWindow
                    ? _highest - (ulong)_recentWindow
                    : 0;
                // Iterate the bounded missing set rather than scanning every
                // possible sequence number in the old highest..cutoff interval.
                // A one-packet forward jump on a quiet stream therefore costs
                // O(recent_window), not O(sequence_distance).
                _recentMissing.RemoveWhere(value => value < cutoff);
                return;
            }

            // A repeat of the highest sequence lands here with distance 0. Since Remove succeeds
            // only once, each skipped number is counted as recovered at most once.
            var reordering = _highest - sequence;
            if (reordering > _maxReorderDistance)
            {
                _maxReorderDistance = reordering;
            }
            if (_recentMissing.Remove(sequence))
            {
                _recoveredOutOfOrder++;
            }
        }
    }

    public UdpSequenceGapSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new UdpSequenceGapSnapshot(
                _highest,
                _gapEvents,
                _missingEstimate,
                _recoveredOutOfOrder,
                _recentMissing.Count,
                _maxReorderDistance);
        }
    }

    /// <summary>
    /// Adds without overflowing, clamping the result at long.MaxValue once the headroom left by
    /// current is smaller than value.
    /// </summary>
    private static long SaturatingAdd(long current, ulong value)
    {
        return value <= (ulong)(long.MaxValue - current)
            ? current + (long)value
            : long.MaxValue;
    }
}
