/*
 * Dark and light choices for the application's color theme.
 */
namespace PelroTro.Shared.Theming;

public enum AppThemeMode
{
    Dark,
    Light
}
