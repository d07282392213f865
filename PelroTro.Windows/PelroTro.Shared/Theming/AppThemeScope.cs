/*
 * Names the two application roles, Engineer and Client, for theming.
 */
namespace PelroTro.Shared.Theming;

public enum AppThemeScope
{
    Engineer,
    Client
}
