/*
 * Waits for an owned process within an initial deadline. If the deadline passes while the process
 * is still running, it calls continuing once and then waits without limit, returning the exit
 * code.
 */
namespace PelroTro.Windows.Privileged;

internal static class InstallerOwnedProcessWait
{
    internal static async Task<int> WaitAsync(
        Func<bool> hasExited,
        Func<CancellationToken, Task> wait,
        Func<int> exitCode,
        Func<Task> continuing,
        CancellationToken initialDeadline)
    {
        var expired = false;
        try { await wait(initialDeadline).ConfigureAwait(false); }
        catch (OperationCanceledException) when (initialDeadline.IsCancellationRequested) { expired = true; }
        if (expired && !hasExited())
        {
            // Exceptions from continuing, other than OutOfMemoryException, are discarded so the
            // unbounded wait still runs. Cancellation from any source other than the deadline
            // propagates.
            try { await continuing().ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
            await wait(CancellationToken.None).ConfigureAwait(false);
        }
        return exitCode();
    }
}
