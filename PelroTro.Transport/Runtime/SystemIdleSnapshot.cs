namespace PelroTro.Transport.Runtime;

/// <summary>
/// One reading of how busy the computer is: user input idle time, whole-system CPU load
/// and network throughput. A null value means the reading was unavailable.
/// </summary>
public sealed record SystemIdleSnapshot(
    DateTimeOffset CapturedAtUtc,
    TimeSpan? UserIdleTime,
    double? SystemCpuPercent,
    long? NetworkBytesPerSecond,
    bool IsIdle);
