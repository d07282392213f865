namespace PelroTro.Core.Configuration;

/// <summary>Server-issued access levels and session permits: section "AccessLevels".</summary>
public sealed class AccessLevelOptions
{
    public const string SectionName = "AccessLevels";

    public bool Enabled { get; set; }
}
