namespace PelroTro.Core.Configuration;

/// <summary>Gateway (Client) network settings: section "Gateway", overridden by the local settings file.</summary>
public sealed class GatewayOptions
{
    public const string SectionName = "Gateway";

    public string GatewayId { get; set; } = "";
    public string GatewayObjectName { get; set; } = "Промышленный объект";
    public string GatewayDisplayId { get; set; } = "";
    public string PairingCode { get; set; } = "";

    /// <summary>First published route; kept for callers that know a single subnet.</summary>
    public string PublishedSubnet { get; set; } = "";
    public List<string> PublishedSubnets { get; set; } = new();

    /// <summary>Legacy switch: broadcast and multicast together.</summary>
    public bool AllowDiscoveryTraffic { get; set; }
    public bool AllowBroadcastTraffic { get; set; }
    public bool AllowMulticastTraffic { get; set; }

    public string LanProbeTarget { get; set; } = "";
    public string LanInterfaceId { get; set; } = "";
    public string LanTemporaryAddress { get; set; } = "";
    public int LanTemporaryPrefixLength { get; set; } = 24;

    public List<PublishedServiceOptions> PublishedServices { get; set; } = new();

    // The legacy discovery switch counts only when neither protocol is set on its own.
    private bool LegacyDiscoveryOnly => AllowDiscoveryTraffic && !AllowBroadcastTraffic && !AllowMulticastTraffic;

    public bool IsBroadcastTrafficAllowed() => AllowBroadcastTraffic || LegacyDiscoveryOnly;

    public bool IsMulticastTrafficAllowed() => AllowMulticastTraffic || LegacyDiscoveryOnly;
}
