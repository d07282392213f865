namespace PelroTro.Transport.Diagnostics;

/// <summary>Whole-system CPU times (GetSystemTimes) and physical memory (GlobalMemoryStatusEx).</summary>
public sealed record SystemResourceSnapshot(
    TimeSpan IdleTime,
    TimeSpan KernelTime,
    TimeSpan UserTime,
    long TotalPhysicalBytes,
    long AvailablePhysicalBytes);
