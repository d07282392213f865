namespace PelroTro.Core.Configuration;

/// <summary>Settings of the gateway's raw L3 forwarder over WinDivert (section "RawL3Forwarder").</summary>
public sealed class RawL3ForwarderOptions
{
    public const string SectionName = "RawL3Forwarder";

    public bool Enabled { get; set; }

    /// <summary>Path to WinDivert.dll; empty or relative resolves beside the application.</summary>
    public string WinDivertDllPath { get; set; } = "";
    public int WinDivertQueueLength { get; set; } = 8192;
    public int WinDivertQueueTimeMs { get; set; } = 128;

    public int TranslatedPortStart { get; set; } = 40_000;
    public int TranslatedPortEnd { get; set; } = 59_999;
    public int MaxMappingsPerSession { get; set; } = 65_536;
    public int MaxMappingsTotal { get; set; } = 262_144;
    public int TcpEstablishedIdleMinutes { get; set; } = 720;
    public int TcpClosingTimeoutSeconds { get; set; } = 120;
    public int UdpIdleSeconds { get; set; } = 180;
    public int IcmpIdleSeconds { get; set; } = 30;
}
