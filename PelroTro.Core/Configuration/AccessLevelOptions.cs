namespace PelroTro.Core.Configuration;

/// <summary>Server-issued access levels and session permits: section "AccessLevels".</summary>
public sealed class AccessLevelOptions
{
    public const string SectionName = "AccessLevels";

    /// <summary>Server-issued permits (the account's access level, e.g. Free's equipment-IP limit) are enforced.</summary>
    public bool Enabled { get; set; } = true;
}
