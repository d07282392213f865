namespace PelroTro.Windows.Networking.Lan;

/// <summary>Réponse d'un hôte sondé pendant le balayage d'un sous-réseau LAN.</summary>
public sealed record LanScanReply(
    string Address,
    bool Responded,
    long? RoundtripTimeMs,
    string Error = "");
