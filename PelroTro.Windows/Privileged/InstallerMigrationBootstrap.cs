using PelroTro.Privileged;
using PelroTro.Privileged.Installation;

namespace PelroTro.Windows.Privileged;

/// <summary>
/// Where each role is installed, and the hand-off of a prepared installer to the migration bridge:
/// a copy of the app outside Program Files that runs setup while the installed files are replaced.
/// </summary>
internal static class InstallerMigrationBootstrap
{
    /// <summary>An installer already downloaded, verified and staged for <see cref="Version"/>.</summary>
    internal sealed record PreparedSetup(string Version, string Sha256);

    /// <summary>What the canonical app recorded before handing over: who started the migration and its nonce.</summary>
    internal sealed record MigrationJournal(PrivilegedRole Role, string Version, string Nonce, string OriginalSid, int OriginalSession);

    /// <summary>Receipt of the app process that came back up after the migration.</summary>
    internal sealed record MigrationReady(
        int ProcessId,
        DateTime CreationUtc,
        string Sid,
        int Session,
        PrivilegedRole Role,
        string Version,
        string Nonce,
        DateTimeOffset Utc,
        string Mode,
        uint ServiceProcessId,
        string PrivilegedPayloadId);

    /// <summary>
    /// Client shares the gateway's name, so both roles use the same bridge folder; any other role
    /// throws.
    /// </summary>
    internal static string RoleName(PrivilegedRole role) => role switch
    {
        PrivilegedRole.Engineer => "engineer",
        PrivilegedRole.Gateway or PrivilegedRole.Client => "gateway",
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };

    internal static string CanonicalRoot(PrivilegedRole role) => InstallerMigrationCleanup.CanonicalRoleRoot(role);

    internal static string ApplicationName(PrivilegedRole role) => InstallerMigrationCleanup.RoleExecutableName(role);

    /// <summary>True when this process is the role's executable in its protected Program Files folder.</summary>
    internal static bool IsCanonicalProcess(PrivilegedRole role)
    {
        // No canonical install exists off Windows.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // Throws UnauthorizedAccessException or IOException when this process is not the
            // canonical one; any other exception type propagates.
            InstallerMigrationCleanup.RequireCanonicalProcess(role);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when <paramref name="directory"/> is one bridge folder of this role:
    /// %LOCALAPPDATA%\Programs\PelroTro\MigrationBridge\&lt;role&gt;\&lt;32 hex digits&gt;; with
    /// <paramref name="executablePath"/>, that path must be the role's executable in it.
    /// </summary>
    internal static bool IsExpectedMigrationBridgeSource(PrivilegedRole role, string directory, string localApplicationData, string? executablePath)
    {
        // Both paths are made absolute before comparing, and the comparisons ignore case as
        // Windows paths do.
        var root = Path.Combine(Path.GetFullPath(localApplicationData), "Programs", "PelroTro", "MigrationBridge", RoleName(role));
        // The trailing separator is trimmed so that "…\x\" and "…\x" name the same folder.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var name = Path.GetFileName(full);
        // The parent must be the role root itself, which rejects nested folders, and the name must
        // be exactly 32 hex digits.
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) ||
            name.Length != 32 || !name.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        return executablePath is null ||
               string.Equals(Path.GetFullPath(executablePath), Path.Combine(full, ApplicationName(role)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hands the staged installer for <paramref name="version"/> to a migration bridge. False when this app is
    /// not the canonical installation (nothing to migrate from); true once the bridge is running.
    /// </summary>
    internal static async Task<bool> BeginPreparedUpgradeAsync(PrivilegedRole role, string version, string sha256, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        // A null digest, or one that is not 64 hex digits (the length of a SHA-256 digest), is
        // rejected before any work starts.
        if (sha256 is not { Length: 64 } || !sha256.All(char.IsAsciiHexDigit))
        {
            throw new ArgumentException("Неверная контрольная сумма установщика.", nameof(sha256));
        }

        if (!IsCanonicalProcess(role))
        {
            return false;
        }

        // An update the service applied earlier must be committed before new files are copied out.
        await BrokerUpdateHandoff.WaitForCommitAsync(role, token).ConfigureAwait(false);
        using var bridge = await InstallerMigrationBridge.StartAsync(role, hidden: true, token, optionalUpgrade: false,
            prepared: new PreparedSetup(version, sha256)).ConfigureAwait(false);
        // A bridge still running counts as success; one that has already exited succeeds only with
        // exit code 0.
        return !bridge.HasExited || bridge.ExitCode == 0;
    }
}
