/*
 * Settings and data-shape classes with no behaviour. Every property is public, settable and
 * pre-filled, so an unset value keeps the default shown. Five option classes carry a SectionName
 * constant naming their configuration section. ServerCatalogDocument and ServerCatalogEntry
 * describe the server catalog, whose file name comes from ServerCatalogOptions. Units are in
 * property names (Ms, Seconds, Minutes, Bytes, Percent), so any new default must match that unit.
 */
namespace PelroTro.Core.Configuration;

public sealed class ServerCatalogOptions
{
  public const string SectionName = "ServerCatalog";

  public string FileName { get; set; } = "servers.json";

  public bool MigrateKnownLegacyPrimary { get; set; }
  public string[] LegacyPrimaryBaseUrls { get; set; } = Array.Empty<string>();
  /// <summary>
  /// Each entry is a 64-character lowercase hex string, the form of a SHA-256 digest, so a legacy
  /// primary URL can be listed by digest while the plain LegacyPrimaryBaseUrls list starts empty.
  /// </summary>
  public string[] LegacyPrimaryBaseUrlSha256 { get; set; } =
  {
    "84f9bf8f3728a84696cf6f540e6d7a598689938071c7ecf90231815c37b47268",
    "8b4a45581b4e0228f38f1f176711808ebc007241b290888a54361061b24dca0d"
  };

  public bool PublicReleaseProfile { get; set; }
  public string ProductionServerId { get; set; } = "primary";
  public string PublicProfileMigrationId { get; set; } = "public-production-profile-v1";
  public string[] KnownLegacyStagingServerIds { get; set; } = { "staging" };
  public string[] KnownLegacyStagingBaseUrls { get; set; } = Array.Empty<string>();
  /// <summary>
  /// The staging and public-fallback groups repeat the primary pattern: an ID list, a plain URL
  /// list that starts empty, and a digest list with one entry.
  /// </summary>
  public string[] KnownLegacyStagingBaseUrlSha256 { get; set; } =
  {
    "8c72d09e0d46726dbebe23c62ca5a2c09e98f9a2b334d34bd263a0954d15f7fe"
  };
  public string[] KnownLegacyPublicFallbackServerIds { get; set; } = { "fallback-ip-8083" };
  public string[] KnownLegacyPublicFallbackBaseUrls { get; set; } = Array.Empty<string>();
  public string[] KnownLegacyPublicFallbackBaseUrlSha256 { get; set; } =
  {
    "42e5b95344397389424fe0698490b66f800c0cece16c7df801ac5b99eab6c3f9"
  };
}

public sealed class ServerCatalogDocument
{
  public string? ActiveServerId { get; set; }
  /// <summary>
  /// A new document defaults to AutoFailover, and both lists start empty rather than null.
  /// </summary>
  public ServerFailoverPolicy FailoverPolicy { get; set; } = ServerFailoverPolicy.AutoFailover;
  public List<string> AppliedMigrations { get; set; } = new();
  public List<ServerCatalogEntry> Servers { get; set; } = new();
}

public sealed class ServerCatalogEntry
{
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  public string BaseUrl { get; set; } = "";

  public bool Enabled { get; set; } = true;
  /// <summary>
  /// Every entry starts enabled at priority 100, so entries left at the defaults tie on priority.
  /// </summary>
  public int Priority { get; set; } = 100;
}

public sealed class ServerConnectionOptions
{
  public const string SectionName = "ServerConnection";

  public string ServerBaseUrl { get; set; } = "http://localhost:8080";
  public string InsecureHttpCompatibilityOrigin { get; set; } = "";

  public bool AutoFailoverEnabled { get; set; } = true;

  public string[] FallbackBaseUrls { get; set; } = Array.Empty<string>();

  public string FallbackConnectIpAddress { get; set; } = "";

  /// <summary>
  /// The 15,000 ms probe timeout is three times the 5,000 ms HTTP timeout, and primary recovery is
  /// measured in seconds (60), unlike the millisecond timings around it.
  /// </summary>
  public int EndpointProbeTimeoutMs { get; set; } = 15_000;
  public string HealthCheckPath { get; set; } = "api/health";
  public int PrimaryPreferenceDelayMs { get; set; } = 1_500;
  public int PrimaryRecoveryIntervalSeconds { get; set; } = 60;

  public string ControlWebSocketPath { get; set; } = "/ws/control";

  public int HttpTimeoutMs { get; set; } = 5_000;
}

public sealed class SftpOptions
{
  public const string SectionName = "Sftp";

  public bool Allowed { get; set; } = true;
  public string HostExecutablePath { get; set; } = "PelroTro.SftpHost.exe";
  public int MaxChannels { get; set; } = 2;
}

