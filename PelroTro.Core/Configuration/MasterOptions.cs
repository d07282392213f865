namespace PelroTro.Core.Configuration;

/// <summary>Engineer (Master) settings: section "Master".</summary>
public sealed class MasterOptions
{
    public const string SectionName = "Master";

    /// <summary>Name shown to the gateway; the machine name when empty.</summary>
    public string DisplayName { get; set; } = "";
}
