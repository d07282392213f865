/*
 * Parses and orders update version strings. Versions are compared by their three-part base first,
 * then by stage rank, then by iteration. A string that fails to parse makes both IsNewer and
 * AreEquivalent false. Build metadata is validated and then ignored, so "1.2.3+a" equals "1.2.3".
 */
namespace PelroTro.Transport.Updates;

public static class UpdateVersionComparer
{
    public static bool IsNewer(string available, string current)
        => TryCompare(available, current, out var comparison) && comparison > 0;

    public static bool AreEquivalent(string left, string right)
        => TryCompare(left, right, out var comparison) && comparison == 0;

    public static bool TryCompare(string? left, string? right, out int comparison)
    {
        comparison = 0;
        if (!TryParse(left, out var first) || !TryParse(right, out var second)) return false;
        // Example: 1.0.0-rc.2 against 1.0.0 has equal bases, and ReleaseCandidate (-1) is below
        // Stable (0), giving a negative result.
        comparison = first.BaseVersion.CompareTo(second.BaseVersion);
        if (comparison == 0) comparison = first.Stage.CompareTo(second.Stage);
        if (comparison == 0) comparison = first.Iteration.CompareTo(second.Iteration);
        return true;
    }

    private static bool TryParse(string? value, out UpdateVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        var metadata = text.IndexOf('+');
        if (metadata >= 0)
        {
            // Invalid metadata rejects the whole string rather than being dropped.
            if (!IsMetadata(text[(metadata + 1)..])) return false;
            text = text[..metadata];
        }
        var prerelease = text.IndexOf('-');
        var numbers = (prerelease >= 0 ? text[..prerelease] : text)
            .Split('.', StringSplitOptions.None);
        // Needs three or four numeric parts, so "1.2" and "1.2.3.4.5" fail; empty parts such as
        // "1..2" fail in TryNumber.
        if (numbers.Length is < 3 or > 4) return false;
        var parts = new int[numbers.Length];
        for (var index = 0; index < numbers.Length; index++)
        {
            if (!TryNumber(numbers[index], out parts[index])) return false;
        }
        var baseVersion = new Version(parts[0], parts[1], parts[2]);
        var stage = ReleaseStage.Stable;
        var iteration = numbers.Length == 4 ? parts[3] : 0;
        if (prerelease >= 0)
        {
            if (numbers.Length != 3) return false;
            var label = text[(prerelease + 1)..].Split('.', StringSplitOptions.None);
            // The label must be exactly name.number, such as "beta.3", with the name matched
            // case-insensitively; "beta" or "beta.3.1" fails.
            if (label.Length != 2 || !TryNumber(label[1], out iteration)) return false;
            stage = label[0].ToLowerInvariant() switch
            {
                "dev" => ReleaseStage.Development,
                "alpha" => ReleaseStage.Alpha,
                "beta" => ReleaseStage.Beta,
                "rc" => ReleaseStage.ReleaseCandidate,
                _ => ReleaseStage.Unknown
            };
            if (stage == ReleaseStage.Unknown) return false;
            // For base 0.3.3, dev.N with N above zero ranks above Stable, so 0.3.3-dev.1 is newer
            // than 0.3.3.
            if (IsLegacyDevelopmentBase(baseVersion) && stage == ReleaseStage.Development
                && iteration > 0)
                stage = ReleaseStage.LegacyDevelopment;
        }
        else if (numbers.Length == 4 && iteration > 0)
        {
            if (IsLegacyDevelopmentBase(baseVersion))
                stage = ReleaseStage.LegacyDevelopment;
            else if (baseVersion == new Version(0, 4, 0))
                stage = ReleaseStage.Beta;
        }
        version = new UpdateVersion(baseVersion, stage, iteration);
        return true;
    }

    private static bool TryNumber(string text, out int value)
    {
        value = 0;
        // Only ASCII digits within int range are accepted, with no leading zero except "0" itself;
        // "01", "+1" and "" fail.
        return text.Length > 0 && (text.Length == 1 || text[0] != '0')
               && text.All(character => character is >= '0' and <= '9')
               && int.TryParse(text, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Metadata is dot-separated, non-empty identifiers made of ASCII letters, digits and hyphens.
    /// </summary>
    private static bool IsMetadata(string text)
        => text.Split('.', StringSplitOptions.None).All(part => part.Length > 0
            && part.All(character => character is >= '0' and <= '9'
                or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-'));

    private static bool IsLegacyDevelopmentBase(Version version)
        => version == new Version(0, 3, 3);

    private readonly record struct UpdateVersion(Version BaseVersion, ReleaseStage Stage, int Iteration);

    /// <summary>
    /// The numeric values set the stage order used by TryCompare, and Unknown only marks a label
    /// that failed to parse.
    /// </summary>
    private enum ReleaseStage
    {
        Unknown = -5,
        Development = -4,
        Alpha = -3,
        Beta = -2,
        ReleaseCandidate = -1,
        Stable = 0,
        LegacyDevelopment = 1
    }
}