public sealed class UdpDataPlaneOptions
{
  public const string SectionName = "UdpDataPlane";
  /// <summary>
  /// The UDP data plane defaults to off, with a zero rate limit and adaptive pacing disabled.
  /// </summary>
  public bool Enabled { get; set; }
  public long RateLimitBytesPerSecond { get; set; }
  public bool AdaptivePacingEnabled { get; set; }
  public string RelayHost { get; set; } = "203.0.113.10";
  public int RelayPort { get; set; } = 51830;
  public int ProtocolVersion { get; set; } = 1;
  public int MaxDatagramBytes { get; set; } = 1200;
  public int KeepAliveSeconds { get; set; } = 15;
  public int EndpointRegistrationSeconds { get; set; } = 10;
  public int RegistrationTimeoutSeconds { get; set; } = 5;
  public int FallbackRetrySeconds { get; set; } = 10;
  public int SilenceFallbackSeconds { get; set; } = 35;
  public int AntiReplayWindowSize { get; set; } = 1024;
  public int SendQueueCapacity { get; set; } = 512;
  public int ReceiveQueueCapacity { get; set; } = 512;
  public int HighPriorityQueueCapacity { get; set; } = 128;
  public int ControlQueueCapacity { get; set; } = 32;
  public int AcknowledgementQueueCapacity { get; set; } = 256;
  public int CriticalBurstLimit { get; set; } = 4;
  public int AcknowledgementBurstLimit { get; set; } = 8;
  public int ReceiveBatchSize { get; set; } = 64;
  public int ReceiveWorkerCount { get; set; } = 4;
  /// <summary>
  /// Taking the percentages against a current rate of 1,000,000 B/s, a 10 percent decrease gives
  /// 900,000 and a 15 percent increase gives 1,150,000; 96,000 B/s is the named minimum.
  /// </summary>
  public long MinimumRateLimitBytesPerSecond { get; set; } = 96_000;
  public int PacingBadSamplesBeforeDecrease { get; set; } = 3;
  public int PacingGoodSamplesBeforeIncrease { get; set; } = 2;
  public int PacingDecreasePercent { get; set; } = 10;
  public int PacingIncreasePercent { get; set; } = 15;
  public int PacingBurstBytes { get; set; } = 24_000;
  /// <summary>
  /// 1,048,576 and 4,194,304 are 1 MiB and 4 MiB, so the default receive buffer is four times the
  /// send buffer.
  /// </summary>
  public int SocketSendBufferBytes { get; set; } = 1_048_576;
  public int SocketReceiveBufferBytes { get; set; } = 4_194_304;
  public int MaxDataQueueDelayMs { get; set; } = 250;
  public bool AdaptiveDataQueueDelayEnabled { get; set; } = true;
  /// <summary>
  /// Read as a round-trip multiplier, a 100 ms round trip gives 600 ms, which is above the fixed
  /// 250 ms but under the 1,500 ms ceiling.
  /// </summary>
  public int DataQueueDelayRttMultiplier { get; set; } = 6;
  public int MaxAdaptiveDataQueueDelayMs { get; set; } = 1_500;
  public int DiagnosticsIntervalSeconds { get; set; } = 60;
  /// <summary>
  /// 256 packets of at most 1,200 bytes each total 307,200 bytes, far below the 4 MiB byte limit,
  /// so with the defaults the packet count is reached first.
  /// </summary>
  public int ReassemblyMaxPackets { get; set; } = 256;
  public int ReassemblyMaxBytes { get; set; } = 4_194_304;
  public int ReassemblyTimeoutMs { get; set; } = 2_000;
  public bool EnableWebSocketFallback { get; set; } = true;
}
public sealed class UpdateOptions
{
  public const string SectionName = "Updates";

  public bool Enabled { get; set; } = true;
  public string Channel { get; set; } = "dev";
  public string CurrentVersion { get; set; } = "0.1.0-dev";
  public string ProductName { get; set; } = "";
  public string ManifestUrl { get; set; } = "https://updates.example/releases/dev/manifest.json";
  public int CheckIntervalMinutes { get; set; } = 60;
  public int DownloadTimeoutMinutes { get; set; } = 30;

  public bool DownloadAutomatically { get; set; } = true;
  public int DownloadReadinessPollSeconds { get; set; } = 15;
  public int DownloadMaxSystemCpuPercent { get; set; } = 15;
  /// <summary>
  /// 64 * 1024 is 65,536 bytes per second, checked together with a 15 percent system CPU cap every
  /// 15 seconds.
  /// </summary>
  public long DownloadMaxNetworkBytesPerSecond { get; set; } = 64 * 1024;

  public bool InstallAutomatically { get; set; } = true;
  public int InstallPollSeconds { get; set; } = 1;

  public int ArtifactCleanupDelaySeconds { get; set; } = 60;
  public int ArtifactMaintenanceIntervalMinutes { get; set; } = 15;
}
