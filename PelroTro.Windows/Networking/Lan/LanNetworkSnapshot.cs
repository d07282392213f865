namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// Photographie immuable de la topologie réseau locale.
/// </summary>
public sealed record LanNetworkSnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<LanAdapterDescriptor> Adapters,
    IReadOnlyList<LanDiagnosticIssue> Issues);
