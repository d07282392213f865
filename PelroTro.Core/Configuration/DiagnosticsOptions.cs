namespace PelroTro.Core.Configuration;

/// <summary>Diagnostics settings ("Diagnostics" section): local event queue, upload and bundle delivery.</summary>
public sealed class DiagnosticsOptions
{
  public bool Enabled { get; set; } = true;
  public bool UploadEnabled { get; set; } = true;
  public string? RootPath { get; set; }
  public int RetentionDays { get; set; } = 7;
  public int MaxBatchSize { get; set; } = 100;

  public bool BundleUploadEnabled { get; set; } = true;
  public int BundleUploadPollSeconds { get; set; } = 30;
  public int BundleUploadTimeoutMinutes { get; set; } = 10;
  public long BundleMaxFileBytes { get; set; } = 100L * 1024 * 1024;

  public int StreamingHealthyFlushSeconds { get; set; } = 5;
  public int StreamingConstrainedFlushSeconds { get; set; } = 30;
  public int StreamingPoorFlushSeconds { get; set; } = 60;
  public int StreamingCriticalBatchSize { get; set; } = 20;
  public long StreamingBusyBytesPerSecond { get; set; } = 1024 * 1024;
  public int StreamingMaxLatencyIncreaseMs { get; set; } = 50;
  public int StreamingMaxLatencyIncreasePercent { get; set; } = 50;
}
