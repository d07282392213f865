/*
 * Decides whether a LAN snapshot request should be sent again, and how long each attempt waits. A
 * missing result retries, and Rejected or Cancelled stop. Otherwise a retry is needed until the
 * response carries a snapshot with at least one adapter that also passes the optional readiness
 * check.
 */
namespace PelroTro.Transport.Commands;

/// <summary>
/// Запрос не считается выполненным, пока снимок не готов: иначе короткий reconnect между
/// попытками возвращал бы успех без локальных адаптеров.
/// </summary>
public static class ClientLanSnapshotRetryPolicy
{
    private static readonly int[] AttemptTimeoutSeconds = [8, 12, 20];
    public static int MaxAttempts => AttemptTimeoutSeconds.Length;

    /// <summary>
    /// Out-of-range indexes are clamped: attempt -1 waits 8 seconds and attempt 5 waits 20.
    /// </summary>
    public static int GetTimeoutSeconds(int attemptIndex) =>
        AttemptTimeoutSeconds[Math.Clamp(attemptIndex, 0, AttemptTimeoutSeconds.Length - 1)];

    public static bool ShouldRetry(
        PelroTro.Protocol.Commands.CommandResultRequest? result,
        PelroTro.Protocol.Commands.ClientLanCommandResponse? response,
        Func<PelroTro.Protocol.Commands.ClientLanSnapshotDto, bool>? isSnapshotReady = null)
    {
        if (result is null)
        {
            return true;
        }

        if (result.Result is PelroTro.Protocol.Commands.DeviceCommandResult.Rejected
            or PelroTro.Protocol.Commands.DeviceCommandResult.Cancelled)
        {
            return false;
        }

        return response?.Snapshot is null
            || response.Snapshot.Adapters.Count == 0
            || isSnapshotReady is not null && !isSnapshotReady(response.Snapshot);
    }
}
