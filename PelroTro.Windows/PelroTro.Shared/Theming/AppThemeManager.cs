/*
 * Keeps a per-scope appearance choice (palette id and light or dark mode) as JSON under the
 * roaming application data folder and turns it into WPF resources. LoadSelection reads the scope's
 * own file. If that is missing, it copies the older shared file into the scope's file, and
 * otherwise it falls back to the dark default palette. Apply normalizes the palette id, picks that
 * palette's light or dark token set, and replaces brushes, swatch colors, gradients and toolbar
 * styles in the application's resource dictionary. Palettes is built once from shared dark and
 * light base themes with per-palette overrides, and settings read and write failures are swallowed
 * rather than thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

namespace PelroTro.Shared.Theming;

public static class AppThemeManager
{
    /// <summary>
    /// Fallback id for a missing or unknown palette, and one of the two palettes whose swatch
    /// colors Apply always publishes.
    /// </summary>
    public const string DefaultPaletteId = "pelrotro";
    /// <summary>
    /// Stamped into every written file, and a loaded file with a lower revision is discarded in
    /// favor of defaults. Raising this resets every stored choice once: a file saved at revision 1
    /// loads as the dark default palette.
    /// </summary>
    private const int CurrentDefaultsRevision = 2;

    /// <summary>
    /// Built once when the class initializes, and lookups ignore case, so "North" and "north" find
    /// the same palette.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ThemePalette> Palettes = CreatePalettes();
    /// <summary>
    /// Shared by reading and writing; indentation only changes how the saved file looks.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Per-user roaming folder; SaveSelection creates it on demand before writing.
    /// </summary>
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelroTro");

    /// <summary>
    /// Scope-independent file, read only when the scope's own file is absent. It is never deleted
    /// here, so each scope copies it into its own file the first time that scope loads.
    /// </summary>
    private static readonly string LegacySettingsPath = Path.Combine(SettingsDirectory, "appearance.json");

    /// <summary>
    /// The scope's own file wins even when the shared file also exists. A malformed scope file
    /// throws into the catch and yields the default without the shared file being consulted.
    /// </summary>
    public static AppThemeSelection LoadSelection(AppThemeScope scope)
    {
        var path = GetSettingsPath(scope);
        try
        {
            if (File.Exists(path))
            {
                return ReadSelectionOrDefault(path);
            }

            if (File.Exists(LegacySettingsPath))
            {
                var selection = ReadSelectionOrDefault(LegacySettingsPath);
                // Writing the copied selection under the scope makes later loads take the first
                // branch. This write swallows its own errors, so a failed copy simply repeats next
                // time.
                SaveSelection(selection, scope);
                return selection;
            }
        }
        catch
        {
            // Ignore settings errors and continue with the default theme.
        }

        // Reached when neither file exists or reading either one threw.
        return CreateDefaultSelection();
    }

    /// <summary>
    /// Writes into Application.Current.Resources, so an Application must be running. Each key gets
    /// a new object rather than a mutated one, which is what lets DynamicResource users pick up the
    /// change. With save false the app is restyled without touching the file; with save true the
    /// normalized selection, not the raw argument, is persisted.
    /// </summary>
    public static void Apply(AppThemeSelection selection, AppThemeScope scope, bool save = true)
    {
        // Must run before the indexer below, which throws for an id not present in Palettes.
        selection = NormalizePalette(selection);
        var palette = Palettes[selection.PaletteId];
        var tokens = selection.Mode == AppThemeMode.Light ? palette.Light : palette.Dark;
        var resources = System.Windows.Application.Current.Resources;

        SetBrush(resources, "AppBackground", tokens.AppBackground);
        SetBrush(resources, "WorkSurface", tokens.WorkSurface);
        SetBrush(resources, "PanelBackground", tokens.PanelBackground);
        SetBrush(resources, "PanelBackground2", tokens.PanelBackground2);
        SetBrush(resources, "ActiveBackground", tokens.ActiveBackground);
        // In light mode secondary buttons get a fixed color instead of the palette's active
        // background.
        SetBrush(
            resources,
            "SecondaryButtonBackground",
            selection.Mode == AppThemeMode.Light
                ? "#00FFFFFF"
                : tokens.ActiveBackground);
        // These two palettes' swatches are published whatever palette is selected, but they follow
        // the current mode. For example, choosing amber in dark mode still sets northSwatchStart
        // from north's dark sidebar gradient.
        foreach (var swatchPaletteId in new[] { DefaultPaletteId, "north" })
        {
            var swatchTokens = selection.Mode == AppThemeMode.Light
                ? Palettes[swatchPaletteId].Light
                : Palettes[swatchPaletteId].Dark;
            // Stored as Color values, not brushes, under keys such as pelrotroSwatchStart.
            resources[$"{swatchPaletteId}SwatchStart"] = ParseColor(swatchTokens.SidebarGradient.Start);
            // The middle swatch takes the sidebar gradient's End color and the end swatch takes
            // the accent, so the gradient's Middle color is not used for swatches.
            resources[$"{swatchPaletteId}SwatchMiddle"] = ParseColor(swatchTokens.SidebarGradient.End);
            resources[$"{swatchPaletteId}SwatchEnd"] = ParseColor(swatchTokens.Accent);
        }
        SetBrush(resources, "BorderBrushSoft", tokens.Border);
        SetBrush(resources, "SidebarBorder", tokens.SidebarBorder);
        SetBrush(resources, "PrimaryText", tokens.PrimaryText);
        SetBrush(resources, "SecondaryText", tokens.SecondaryText);
        SetBrush(resources, "MutedTextBrush", tokens.MutedText);
        SetBrush(resources, "AccentBlue", tokens.Accent);
        SetBrush(resources, "AccentBlueHover", tokens.AccentHover);
        SetBrush(resources, "AccentText", tokens.AccentText);
        SetBrush(resources, "InputBackground", tokens.InputBackground);
        SetBrush(resources, "HoverBackground", tokens.HoverBackground);
        SetBrush(resources, "PopupBackground", tokens.PopupBackground);
        SetBrush(resources, "ScrollTrackBackground", tokens.ScrollTrack);
        SetBrush(resources, "ScrollThumbBackground", tokens.ScrollThumb);
        SetBrush(resources, "OnAccentText", tokens.OnAccentText);
        SetBrush(resources, "ShellPrimaryText", tokens.ShellPrimaryText);
        SetBrush(resources, "ShellSecondaryText", tokens.ShellSecondaryText);
        SetBrush(resources, "ShellActiveBackground", tokens.ShellActiveBackground);
        SetBrush(resources, "ShellHoverBackground", tokens.ShellHoverBackground);
        SetBrush(resources, "ShellBorderBrush", tokens.ShellBorder);
        SetBrush(resources, "StatusGreen", tokens.StatusSuccess);
        SetBrush(resources, "StatusRed", tokens.StatusError);
        SetBrush(resources, "StatusAmber", tokens.StatusWarning);
        SetBrush(resources, "StatusBlue", tokens.StatusInfo);
        // In light mode these three status text keys use fixed colors instead of the shared status
        // tokens; dark mode reuses the tokens.
        SetBrush(
            resources,
            "NetworkStatusSuccessText",
            selection.Mode == AppThemeMode.Light ? "#15803D" : tokens.StatusSuccess);
        SetBrush(
            resources,
            "StatusErrorText",
            selection.Mode == AppThemeMode.Light ? "#AF2439" : tokens.StatusError);
        SetBrush(
            resources,
            "NetworkStatusWarningText",
            selection.Mode == AppThemeMode.Light ? "#92400E" : tokens.StatusWarning);
        // Runs from bottom (0,1) to top (0,0), so the gradient's Start color sits at the bottom of
        // the sidebar.
        resources["SidebarGradient"] = CreateGradient(
            tokens.SidebarGradient,
            new Point(0, 1),
            new Point(0, 0));
        // Runs left to right across the top bar.
        resources["TopBarGradient"] = CreateGradient(
            tokens.TopBarGradient,
            new Point(0, 0),
            new Point(1, 0));
        // Runs diagonally from top-left to bottom-right. Every built-in theme gives this gradient
        // three identical stops, so it renders as one flat color.
        resources["WorkSurfaceGradient"] = CreateGradient(
            tokens.WorkSurfaceGradient,
            new Point(0, 0),
            new Point(1, 1));
        // Rebuilt on every Apply. The styles hold only key names, so they resolve against the
        // brushes set above.
        SetToolbarStyles(resources);

        if (save)
        {
            SaveSelection(selection, scope);
        }
    }

    /// <summary>
    /// Deserialization errors propagate to LoadSelection's catch. A literal null document or an
    /// outdated revision both give defaults; otherwise an unknown palette id is replaced while the
    /// stored mode is kept.
    /// </summary>
    private static AppThemeSelection ReadSelectionOrDefault(string path)
    {
        var loaded = JsonSerializer.Deserialize<AppThemeSelection>(File.ReadAllText(path), JsonOptions);
        return loaded is null || loaded.DefaultsRevision < CurrentDefaultsRevision
            ? CreateDefaultSelection()
            : NormalizePalette(loaded);
    }

    /// <summary>
    /// Returns the same instance when the id is known, matched without case, and otherwise a copy
    /// with the default id. The stored casing is kept, so "NORTH" stays "NORTH" and still resolves.
    /// </summary>
    private static AppThemeSelection NormalizePalette(AppThemeSelection selection)
    {
        return selection.PaletteId is not null && Palettes.ContainsKey(selection.PaletteId)
            ? selection
            : selection with { PaletteId = DefaultPaletteId };
    }

    /// <summary>
    /// Engineer gets its own file, and any scope other than Engineer maps to the client file.
    /// </summary>
    private static string GetSettingsPath(AppThemeScope scope)
    {
        return Path.Combine(
            SettingsDirectory,
            scope == AppThemeScope.Engineer ? "appearance-engineer.json" : "appearance-client.json");
    }

    /// <summary>
    /// Creates the folder first because WriteAllText does not create directories. Any failure, such
    /// as a locked or read-only file, is dropped silently.
    /// </summary>
    private static void SaveSelection(AppThemeSelection selection, AppThemeScope scope)
    {
        try
        {
            var path = GetSettingsPath(scope);
            Directory.CreateDirectory(SettingsDirectory);
            WriteSelection(path, selection);
        }
        catch
        {
            // Theme persistence should never block application startup.
        }
    }

    /// <summary>
    /// Stamps the current revision on a copy, whatever revision the caller's selection carried, so
    /// ReadSelectionOrDefault accepts the file next time. The whole file is overwritten.
    /// </summary>
    private static void WriteSelection(string path, AppThemeSelection selection)
    {
        var json = JsonSerializer.Serialize(
            selection with { DefaultsRevision = CurrentDefaultsRevision },
            JsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Dark mode with the default palette, already at the current revision so it survives a save
    /// and reload unchanged.
    /// </summary>
    private static AppThemeSelection CreateDefaultSelection()
    {
        return new AppThemeSelection(DefaultPaletteId, AppThemeMode.Dark) with
        {
            DefaultsRevision = CurrentDefaultsRevision
        };
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets WPF share it without change tracking. Updates
    /// happen by replacing the key, never by editing the brush.
    /// </summary>
    private static void SetBrush(ResourceDictionary resources, string key, string color)
    {
        var brush = new SolidColorBrush(ParseColor(color));
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetToolbarStyles(ResourceDictionary resources)
    {
        // Toolbar buttons take their brushes by reference, so a later palette switch restyles them.
        resources["ToolbarButton"] = CreateToolbarStyle("SecondaryButtonBackground", "PrimaryText", "BorderBrushSoft", "HoverBackground");
        // Primary buttons use the accent for both fill and border, and its hover variant on
        // mouse-over.
        resources["PrimaryToolbarButton"] = CreateToolbarStyle("AccentBlue", "OnAccentText", "AccentBlue", "AccentBlueHover");
    }

    /// <summary>
    /// Builds a Button style whose four brush properties are DynamicResource lookups by key name,
    /// so they follow later resource replacements. Fixed metrics give a 1 px border, 10 by 4
    /// padding and a 28 minimum height. Triggers swap the background to the hover key on mouse-over
    /// and halve opacity when disabled.
    /// </summary>
    private static Style CreateToolbarStyle(string background, string foreground, string border, string hover)
    {
        var style = new Style(typeof(System.Windows.Controls.Button));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new DynamicResourceExtension(background)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, new DynamicResourceExtension(foreground)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, new DynamicResourceExtension(border)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(10, 4, 10, 4)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 28d));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new DynamicResourceExtension(hover)));
        style.Triggers.Add(hoverTrigger);
        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        style.Triggers.Add(disabledTrigger);
        return style;
    }

    /// <summary>
    /// Start, Middle and End map to offsets 0, 0.5 and 1 along the line from start to end, in the
    /// brush's default coordinates relative to the element's bounds.
    /// </summary>
    private static LinearGradientBrush CreateGradient(GradientColors colors, Point start, Point end)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = start,
            EndPoint = end
        };

        brush.GradientStops.Add(new GradientStop(ParseColor(colors.Start), 0));
        brush.GradientStops.Add(new GradientStop(ParseColor(colors.Middle), 0.5));
        brush.GradientStops.Add(new GradientStop(ParseColor(colors.End), 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// ColorConverter accepts WPF color strings such as #RRGGBB and #AARRGGBB. An unparseable value
    /// throws, and that exception would escape Apply.
    /// </summary>
    private static Color ParseColor(string value)
    {
        return (Color)ColorConverter.ConvertFromString(value);
    }

    /// <summary>
    /// ToDictionary throws on duplicate ids, and duplicates are judged without case. Adding a
    /// palette whose id differs from another only by case would therefore fail class
    /// initialization.
    /// </summary>
    private static IReadOnlyDictionary<string, ThemePalette> CreatePalettes()
    {
        var palettes = new[]
        {
            new ThemePalette(DefaultPaletteId, CreateTheme1Dark(), CreateTheme1Light()),
            new ThemePalette("north", CreateTheme2Dark(), CreateTheme2Light()),
            new ThemePalette("emerald", CreateTheme3Dark(), CreateTheme3Light()),
            new ThemePalette("amethyst", CreateTheme4Dark(), CreateTheme4Light()),
            new ThemePalette("amber", CreateTheme5Dark(), CreateTheme5Light())
        };

        return palettes.ToDictionary(palette => palette.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overrides the backgrounds, panels, border and on-accent text on top of the dark base.
    /// WorkSurfaceGradient is overridden too because the base builds it from a constant, not from
    /// WorkSurface; changing WorkSurface alone would leave the gradient at the base color.
    /// </summary>
    private static ThemeTokens CreateTheme1Dark()
    {
        return CreateDarkTheme(
            activeBackground: "#25394B",
            accent: "#87C9FF",
            accentHover: "#AADAFF",
            sidebarGradient: new GradientColors("#151F2A", "#17222E", "#192532"),
            topBarGradient: new GradientColors("#192532", "#16212C", "#111820")) with
        {
            AppBackground = "#111820",
            WorkSurface = "#111820",
            PanelBackground = "#1B2530",
            PanelBackground2 = "#23303D",
            Border = "#3D4C5B",
            OnAccentText = "#102235",
            WorkSurfaceGradient = new GradientColors("#111820", "#111820", "#111820")
        };
    }

    /// <summary>
    /// Overrides only the backgrounds, border and the matching flat work-surface gradient, so
    /// panels and text keep the light base values.
    /// </summary>
    private static ThemeTokens CreateTheme1Light()
    {
        return CreateLightTheme(
            activeBackground: "#DEEAF8",
            accent: "#2058A5",
            accentHover: "#164788",
            sidebarGradient: new GradientColors("#E7ECF3", "#EAF0F6", "#EEF2F7"),
            topBarGradient: new GradientColors("#EEF2F7", "#F2F4F7", "#F2F4F7")) with
        {
            AppBackground = "#F2F4F7",
            WorkSurface = "#F2F4F7",
            Border = "#A9B6C6",
            WorkSurfaceGradient = new GradientColors("#F2F4F7", "#F2F4F7", "#F2F4F7")
        };
    }

    /// <summary>
    /// Uses the same override set as the first dark theme. Here AppBackground and WorkSurface are
    /// given different values, and the gradient again matches WorkSurface.
    /// </summary>
    private static ThemeTokens CreateTheme2Dark()
    {
        return CreateDarkTheme(
            activeBackground: "#204449",
            accent: "#75D6D0",
            accentHover: "#99E7E2",
            sidebarGradient: new GradientColors("#123B3C", "#153342", "#1B2B47"),
            topBarGradient: new GradientColors("#1B2B47", "#172937", "#111D27")) with
        {
            AppBackground = "#101A23",
            WorkSurface = "#131F29",
            PanelBackground = "#1B2B35",
            PanelBackground2 = "#243944",
            Border = "#3C5460",
            OnAccentText = "#0D272C",
            WorkSurfaceGradient = new GradientColors("#131F29", "#131F29", "#131F29")
        };
    }

    /// <summary>
    /// Uses the light base unchanged apart from the five palette-specific arguments.
    /// </summary>
    private static ThemeTokens CreateTheme2Light()
    {
        return CreateLightTheme(
            activeBackground: "#D4EAE9",
            accent: "#176967",
            accentHover: "#125553",
            sidebarGradient: new GradientColors("#D3EBE6", "#DCEAEC", "#E1E7F3"),
            topBarGradient: new GradientColors("#E1E7F3", "#E6EEF2", "#EFF4F5"));
    }

    /// <summary>
    /// This and the remaining palettes change only the active background, the accent pair and the
    /// two gradients. Every other token, including OnAccentText and the work-surface gradient,
    /// stays at the base value.
    /// </summary>
    private static ThemeTokens CreateTheme3Dark()
    {
        return CreateDarkTheme(
            activeBackground: "#244139",
            accent: "#2DD4A0",
            accentHover: "#16B983",
            sidebarGradient: new GradientColors("#0B3426", "#0E3A32", "#1A2C27"),
            topBarGradient: new GradientColors("#1A2C27", "#123129", "#171A1F"));
    }

    private static ThemeTokens CreateTheme3Light()
    {
        return CreateLightTheme(
            activeBackground: "#D5EEE5",
            accent: "#087D57",
            accentHover: "#056544",
            sidebarGradient: new GradientColors("#C6E8D8", "#C6EBDD", "#D7E5DF"),
            topBarGradient: new GradientColors("#D7E5DF", "#D8E9E1", "#E7EBEF"));
    }

    private static ThemeTokens CreateTheme4Dark()
    {
        return CreateDarkTheme(
            activeBackground: "#3A2F4E",
            accent: "#A678FF",
            accentHover: "#8957E8",
            sidebarGradient: new GradientColors("#2A1540", "#30204E", "#292337"),
            topBarGradient: new GradientColors("#292337", "#251C35", "#171A1F"));
    }

    private static ThemeTokens CreateTheme4Light()
    {
        return CreateLightTheme(
            activeBackground: "#E7DCF5",
            accent: "#7146B5",
            accentHover: "#5C3599",
            sidebarGradient: new GradientColors("#E2D0F0", "#E2D3F2", "#DDDDE8"),
            topBarGradient: new GradientColors("#DDDDE8", "#E3DDED", "#E7EBEF"));
    }

    private static ThemeTokens CreateTheme5Dark()
    {
        return CreateDarkTheme(
            activeBackground: "#463725",
            accent: "#FFAA3D",
            accentHover: "#E28B1F",
            sidebarGradient: new GradientColors("#3A2410", "#493019", "#352A20"),
            topBarGradient: new GradientColors("#352A20", "#2C2218", "#171A1F"));
    }

    private static ThemeTokens CreateTheme5Light()
    {
        return CreateLightTheme(
            activeBackground: "#F3E3C8",
            accent: "#A85B00",
            accentHover: "#894800",
            sidebarGradient: new GradientColors("#F0D7B4", "#F3D8B0", "#E5DED4"),
            topBarGradient: new GradientColors("#E5DED4", "#E7DFD5", "#E7EBEF"));
    }

    /// <summary>
    /// Shared dark tokens. ActiveBackground also feeds ShellActiveBackground and Accent also feeds
    /// AccentText, so a later with-override of ActiveBackground or Accent alone would leave those
    /// copies at the argument values.
    /// </summary>
    private static ThemeTokens CreateDarkTheme(
        string activeBackground,
        string accent,
        string accentHover,
        GradientColors sidebarGradient,
        GradientColors topBarGradient)
    {
        return new ThemeTokens(
            AppBackground: "#111317",
            WorkSurface: "#181B20",
            PanelBackground: "#252A31",
            PanelBackground2: "#303740",
            ActiveBackground: activeBackground,
            Border: "#4B5663",
            SidebarBorder: "#3B4652",
            PrimaryText: "#FFFFFF",
            SecondaryText: "#D0D7DF",
            MutedText: "#9BA7B3",
            Accent: accent,
            AccentHover: accentHover,
            InputBackground: "#101216",
            HoverBackground: "#3A424C",
            PopupBackground: "#20242A",
            ScrollTrack: "#121419",
            ScrollThumb: "#64717E",
            OnAccentText: "#FFFFFF",
            ShellPrimaryText: "#FFFFFF",
            ShellSecondaryText: "#D0D7DF",
            ShellActiveBackground: activeBackground,
            ShellHoverBackground: "#3A424C",
            ShellBorder: "#3B4652",
            SidebarGradient: sidebarGradient,
            TopBarGradient: topBarGradient,
            WorkSurfaceGradient: new GradientColors("#181B20", "#181B20", "#181B20"),
            AccentText: accent,
            StatusSuccess: "#22C55E",
            StatusError: "#EF4444",
            StatusWarning: "#F59E0B",
            StatusInfo: "#3B82F6");
    }

    /// <summary>
    /// Light counterpart with the same parameter wiring. Its status colors match the dark base, and
    /// Apply replaces three of the status text keys in light mode.
    /// </summary>
    private static ThemeTokens CreateLightTheme(
        string activeBackground,
        string accent,
        string accentHover,
        GradientColors sidebarGradient,
        GradientColors topBarGradient)
    {
        return new ThemeTokens(
            AppBackground: "#E7EBEF",
            WorkSurface: "#F1F3F5",
            PanelBackground: "#FFFFFF",
            PanelBackground2: "#E2E6EA",
            ActiveBackground: activeBackground,
            Border: "#AAB4BE",
            SidebarBorder: "#B2BBC4",
            PrimaryText: "#11151A",
            SecondaryText: "#39434E",
            MutedText: "#68747F",
            Accent: accent,
            AccentHover: accentHover,
            InputBackground: "#FFFFFF",
            HoverBackground: "#DCE2E7",
            PopupBackground: "#FFFFFF",
            ScrollTrack: "#E1E5E9",
            ScrollThumb: "#8995A1",
            OnAccentText: "#FFFFFF",
            ShellPrimaryText: "#11151A",
            ShellSecondaryText: "#39434E",
            ShellActiveBackground: activeBackground,
            ShellHoverBackground: "#DCE2E7",
            ShellBorder: "#B2BBC4",
            SidebarGradient: sidebarGradient,
            TopBarGradient: topBarGradient,
            WorkSurfaceGradient: new GradientColors("#F1F3F5", "#F1F3F5", "#F1F3F5"),
            AccentText: accent,
            StatusSuccess: "#22C55E",
            StatusError: "#EF4444",
            StatusWarning: "#F59E0B",
            StatusInfo: "#3B82F6");
    }

    /// <summary>
    /// Keyed in Palettes by Id; Apply picks Dark or Light according to the selection's mode.
    /// </summary>
    private sealed record ThemePalette(
        string Id,
        ThemeTokens Dark,
        ThemeTokens Light);

    /// <summary>
    /// Positional record, so field order fixes the constructor order. Both base builders pass every
    /// field by name, so a new field has to be added to both of them and mapped to a key in Apply
    /// before it shows up.
    /// </summary>
    private sealed record ThemeTokens(
        string AppBackground,
        string WorkSurface,
        string PanelBackground,
        string PanelBackground2,
        string ActiveBackground,
        string Border,
        string SidebarBorder,
        string PrimaryText,
        string SecondaryText,
        string MutedText,
        string Accent,
        string AccentHover,
        string InputBackground,
        string HoverBackground,
        string PopupBackground,
        string ScrollTrack,
        string ScrollThumb,
        string OnAccentText,
        string ShellPrimaryText,
        string ShellSecondaryText,
        string ShellActiveBackground,
        string ShellHoverBackground,
        string ShellBorder,
        GradientColors SidebarGradient,
        GradientColors TopBarGradient,
        GradientColors WorkSurfaceGradient,
        string AccentText,
        string StatusSuccess,
        string StatusError,
        string StatusWarning,
        string StatusInfo);

    /// <summary>
    /// Supplies the three stops for CreateGradient at offsets 0, 0.5 and 1; swatches read only
    /// Start and End.
    /// </summary>
    private sealed record GradientColors(string Start, string Middle, string End);
}
