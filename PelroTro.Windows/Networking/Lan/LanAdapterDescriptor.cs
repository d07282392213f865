using System.Net.NetworkInformation;

namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// Description immuable d'une interface réseau locale pour l'orchestration PelroTro.
/// Ce type ne touche ni Windows Configuration, ni IP Helper, ni Registry.
/// </summary>
public sealed record LanAdapterDescriptor(
    string Id,
    int InterfaceIndex,
    string Name,
    string Description,
    OperationalStatus Status,
    NetworkInterfaceType Type,
    bool IsLikelyVirtual,
    IReadOnlyList<LanIpv4Address> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    bool DhcpEnabled = false,
    bool HasDefaultRoute = false)
{
    /// <summary>
    /// Nom lisible utilisé par PelroTro pour afficher les adaptateurs LAN.
    /// </summary>
    public string DisplayName => $"{Name} — {Description} (ifIndex {InterfaceIndex})";
}
