namespace PelroTro.Shared.Theming;

/// <summary>Saved appearance: palette, light or dark mode, and the defaults revision it was written under.</summary>
public sealed record AppThemeSelection(string PaletteId, AppThemeMode Mode)
{
    /// <summary>
    /// Zero when the field is missing from the JSON, which counts as outdated on load.
    /// </summary>
    public int DefaultsRevision { get; init; }
}
