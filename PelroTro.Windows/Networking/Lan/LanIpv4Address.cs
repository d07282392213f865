namespace PelroTro.Windows.Networking.Lan;

/// <summary>Adresse IPv4 d'une interface avec la longueur de son préfixe.</summary>
public sealed record LanIpv4Address(string Address, int PrefixLength);
