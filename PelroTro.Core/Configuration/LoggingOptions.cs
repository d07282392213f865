namespace PelroTro.Core.Configuration;

/// <summary>File logging of the desktop apps: section "Logging" (read beside the host's own logging settings).</summary>
public sealed class LoggingOptions
{
    public const string SectionName = "Logging";

    public bool EnableFileLogging { get; set; } = true;

    /// <summary>Log folder; the runtime log directory when empty.</summary>
    public string LogDirectory { get; set; } = "";

    /// <summary>Minimum level written to the file (a Microsoft.Extensions.Logging.LogLevel name).</summary>
    public string LogLevel { get; set; } = "Information";

    public int RetentionDays { get; set; } = 2;

    public long MaxFileSizeBytes { get; set; } = 20 * 1024 * 1024;

    public long MaxTotalSizeBytes { get; set; } = 50 * 1024 * 1024;

    public int MaintenanceIntervalMinutes { get; set; } = 60;
}
