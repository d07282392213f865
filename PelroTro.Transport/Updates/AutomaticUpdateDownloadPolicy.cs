using PelroTro.Transport.Runtime;

namespace PelroTro.Transport.Updates;

public sealed record AutomaticUpdateDownloadDecision(
    bool CanDownload,
    int SatisfiedConditionCount,
    string Summary);

/// <summary>
/// Background download starts when at least two of three conditions hold: no active session,
/// system CPU at or below its limit, network traffic at or below its limit. An unavailable
/// reading does not count as satisfied.
/// </summary>
public static class AutomaticUpdateDownloadPolicy
{
    public const int RequiredConditions = 2;

    public static AutomaticUpdateDownloadDecision Evaluate(
        bool hasActiveSession,
        SystemIdleSnapshot? sample,
        int maxSystemCpuPercent,
        long maxNetworkBytesPerSecond)
    {
        var noSession = !hasActiveSession;
        var cpu = sample?.SystemCpuPercent;
        var network = sample?.NetworkBytesPerSecond;
        // A null sample leaves both the CPU and network conditions unsatisfied.
        var cpuLow = cpu is { } cpuValue && cpuValue <= maxSystemCpuPercent;
        var networkLow = network is { } networkValue && networkValue <= maxNetworkBytesPerSecond;
        // For example, no session plus a low network reading with unknown CPU gives 2, so the
        // download is allowed.
        var satisfied = (noSession ? 1 : 0) + (cpuLow ? 1 : 0) + (networkLow ? 1 : 0);
        var summary = string.Join("; ",
            (noSession ? "нет активной сессии" : "идёт сессия") + Mark(noSession),
            (cpu is null ? "загрузка ЦП неизвестна" : $"ЦП {cpu:0}% (порог {maxSystemCpuPercent}%)") + Mark(cpuLow),
            (network is null ? "сетевой трафик неизвестен" : $"сеть {network / 1024} КБ/с (порог {maxNetworkBytesPerSecond / 1024} КБ/с)") + Mark(networkLow));
        return new AutomaticUpdateDownloadDecision(satisfied >= RequiredConditions, satisfied, summary);
    }

    private static string Mark(bool satisfied) => satisfied ? " ✓" : " ✗";
}
