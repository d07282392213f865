namespace PelroTro.Core.Configuration;

/// <summary>Product mode settings: section "ProductMode". The engineer app binds the section; nothing reads a value from it yet.</summary>
public sealed class ProductModeOptions
{
    public const string SectionName = "ProductMode";
}
