using Microsoft.Extensions.Logging;

namespace PelroTro.Diagnostics.Logging;

public sealed class PelroTroFileLoggerOptions
{
    public string Role { get; set; } = "unknown";
    public string DisplayId { get; set; } = "unknown-id";
    public string LogDirectory { get; set; } = "logs";
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;
    public int RetentionDays { get; set; } = 2;
    public long MaxFileSizeBytes { get; set; } = 20 * 1024 * 1024;
    public long MaxTotalSizeBytes { get; set; } = 50 * 1024 * 1024;
    public int MaintenanceIntervalMinutes { get; set; } = 60;
    public int QueueCapacity { get; set; } = 8192;
    public long MaxQueuedBytes { get; set; } = 8 * 1024 * 1024;
    public int BufferSizeBytes { get; set; } = 64 * 1024;
}
