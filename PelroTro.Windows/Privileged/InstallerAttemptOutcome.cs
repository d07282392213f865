/*
 * Maps an installer launch to a status plus an exit or native error code. Exit 0 succeeds, and
 * exit 2 or declined elevation counts as cancelled before install. Anything else fails.
 */
namespace PelroTro.Windows.Privileged;

internal sealed record InstallerAttemptOutcome(
    InstallerAttemptStatus Status,
    int? ExitCode,
    int? NativeErrorCode)
{
    internal static InstallerAttemptOutcome FromExitCode(int exitCode) => new(exitCode switch
    {
        0 => InstallerAttemptStatus.Succeeded,
        2 => InstallerAttemptStatus.CancelledBeforeInstall,
        _ => InstallerAttemptStatus.Failed
    }, exitCode, null);

    internal static InstallerAttemptOutcome FromStartFailure(System.ComponentModel.Win32Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new(error.NativeErrorCode == 1223 // User declined UAC before installer execution.
            ? InstallerAttemptStatus.CancelledBeforeInstall
            : InstallerAttemptStatus.Failed, null, error.NativeErrorCode);
    }

    internal static async Task<InstallerAttemptOutcome> RunAsync(
        Func<CancellationToken, Task> authorize,
        Func<CancellationToken, Task<int>> start,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(authorize);
        ArgumentNullException.ThrowIfNull(start);
        // Authorization is awaited before the cancellation check, so a token cancelled by then
        // keeps start from running. Failures of authorize are not caught and propagate.
        await authorize(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        try
        {
            return FromExitCode(await start(token).ConfigureAwait(false));
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            return FromStartFailure(error);
        }
    }
}
