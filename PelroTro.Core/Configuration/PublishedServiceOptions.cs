namespace PelroTro.Core.Configuration;

/// <summary>A LAN service the gateway publishes to engineers (e.g. RDP on an HMI).</summary>
public sealed class PublishedServiceOptions
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Protocol { get; set; } = "tcp";
}
