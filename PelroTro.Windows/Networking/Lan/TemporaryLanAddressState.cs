namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// État minimal d'une adresse LAN potentiellement déplacée vers l'adaptateur PelroTro.
/// </summary>
public sealed record TemporaryLanAddressState(
    string InterfaceId,
    int InterfaceIndex,
    string Address,
    int PrefixLength,
    bool CreatedByPelroTro,
    DateTimeOffset CreatedAtUtc,
    LanInterfaceConfigurationBaseline? Baseline = null);
