/*
 * Builds the string arguments for a remote update command and interprets them on the receiving
 * side. It also decides whether an offered release is recent enough for a requested version.
 */
namespace PelroTro.Transport.Updates;

public static class RemoteUpdateCommandPolicy
{
    public const string InstallImmediatelyArgument = "installImmediately";

    public static IReadOnlyDictionary<string, string> CreateSessionArguments(
        Guid sessionId,
        string? expectedClientVersion,
        string engineerVersion,
        bool scheduleInstall)
    {
        // Keys use ordinal comparison, so lookups are case-sensitive.
        var result = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sessionId"] = sessionId.ToString(),
            ["expectedCurrentVersion"] = expectedClientVersion!,
            ["requestedByVersion"] = engineerVersion,
        };
        if (scheduleInstall)
        {
            // This key is present only when scheduling; otherwise it is absent rather than set to
            // a false value.
            result["installAfterSession"] = "1";
        }
        return result;
    }

    /// <summary>
    /// bool.TryParse accepts only "true" or "false" in any letter case, so a value such as "1" does
    /// not request immediate install.
    /// </summary>
    public static bool RequestsImmediateInstall(
        IReadOnlyDictionary<string, string>? arguments)
        => arguments is not null
            && arguments.TryGetValue(InstallImmediatelyArgument, out var value)
            && bool.TryParse(value, out var requested)
            && requested;

    public static bool CanStartImmediateInstall(
        IReadOnlyDictionary<string, string>? arguments,
        bool hasActiveSession,
        bool hasPendingConnectionOperation)
        => RequestsImmediateInstall(arguments)
            && !hasActiveSession
            && !hasPendingConnectionOperation;

    /// <summary>
    /// An unparsable version on either side gives false; equal versions count as sufficient.
    /// </summary>
    public static bool IsReleaseSufficient(
        string? availableVersion,
        string? requestedVersion)
        => UpdateVersionComparer.TryCompare(
                availableVersion,
                requestedVersion,
                out var comparison)
            && comparison >= 0;
}
