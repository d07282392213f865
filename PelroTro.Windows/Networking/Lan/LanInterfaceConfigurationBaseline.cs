namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// Configuration IPv4 d'une interface avant qu'une adresse temporaire n'y soit ajoutée,
/// pour la rétablir ensuite (DHCP, adresses, passerelles, DNS).
/// </summary>
public sealed record LanInterfaceConfigurationBaseline(
    bool DhcpEnabled,
    IReadOnlyList<LanIpv4Address> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers);
