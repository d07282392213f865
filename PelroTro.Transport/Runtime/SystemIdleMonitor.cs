/*
 * Builds idle snapshots from three readings: time since the last user input, CPU load and network
 * byte rate. CPU and network values are deltas against the previous call, so the lock keeps
 * concurrent Sample calls from interleaving updates to that shared state. A sample counts as idle
 * when at least two readings fall within their thresholds.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using PelroTro.Transport.Diagnostics;

namespace PelroTro.Transport.Runtime;

/// <summary>
/// Samples user input idle time (GetLastInputInfo), whole-system CPU load and network
/// throughput since the previous sample. The computer counts as idle when two of the
/// three readings are quiet; an unavailable reading does not count as quiet.
/// </summary>
public sealed class SystemIdleMonitor : ISystemIdleMonitor
{
    public static readonly TimeSpan UserIdleThreshold = TimeSpan.FromMinutes(5);
    public const double CpuIdleThresholdPercent = 15;
    public const long NetworkIdleThresholdBytesPerSecond = 64 * 1024;

    private readonly object _sync = new();
    private SystemResourceSnapshot? _previousCpu;
    private (DateTimeOffset At, long Bytes)? _previousNetwork;

    public SystemIdleSnapshot Sample()
    {
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            var userIdle = ReadUserIdleTime();

            var cpu = WindowsSystemResourceSampler.Read();
            var cpuPercent = WindowsSystemResourceSampler.CalculateCpuPercent(_previousCpu, cpu);
            _previousCpu = cpu;

            long? networkRate = null;
            var bytes = ReadNetworkBytes();
            if (bytes is { } total)
            {
                // A rate needs an earlier sample, a later clock and a total that did not drop,
                // since an adapter going down can lower it; otherwise the rate stays null.
                // Example: 1,000,000 bytes over 2 s gives 500,000 B/s, which is above the 65,536
                // limit.
                if (_previousNetwork is { } previous && now > previous.At && total >= previous.Bytes)
                    networkRate = (long)((total - previous.Bytes) / (now - previous.At).TotalSeconds);
                _previousNetwork = (now, total);
            }

            // Lifted comparisons with a null userIdle or networkRate yield false, so a missing
            // reading never counts as quiet.
            var quiet = (userIdle >= UserIdleThreshold ? 1 : 0)
                        + (cpuPercent <= CpuIdleThresholdPercent ? 1 : 0)
                        + (networkRate <= NetworkIdleThresholdBytesPerSecond ? 1 : 0);
            return new SystemIdleSnapshot(now, userIdle, cpuPercent, networkRate, quiet >= 2);
        }
    }

    private static TimeSpan? ReadUserIdleTime()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Size must be filled in before the Win32 call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return null;
        // Both counters are milliseconds since boot; the 32-bit one wraps every 49.7 days.
        var idleMilliseconds = unchecked((uint)Environment.TickCount64 - info.Time);
        return TimeSpan.FromMilliseconds(idleMilliseconds);
    }

    private static long? ReadNetworkBytes()
    {
        try
        {
            long total = 0;
            // Bytes sent plus received are summed only over adapters that are up and not loopback.
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var statistics = adapter.GetIPStatistics();
                total += statistics.BytesReceived + statistics.BytesSent;
            }
            return total;
        }
        catch (NetworkInformationException)
        {
            // When statistics can't be read, the result is null and this sample has no network
            // rate.
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
