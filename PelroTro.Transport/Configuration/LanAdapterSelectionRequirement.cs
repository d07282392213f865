namespace PelroTro.Transport.Configuration;

/// <summary>Whether LAN exposure must block while the operator inspects adapters.</summary>
public sealed record LanAdapterSelectionRequirement(
    bool Required,
    string Message);
