/*
 * Runs an async operation up to maxAttempts times, waiting a fixed delay (750 ms by default)
 * between tries. It retries after an HttpRequestException, or after a TaskCanceledException raised
 * while the caller's token is not cancelled. The exception from the final attempt propagates.
 */
using System.Net.Http;

namespace PelroTro.Transport.ControlPlane;

public static class ControlPlaneRequestRetry
{
    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        int maxAttempts = 2,
        TimeSpan? retryDelay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);
        var delay = retryDelay ?? TimeSpan.FromMilliseconds(750);
        // The loop has no exit test and ends only by returning or by an exception that no filter
        // catches. With the default maxAttempts of 2, a failure on attempt 1 is retried and a
        // failure on attempt 2 is rethrown.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < maxAttempts)
            {
                await DelayBeforeRetryAsync(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < maxAttempts)
            {
                await DelayBeforeRetryAsync(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A zero or negative delay retries at once. The wait observes the token, so cancellation
    /// during it throws instead of retrying.
    /// </summary>
    private static Task DelayBeforeRetryAsync(TimeSpan delay, CancellationToken cancellationToken)
        => delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, cancellationToken);
}
