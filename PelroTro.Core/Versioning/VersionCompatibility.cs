namespace PelroTro.Core.Versioning;

public sealed record VersionCompatibilityResult(VersionCompatibilityLevel Level, string Message);

/// <summary>Compares this program's version with a peer's: same release, same major.minor line, another line, or unknown.</summary>
public static class VersionCompatibility
{
    public static VersionCompatibilityResult Evaluate(string localVersion, string? remoteVersion, string remoteRole)
    {
        if (!TryParse(localVersion, out var local, out var localLabel) || !TryParse(remoteVersion, out var remote, out var remoteLabel))
        {
            return new(VersionCompatibilityLevel.Unknown, $"Версия {remoteRole} не определена.");
        }

        if (local == remote && string.Equals(localLabel, remoteLabel, StringComparison.OrdinalIgnoreCase))
        {
            return new(VersionCompatibilityLevel.Exact, $"Версия {remoteRole} совпадает: {remoteVersion}.");
        }

        return local.Major == remote.Major && local.Minor == remote.Minor
            ? new(VersionCompatibilityLevel.Compatible, $"Версия {remoteRole} {remoteVersion} совместима с {localVersion}.")
            : new(VersionCompatibilityLevel.Warning, $"Версии различаются: {localVersion} и {remoteRole} {remoteVersion}.");
    }

    private static bool TryParse(string? value, out Version version, out string label)
    {
        version = new Version(0, 0);
        label = "";
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim().TrimStart('v', 'V');
        var metadata = text.IndexOf('+');
        if (metadata >= 0)
        {
            text = text[..metadata];
        }

        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            label = text[(dash + 1)..];
            text = text[..dash];
        }

        if (!Version.TryParse(text.Contains('.') ? text : text + ".0", out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }
}
