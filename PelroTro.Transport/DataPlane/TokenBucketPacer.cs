/*
 * Paces sends with a token bucket measured in bytes. Tokens refill at the current rate up to the
 * burst size. Reserve returns how long the caller should wait before sending the given bytes. A
 * reservation that overdraws the bucket moves the bucket's clock into the future, so later
 * reservations queue behind it. Rate changes take effect on the next refill.
 */
namespace PelroTro.Transport.DataPlane;

public sealed class TokenBucketPacer
{
    private double _rate;
    private readonly double _burst;
    private readonly object _gate = new();
    private double _tokens;
    private DateTimeOffset _updatedAtUtc;

    public TokenBucketPacer(long bytesPerSecond, long burstBytes)
    {
        _rate = Math.Max(1, bytesPerSecond);
        _burst = Math.Max(1, burstBytes);
        _tokens = Math.Max(1, burstBytes);
    }

    public TimeSpan Reserve(int bytes, DateTimeOffset now)
    {
        lock (_gate)
        {
            // The first call starts the clock, so the initial full burst is available immediately.
            if (_updatedAtUtc == default)
            {
                _updatedAtUtc = now;
            }

            // now can be earlier than the clock after an overdraw, so negative elapsed time is
            // treated as zero.
            var elapsedSeconds = Math.Max(0, (now - _updatedAtUtc).TotalSeconds);
            _tokens = Math.Min(_burst, _tokens + (elapsedSeconds * _rate));
            if (now > _updatedAtUtc)
            {
                _updatedAtUtc = now;
            }

            if (_tokens >= bytes)
            {
                _tokens -= bytes;
                return TimeSpan.Zero;
            }

            var missing = bytes - _tokens;
            _tokens = 0;
            // Rate 1000, 200 tokens, 700 bytes requested at the clock time: 500 bytes are missing,
            // so the wait is 0.5 s. A following 100-byte request at the same now waits 0.5 s plus
            // 0.1 s, which is 0.6 s.
            var wait = (_updatedAtUtc - now) + TimeSpan.FromSeconds(missing / _rate);
            _updatedAtUtc = now + wait;
            return wait;
        }
    }

    public long CurrentBytesPerSecond
    {
        get
        {
            lock (_gate)
            {
                return (long)_rate;
            }
        }
    }

    public void SetRate(long bytesPerSecond)
    {
        lock (_gate)
        {
            _rate = Math.Max(1, bytesPerSecond);
            // Existing tokens are kept, bounded by the burst, so a rate change neither refills nor
            // empties the bucket.
            _tokens = Math.Min(_tokens, _burst);
        }
    }
}
