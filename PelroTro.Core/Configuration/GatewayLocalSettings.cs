namespace PelroTro.Core.Configuration;

/// <summary>
/// Locally saved overrides of <see cref="GatewayOptions"/>. A null value means
/// "not overridden": the configured value stays.
/// </summary>
public sealed class GatewayLocalSettings
{
    public string? GatewayObjectName { get; set; }
    public string? PublishedSubnet { get; set; }
    public List<string>? PublishedSubnets { get; set; }
    public bool? AllowDiscoveryTraffic { get; set; }
    public bool? AllowBroadcastTraffic { get; set; }
    public bool? AllowMulticastTraffic { get; set; }
    public string? LanProbeTarget { get; set; }
    public string? LanInterfaceId { get; set; }
    public string? LanTemporaryAddress { get; set; }
    public int? LanTemporaryPrefixLength { get; set; }
    public bool KeepAwakeEnabled { get; set; }
}
