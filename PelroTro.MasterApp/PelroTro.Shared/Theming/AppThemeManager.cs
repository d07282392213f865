/*
 * Loads, applies and saves the WPF colour theme for the app. LoadSelection reads the saved palette
 * choice and light/dark mode for a scope from a per-scope JSON file under the user's
 * application-data folder, copying an older shared file into the scope file the first time. Apply
 * looks up the chosen palette's token set and writes a frozen brush for each token into
 * Application.Current.Resources. It then saves the choice unless told not to. Any read failure
 * falls back to the default palette in dark mode, and write failures are ignored so the app still
 * starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace PelroTro.Shared.Theming;

public static class AppThemeManager
{
    /// <summary>
    /// Fallback palette for unknown ids and for the default selection; it must stay a key in
    /// CreatePalettes or the lookup in Apply throws.
    /// </summary>
    public const string DefaultPaletteId = "pelrotro";

    /// <summary>
    /// Saved selections whose DefaultsRevision is below this value are discarded on load and
    /// replaced by the default. Raising it resets every user's saved theme the next time it is
    /// read.
    /// </summary>
    private const int CurrentDefaultsRevision = 2;

    /// <summary>
    /// Built during static initialization; a duplicate id in CreatePalettes would make the whole
    /// type fail to initialize.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ThemePalette> Palettes = CreatePalettes();
    /// <summary>
    /// The same options are used to read and write, so the saved files are indented and round-trip
    /// through the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelroTro");
    /// <summary>
    /// Single pre-scope file, still read when a scope has no file of its own.
    /// </summary>
    private static readonly string LegacySettingsPath = Path.Combine(SettingsDirectory, "appearance.json");

    /// <summary>
    /// Scope file first, then the legacy file, then the default. A malformed file or an exception
    /// thrown by ReadSelectionOrDefault is caught below, so callers always get a selection.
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

            // Migration: the legacy choice is copied into the scope file, so the next load finds
            // the scope file. The legacy file is left in place, so another scope with no file of
            // its own also picks it up.
            if (File.Exists(LegacySettingsPath))
            {
                var legacy = ReadSelectionOrDefault(LegacySettingsPath);
                // Even when the legacy file held an outdated or unknown selection, the returned
                // default is written here, so the scope file exists from then on.
                SaveSelection(legacy, scope);
                return legacy;
            }
        }
        catch
        {
            // Si el tema no se puede leer, conservamos el diseño por defecto.
        }

        return CreateDefaultSelection();
    }

    /// <summary>
    /// Needs a running WPF Application, since it writes into Application.Current.Resources. With
    /// save false the brushes change but nothing is written, for example when previewing.
    /// </summary>
    public static void Apply(AppThemeSelection selection, AppThemeScope scope, bool save = true)
    {
        // The id lookup ignores case. An unknown id resets both palette and mode, so an unknown
        // palette asked for in Light mode ends up as the default palette in Dark mode, and that
        // reset selection is what gets saved.
        if (!Palettes.TryGetValue(selection.PaletteId, out var palette))
        {
            palette = Palettes[DefaultPaletteId];
            selection = CreateDefaultSelection();
        }

        // Any mode other than Light picks the dark tokens.
        var tokens = selection.Mode == AppThemeMode.Light ? palette.Light : palette.Dark;
        // Assigning a key replaces whatever was stored under it. Elements that look these keys up
        // dynamically switch to the new brushes; values already resolved once stay as they were.
        var resources = Application.Current.Resources;

        // Resource keys do not always match token names (Border goes to BorderBrushSoft, Accent to
        // AccentBlue, StatusSuccess to StatusGreen). Renaming a key here changes which resource
        // the views receive.
        SetBrush(resources, "AppBackground", tokens.AppBackground);
        SetBrush(resources, "WorkSurface", tokens.WorkSurface);
        SetBrush(resources, "PanelBackground", tokens.PanelBackground);
        SetBrush(resources, "PanelBackground2", tokens.PanelBackground2);
        SetBrush(resources, "ActiveBackground", tokens.ActiveBackground);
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

        // Sidebar runs bottom to top, top bar left to right, work surface top-left to
        // bottom-right; each uses the three stops from CreateGradient.
        resources["SidebarGradient"] = CreateGradient(tokens.SidebarGradient, new Point(0, 1), new Point(0, 0));
        resources["TopBarGradient"] = CreateGradient(tokens.TopBarGradient, new Point(0, 0), new Point(1, 0));
        resources["WorkSurfaceGradient"] = CreateGradient(tokens.WorkSurfaceGradient, new Point(0, 0), new Point(1, 1));

        if (save)
        {
            SaveSelection(selection, scope);
        }
    }

    /// <summary>
    /// Returns the default instead of the file's content when the JSON is the literal null, when
    /// its revision is older, or when its palette id is unknown. For example, a file with
    /// DefaultsRevision 1 and PaletteId "north" yields pelrotro dark. Malformed JSON throws, and
    /// the caller catches it.
    /// </summary>
    private static AppThemeSelection ReadSelectionOrDefault(string path)
    {
        var json = File.ReadAllText(path);
        var selection = JsonSerializer.Deserialize<AppThemeSelection>(json, JsonOptions);

        // A null PaletteId makes ContainsKey throw, which LoadSelection then catches.
        if (selection is null || selection.DefaultsRevision < CurrentDefaultsRevision || !Palettes.ContainsKey(selection.PaletteId))
        {
            return CreateDefaultSelection();
        }

        return selection;
    }

    /// <summary>
    /// Engineer gets its own file; every other scope value shares the client file.
    /// </summary>
    private static string GetSettingsPath(AppThemeScope scope)
    {
        return Path.Combine(
            SettingsDirectory,
            scope == AppThemeScope.Engineer ? "appearance-engineer.json" : "appearance-client.json");
    }

    /// <summary>
    /// Overwrites the scope file with the full selection. Errors from creating the folder,
    /// serializing or writing are swallowed, so the theme already applied stays in memory even if
    /// it is not saved.
    /// </summary>
    private static void SaveSelection(AppThemeSelection selection, AppThemeScope scope)
    {
        try
        {
            var path = GetSettingsPath(scope);
            // Creates the folder on first save; it does nothing if the folder already exists.
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(selection, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // No queremos que un fallo de escritura impida abrir la app.
        }
    }

    /// <summary>
    /// Stamped with the current revision so that, once saved, it passes the revision check on the
    /// next load.
    /// </summary>
    private static AppThemeSelection CreateDefaultSelection()
    {
        return new AppThemeSelection(DefaultPaletteId, AppThemeMode.Dark)
        {
            DefaultsRevision = CurrentDefaultsRevision
        };
    }

    /// <summary>
    /// Throws if the colour string cannot be parsed.
    /// </summary>
    private static void SetBrush(ResourceDictionary resources, string key, string color)
    {
        var brush = new SolidColorBrush(ParseColor(color));
        // Freezing makes the brush read-only, which lets WPF share it without tracking changes.
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>
    /// The three colours sit at offsets 0, 0.5 and 1 along the start-to-end line given in relative
    /// coordinates, where (0,0) is the top-left and (1,1) the bottom-right of the painted area.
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
    /// ColorConverter accepts the "#RRGGBB" strings used here and throws on text it cannot read.
    /// </summary>
    private static Color ParseColor(string value)
    {
        return (Color)ColorConverter.ConvertFromString(value)!;
    }

    /// <summary>
    /// Keys ignore case, so "North" and "north" select the same palette. Every palette supplies
    /// both a dark and a light token set, so Apply never needs a per-mode fallback.
    /// </summary>
    private static IReadOnlyDictionary<string, ThemePalette> CreatePalettes()
    {
        return new[]
        {
            new ThemePalette(DefaultPaletteId, CreateTheme1Dark(), CreateTheme1Light()),
            new ThemePalette("north", CreateTheme2Dark(), CreateTheme2Light()),
            new ThemePalette("emerald", CreateTheme3Dark(), CreateTheme3Light()),
            new ThemePalette("amethyst", CreateTheme4Dark(), CreateTheme4Light()),
            new ThemePalette("amber", CreateTheme5Dark(), CreateTheme5Light()),
            new ThemePalette("signal-lime", CreateSignalLimeDark(), CreateSignalLimeLight())
        }.ToDictionary(palette => palette.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The five palettes built through CreateDarkTheme and CreateLightTheme differ only in active
    /// background, accent, accent hover and the sidebar and top-bar gradients. In each of them the
    /// last sidebar stop equals the first top-bar stop, and the last top-bar stop is the same
    /// across all five dark sets and across all five light sets.
    /// </summary>
    private static ThemeTokens CreateTheme1Dark() => CreateDarkTheme(
        activeBackground: "#263D4A",
        accent: "#35A7FF",
        accentHover: "#168FEA",
        sidebarGradient: new GradientColors("#0D3328", "#102D3A", "#1D2831"),
        topBarGradient: new GradientColors("#1D2831", "#162731", "#171A1F"));

    private static ThemeTokens CreateTheme1Light() => CreateLightTheme(
        activeBackground: "#D3EAF7",
        accent: "#0072C6",
        accentHover: "#0060A8",
        sidebarGradient: new GradientColors("#CBE9DC", "#C9E0EA", "#D8E4EA"),
        topBarGradient: new GradientColors("#D8E4EA", "#DCE7EB", "#E7EBEF"));

    private static ThemeTokens CreateTheme2Dark() => CreateDarkTheme(
        activeBackground: "#273A56",
        accent: "#4D9CFF",
        accentHover: "#2F82E6",
        sidebarGradient: new GradientColors("#101F3D", "#142D50", "#1C293A"),
        topBarGradient: new GradientColors("#1C293A", "#17263A", "#171A1F"));

    private static ThemeTokens CreateTheme2Light() => CreateLightTheme(
        activeBackground: "#D8E7FA",
        accent: "#256BC0",
        accentHover: "#1B559A",
        sidebarGradient: new GradientColors("#CDDCF1", "#CBDFF5", "#D9E3EE"),
        topBarGradient: new GradientColors("#D9E3EE", "#DCE6F0", "#E7EBEF"));

    private static ThemeTokens CreateTheme3Dark() => CreateDarkTheme(
        activeBackground: "#244139",
        accent: "#2DD4A0",
        accentHover: "#16B983",
        sidebarGradient: new GradientColors("#0B3426", "#0E3A32", "#1A2C27"),
        topBarGradient: new GradientColors("#1A2C27", "#123129", "#171A1F"));

    private static ThemeTokens CreateTheme3Light() => CreateLightTheme(
        activeBackground: "#D5EEE5",
        accent: "#087D57",
        accentHover: "#056544",
        sidebarGradient: new GradientColors("#C6E8D8", "#C6EBDD", "#D7E5DF"),
        topBarGradient: new GradientColors("#D7E5DF", "#D8E9E1", "#E7EBEF"));

    private static ThemeTokens CreateTheme4Dark() => CreateDarkTheme(
        activeBackground: "#3A2F4E",
        accent: "#A678FF",
        accentHover: "#8957E8",
        sidebarGradient: new GradientColors("#2A1540", "#30204E", "#292337"),
        topBarGradient: new GradientColors("#292337", "#251C35", "#171A1F"));

    private static ThemeTokens CreateTheme4Light() => CreateLightTheme(
        activeBackground: "#E7DCF5",
        accent: "#7146B5",
        accentHover: "#5C3599",
        sidebarGradient: new GradientColors("#E2D0F0", "#E2D3F2", "#DDDDE8"),
        topBarGradient: new GradientColors("#DDDDE8", "#E3DDED", "#E7EBEF"));

    private static ThemeTokens CreateTheme5Dark() => CreateDarkTheme(
        activeBackground: "#463725",
        accent: "#FFAA3D",
        accentHover: "#E28B1F",
        sidebarGradient: new GradientColors("#3A2410", "#493019", "#352A20"),
        topBarGradient: new GradientColors("#352A20", "#2C2218", "#171A1F"));

    private static ThemeTokens CreateTheme5Light() => CreateLightTheme(
        activeBackground: "#F3E3C8",
        accent: "#A85B00",
        accentHover: "#894800",
        sidebarGradient: new GradientColors("#F0D7B4", "#F3D8B0", "#E5DED4"),
        topBarGradient: new GradientColors("#E5DED4", "#E7DFD5", "#E7EBEF"));

    /// <summary>
    /// Fills every token directly instead of going through CreateDarkTheme, so none of the shared
    /// dark values apply here.
    /// </summary>
    private static ThemeTokens CreateSignalLimeDark() => new(
        AppBackground: "#090E12",
        WorkSurface: "#10161B",
        PanelBackground: "#172027",
        PanelBackground2: "#1C272E",
        ActiveBackground: "#223039",
        Border: "#33424B",
        SidebarBorder: "#26343D",
        PrimaryText: "#EDF2F4",
        SecondaryText: "#9CA8AE",
        MutedText: "#68747C",
        Accent: "#D6FF3F",
        AccentHover: "#C3ED27",
        InputBackground: "#0D1419",
        HoverBackground: "#223039",
        PopupBackground: "#172027",
        ScrollTrack: "#0B1115",
        ScrollThumb: "#68747C",
        OnAccentText: "#101820",
        ShellPrimaryText: "#F7FAFB",
        ShellSecondaryText: "#9CA8AE",
        ShellActiveBackground: "#26331E",
        ShellHoverBackground: "#1C272E",
        ShellBorder: "#26343D",
        SidebarGradient: new GradientColors("#090E12", "#10161B", "#17221B"),
        TopBarGradient: new GradientColors("#101820", "#111A1E", "#090E12"),
        WorkSurfaceGradient: new GradientColors("#10161B", "#11191E", "#10161B"),
        AccentText: "#D6FF3F",
        StatusSuccess: "#1D9B61",
        StatusError: "#D9534F",
        StatusWarning: "#B57900",
        StatusInfo: "#3677DA");

    /// <summary>
    /// Keeps the same shell text, shell background, sidebar and top-bar values as the dark variant,
    /// and only AccentText differs from Accent. So in light mode only the work area, panels and
    /// text change.
    /// </summary>
    private static ThemeTokens CreateSignalLimeLight() => new(
        AppBackground: "#101820",
        WorkSurface: "#F3F5F7",
        PanelBackground: "#FFFFFF",
        PanelBackground2: "#F8FAFB",
        ActiveBackground: "#EAF2C9",
        Border: "#CBD3D8",
        SidebarBorder: "#26343D",
        PrimaryText: "#101820",
        SecondaryText: "#68747C",
        MutedText: "#83909B",
        Accent: "#D6FF3F",
        AccentHover: "#C3ED27",
        InputBackground: "#FFFFFF",
        HoverBackground: "#E7ECEF",
        PopupBackground: "#FFFFFF",
        ScrollTrack: "#E2E7EA",
        ScrollThumb: "#83909B",
        OnAccentText: "#101820",
        ShellPrimaryText: "#F7FAFB",
        ShellSecondaryText: "#9CA8AE",
        ShellActiveBackground: "#26331E",
        ShellHoverBackground: "#1C272E",
        ShellBorder: "#26343D",
        SidebarGradient: new GradientColors("#090E12", "#10161B", "#17221B"),
        TopBarGradient: new GradientColors("#101820", "#111A1E", "#090E12"),
        WorkSurfaceGradient: new GradientColors("#F3F5F7", "#F3F5F7", "#F3F5F7"),
        AccentText: "#617800",
        StatusSuccess: "#1D9B61",
        StatusError: "#D9534F",
        StatusWarning: "#B57900",
        StatusInfo: "#3677DA");

    /// <summary>
    /// Shared dark base: the active background is reused for the shell, and the accent is reused as
    /// AccentText. All three work-surface stops equal WorkSurface, so that gradient renders flat.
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
    /// Light counterpart of CreateDarkTheme with the same reuse rules: active background for the
    /// shell, accent as AccentText, and a flat work-surface gradient.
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
    /// Pairs one palette id with its dark and light token sets; the Id is the dictionary key.
    /// </summary>
    private sealed record ThemePalette(string Id, ThemeTokens Dark, ThemeTokens Light);

    /// <summary>
    /// Every string is a colour that ParseColor must accept; Apply converts each one into the
    /// resource of matching purpose. The constructors above pass named arguments, so reordering
    /// these parameters would not break them.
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
    /// Colours for gradient stops at offsets 0, 0.5 and 1.
    /// </summary>
    private sealed record GradientColors(string Start, string Middle, string End);
}
