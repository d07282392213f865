/*
 * Holds default limits on pending count, pending bytes and attempts, and samples the current
 * process's CPU time, working set and private memory together with a system-wide reading. Sampling
 * failures of the listed kinds return null rather than throwing.
 */
namespace PelroTro.Transport.Diagnostics;

public sealed record DiagnosticBundleQueueLimits(
    int MaxPendingCount = 64,
    long MaxPendingBytes = 268_435_456L,
    int MaxAttempts = 16);

public sealed record ProcessResourceSnapshot(
    TimeSpan TotalProcessorTime,
    long WorkingSetBytes,
    long PrivateBytes,
    SystemResourceSnapshot? System = null);

public sealed class CurrentProcessResourceSampler : IProcessResourceSampler
{
    public ProcessResourceSnapshot? Read()
    {
        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // Refresh drops cached process values so the snapshot shows current counters.
            process.Refresh();
            return new ProcessResourceSnapshot(
                process.TotalProcessorTime,
                process.WorkingSet64,
                process.PrivateMemorySize64,
                WindowsSystemResourceSampler.Read());
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Other exception types still propagate to the caller.
            return null;
        }
    }
}
