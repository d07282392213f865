/*
 * Samples whole-system CPU times and physical memory through kernel32, returning null off Windows
 * or when either call fails. CalculateCpuPercent then compares two such samples taken at different
 * moments to get the busy percentage of the interval between them.
 */
using System.Runtime.InteropServices;

namespace PelroTro.Transport.Diagnostics;

/// <summary>Reads whole-system CPU and memory counters through kernel32.</summary>
public static class WindowsSystemResourceSampler
{
    /// <summary>Returns the current counters, or null when Windows does not provide them.</summary>
    public static SystemResourceSnapshot? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The out values are counts of 100-nanosecond units, the same unit as TimeSpan ticks, so
        // they convert directly.
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        // GlobalMemoryStatusEx requires the structure's size in Length before the call.
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref memory)) return null;
        // The ulong byte counts are capped at long.MaxValue before the cast so a huge value cannot
        // wrap negative.
        return new SystemResourceSnapshot(
            TimeSpan.FromTicks(idle),
            TimeSpan.FromTicks(kernel),
            TimeSpan.FromTicks(user),
            (long)Math.Min(memory.TotalPhys, long.MaxValue),
            (long)Math.Min(memory.AvailPhys, long.MaxValue));
    }

    /// <summary>
    /// Busy share of all processors between two readings. Kernel time already includes idle time,
    /// so busy = kernel + user - idle.
    /// </summary>
    public static double? CalculateCpuPercent(SystemResourceSnapshot? previous, SystemResourceSnapshot? current)
    {
        if (previous is null || current is null) return null;
        var idle = (current.IdleTime - previous.IdleTime).Ticks;
        var total = (current.KernelTime - previous.KernelTime + current.UserTime - previous.UserTime).Ticks;
        // Counters that went backwards, a zero total that would divide by zero, or idle above
        // total give null; e.g. idle 30 of total 100 ticks gives 70.0 percent.
        if (idle < 0 || total <= 0 || idle > total) return null;
        return Math.Clamp((total - idle) * 100.0 / total, 0, 100);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// Field order and widths follow MEMORYSTATUSEX so the sequential layout matches what the
    /// native call fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
