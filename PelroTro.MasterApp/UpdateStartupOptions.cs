namespace PelroTro.MasterApp;

/// <summary>Command-line options the updater passes when it restarts the app.</summary>
public static class UpdateStartupOptions
{
    /// <summary>Passed by the privileged update service when the app was hidden before the update.</summary>
    public const string StartHiddenArgument = "--start-hidden";

    /// <summary>
    /// Matches ignoring case and surrounding spaces. Null entries never match.
    /// </summary>
    public static bool ShouldStartHidden(IEnumerable<string> args) =>
        args.Any(arg => string.Equals(arg?.Trim(), StartHiddenArgument, StringComparison.OrdinalIgnoreCase));
}
