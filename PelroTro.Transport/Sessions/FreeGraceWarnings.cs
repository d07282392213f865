/*
 * Turns access snapshots into a grace-period countdown and warnings that each fire once. Accept
 * keeps the newest snapshot and a local timestamp. Tick adds the local time elapsed since then to
 * the server time, computes the seconds left, and gives a notice only when a lower threshold is
 * crossed.
 */
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.Sessions;

public sealed class FreeGraceWarnings {
    /// <summary>
    /// Descending thresholds. For a given number of seconds, the bucket is the smallest threshold
    /// that is greater than or equal to it.
    /// </summary>
    private static readonly int[] Thresholds = [600, 300, 180, 120, 60, 0];
    private readonly TimeProvider _time;
    private AccessSnapshotDto? _snapshot;
    private long _stamp;
    private string? _cycleKey;
    /// <summary>
    /// Starting at int.MaxValue means the first bucket reached always gives a notice.
    /// </summary>
    private int _lastBucket = int.MaxValue;

    public FreeGraceWarnings(TimeProvider? timeProvider = null) => _time = timeProvider ?? TimeProvider.System;

    public void Accept(AccessSnapshotDto snapshot) {
        // Older snapshots are dropped. An equal ServerNow replaces the snapshot but keeps the
        // stamp, so elapsed time still counts from the first receipt.
        if (_snapshot is not null && snapshot.ServerNow < _snapshot.ServerNow) return;
        if (_snapshot is null || snapshot.ServerNow > _snapshot.ServerNow)
            _stamp = _time.GetTimestamp();
        _snapshot = snapshot;
        // The key is non-null only for a Free level in the GRACE state with a deadline. A new
        // cycle or deadline resets the bucket, so its warnings can fire again.
        string? nextCycleKey = snapshot is { Level: "Free", State: "GRACE", GraceDeadline: { } deadline }
            ? $"{snapshot.Cycle}:{deadline.UtcTicks}"
            : null;
        if (_cycleKey != nextCycleKey) {
            _cycleKey = nextCycleKey;
            _lastBucket = int.MaxValue;
        }
    }

    public GracePresentation Tick() {
        var snapshot = _snapshot;
        if (_cycleKey is null || snapshot?.GraceDeadline is not { } deadline)
            return new GracePresentation(false, "", null, null);
        var now = snapshot.ServerNow + _time.GetElapsedTime(_stamp);
        var seconds = Math.Max(0, (int)Math.Ceiling((deadline - now).TotalSeconds));
        // Example: 250 seconds falls in bucket 300, and ceil(250/60)=5 minutes are shown. Ticks
        // from 250 down to 181 stay in bucket 300 with no new notice. Above 600 seconds the bucket
        // is -1, so there is no notice but the countdown still shows.
        var bucket = Thresholds.LastOrDefault(value => seconds <= value, -1);
        string? notice = null;
        if (bucket >= 0 && bucket < _lastBucket) {
            _lastBucket = bucket;
            // In the 600 bucket, 550 seconds shows as 9 minutes and 10 seconds. Exactly 600 shows
            // as 10 minutes.
            notice = seconds == 0
                ? "Время Free истекло. Соединение завершается сервером."
                : bucket is 600
                    ? "Лимит Free исчерпан. Соединение будет принудительно завершено через " +
                      (seconds == 600 ? "10 минут" : $"{seconds / 60} мин. {seconds % 60:00} сек") +
                      ". Сохраните изменения и завершите работу с оборудованием."
                    : $"До принудительного отключения осталось {Math.Max(1, (int)Math.Ceiling(seconds / 60d))} мин.";
        }
        // The countdown is formatted as mm:ss, so 125 seconds shows as 02:05.
        return new GracePresentation(
            true,
            $"Free · до отключения {seconds / 60:00}:{seconds % 60:00}",
            notice,
            seconds);
    }
}

public sealed record GracePresentation(
    bool Visible,
    string Countdown,
    string? Notice,
    int? RemainingSeconds);
