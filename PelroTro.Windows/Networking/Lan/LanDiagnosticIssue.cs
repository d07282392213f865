namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// Anomalie réseau potentielle détectée pendant la préparation LAN.
/// </summary>
public sealed record LanDiagnosticIssue(
    string Code,
    LanDiagnosticSeverity Severity,
    string Message);
