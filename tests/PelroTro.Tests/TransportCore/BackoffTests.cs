/*
 * Tests two retry helpers for control-plane traffic: a backoff state that doubles delays and
 * rate-limits logging, and a request wrapper that retries only transport failures.
 * `FailureBackoffState` is driven purely by the timestamps passed in, so the test controls time.
 * `ExecuteAsync` is run with a zero delay so retries happen immediately.
 */
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Runtime;
using Xunit;

namespace PelroTro.Tests.TransportCore;

public sealed class BackoffTests
{
    [Fact]
    public void Failure_delay_doubles_up_to_the_maximum_and_logs_are_rate_limited()
    {
        // The arguments are initial delay 5 s, cap 30 s and log interval 1 min. Failures at
        // seconds 0–4 give 5, 10, 20, then 40 capped to 30, then 30 again.
        var backoff = new FailureBackoffState(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
        var start = DateTimeOffset.Parse("2026-01-01T00:00:00Z");

        var decisions = Enumerable.Range(0, 5).Select(i => backoff.RecordFailure(start.AddSeconds(i))).ToArray();
        // Two minutes after the first failure the log interval has passed, so this failure logs
        // and reports the four failures silenced since the last log.
        var afterInterval = backoff.RecordFailure(start.AddMinutes(2));
        // The first success after failures reports a recovery with six failures counted; a second
        // success with no failures in between returns null.
        var recovery = backoff.RecordSuccess();
        var again = backoff.RecordSuccess();
        // After recovery the schedule restarts at the initial 5 s and logs again, even at the same
        // timestamp as the previous failure.
        var fresh = backoff.RecordFailure(start.AddMinutes(2));

        Assert.Equal([5, 10, 20, 30, 30], decisions.Select(decision => decision.RetryDelay.TotalSeconds));
        Assert.Equal([true, false, false, false, false], decisions.Select(decision => decision.ShouldLog));
        Assert.True(afterInterval.ShouldLog);
        Assert.Equal(4, afterInterval.SuppressedFailures);
        Assert.Equal(new FailureRecovery(6, 0), recovery);
        Assert.Null(again);
        Assert.Equal(TimeSpan.FromSeconds(5), fresh.RetryDelay);
        Assert.True(fresh.ShouldLog);
    }

    [Fact]
    public void Request_retry_repeats_a_transport_failure_then_succeeds()
    {
        var attempts = 0;

        // The first attempt throws synchronously inside the delegate rather than returning a
        // faulted task, and `ExecuteAsync` still treats it as a retryable failure.
        var result = ControlPlaneRequestRetry.ExecuteAsync<int>(_ =>
            ++attempts == 1 ? throw new HttpRequestException("refused") : Task.FromResult(42),
            retryDelay: TimeSpan.Zero).GetAwaiter().GetResult();

        Assert.Equal(42, result);
        Assert.Equal(2, attempts);
    }

    /// <summary>
    /// `HttpRequestException` and `TaskCanceledException` use the whole budget of three attempts;
    /// `InvalidDataException` is thrown after one.
    /// </summary>
    public static TheoryData<Exception, int> Failures => new()
    {
        { new HttpRequestException("refused"), 3 },
        { new TaskCanceledException("timeout"), 3 },
        { new InvalidDataException("bad reply"), 1 },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task Request_retry_gives_up_after_the_attempt_budget_and_never_retries_other_errors(Exception failure, int expectedAttempts)
    {
        var attempts = 0;

        var thrown = await Assert.ThrowsAnyAsync<Exception>(() => ControlPlaneRequestRetry.ExecuteAsync<int>(_ =>
        {
            attempts++;
            throw failure;
        }, maxAttempts: 3, retryDelay: TimeSpan.Zero));

        // The caller receives the same exception instance, not a wrapper.
        Assert.Same(failure, thrown);
        Assert.Equal(expectedAttempts, attempts);
    }
}
