namespace PelroTro.Core.Configuration;

/// <summary>Gateway built into the engineer app: section "EngineerGateway".</summary>
public sealed class EngineerGatewayOptions
{
    public const string SectionName = "EngineerGateway";

    public bool Enabled { get; set; }

    /// <summary>Object name to register; "Этот компьютер (machine)" when empty.</summary>
    public string ObjectName { get; set; } = "";

    /// <summary>Route to publish; the gateway runtime configuration's when empty.</summary>
    public string PublishedSubnet { get; set; } = "";

    /// <summary>LAN probe target; the gateway runtime configuration's when empty.</summary>
    public string LanProbeTarget { get; set; } = "";
}
