/*
 * Resolves PelroTro's fixed install folders and checks paths before privileged code relies on
 * them. Every public check first normalizes the path through RequireLocal. It then refuses reparse
 * points along the path and passes each checked object to NativeTrustedAcl through
 * RequireTrustedAcl. RequireProtectedExecutable also checks the ACLs of the executable's
 * ancestors. EnsurePrivateDirectory first creates any missing folders with an ACL it builds
 * itself, then runs the same checks.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using PelroTro.Privileged;
using PelroTro.Privileged.Installation;

namespace PelroTro.PrivilegedService.Security;

/// <summary>
/// Fixed machine-wide locations of PelroTro and the checks that they can be changed only by
/// SYSTEM, Administrators or TrustedInstaller.
/// </summary>
internal static class ProtectedInstallation
{
    /// <summary>
    /// Program Files\PelroTro. The role folders are resolved below it, and so are the Privileged
    /// payload folders used by ServiceProvisioning.
    /// </summary>
    internal static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PelroTro");

    internal static string State => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelroTro", "Privileged", "State");

    /// <summary>
    /// Gateway and Client both map to the Client folder. Any other value, including an undefined
    /// enum number, throws.
    /// </summary>
    internal static string RoleRoot(PrivilegedRole role) => role switch
    {
        PrivilegedRole.Engineer => Path.Combine(Root, "Engineer"),
        PrivilegedRole.Gateway or PrivilegedRole.Client => Path.Combine(Root, "Client"),
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };

    /// <summary>
    /// Engineer gets the MasterApp executable, and Gateway or Client get the GatewayApp one. Any
    /// other role has already thrown inside RoleRoot.
    /// </summary>
    internal static string RoleExecutable(PrivilegedRole role) => Path.Combine(RoleRoot(role),
        role == PrivilegedRole.Engineer ? "PelroTro.MasterApp.exe" : "PelroTro.GatewayApp.exe");

    /// <summary>An existing local file, no redirection on its path, protected with every ancestor.</summary>
    internal static void RequireProtectedExecutable(string path)
    {
        var full = RequireLocal(path);
        if (!File.Exists(full))
            throw new UnauthorizedAccessException("Protected PelroTro file is missing: " + full);
        // Redirection is refused for the whole path, up to the volume root, before the ACL walk
        // starts.
        RejectReparse(full);
        // Ancestors up to Program Files; the volume root itself lets users create folders.
        var programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        // For C:\Program Files\PelroTro\Client\PelroTro.GatewayApp.exe the loop checks the file,
        // then Client, PelroTro and Program Files, and then breaks. For a path outside Program
        // Files, checking continues up to, but not including, its volume root, where
        // GetDirectoryName returns null.
        for (var current = full; current is not null && Path.GetDirectoryName(current) is not null;
             current = Path.GetDirectoryName(current))
        {
            RequireTrustedAcl(current);
            // Trailing separators are trimmed on both sides, so a folder path that ends in a
            // backslash still matches.
            if (string.Equals(current.TrimEnd('\\'), programFiles.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                break;
        }
    }

    /// <summary>An existing file or folder that only trusted principals can modify.</summary>
    internal static void RequireProtectedPath(string path)
    {
        var full = RequireLocal(path);
        // Accepts either a file or a folder. Unlike RequireProtectedExecutable, only the object
        // itself gets the ACL check, not its ancestors.
        if (!File.Exists(full) && !Directory.Exists(full))
            throw new UnauthorizedAccessException("Protected PelroTro path is missing: " + full);
        RejectReparse(full);
        RequireTrustedAcl(full);
    }

    /// <summary>Refuses a path any existing part of which is a reparse point (link, junction, mount).</summary>
    internal static void RejectReparse(string path)
    {
        // The walk includes the volume root itself, because GetDirectoryName returns null only
        // after it.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
            {
                // Parts that do not exist yet are skipped, so the check can run before a folder is
                // created.
                continue;
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Redirected paths are forbidden: " + current);
        }
    }

    /// <summary>
    /// Creates the folder with a protected ACL that only SYSTEM/Administrators may change (users may
    /// read and execute where <paramref name="usersReadAndExecute"/> says so), or verifies the existing one.
    /// </summary>
    internal static void EnsurePrivateDirectory(string path, bool usersReadAndExecute = false)
    {
        var full = RequireLocal(path);
        RejectReparse(full);
        if (!Directory.Exists(full))
        {
            // Missing parents are created first by recursion, each with the same choice of users'
            // access, so every newly created level gets the private ACL.
            var parent = Path.GetDirectoryName(full);
            if (parent is not null && !Directory.Exists(parent)) EnsurePrivateDirectory(parent, usersReadAndExecute);
            new DirectoryInfo(full).Create(PrivateSecurity(usersReadAndExecute));
        }

        // The check is repeated because the first pass skipped the parts that did not exist yet.
        RejectReparse(full);
        RequireTrustedAcl(full);
    }

    private static string RequireLocal(string path)
    {
        // Relative and drive-relative paths such as C:foo are refused before normalization.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new UnauthorizedAccessException("A fully qualified local path is required.");
        var full = Path.GetFullPath(path);
        // After normalization this refuses UNC shares, and also any other path that starts with
        // two backslashes, such as device prefixes.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Network paths are forbidden.");
        return full;
    }

    private static DirectorySecurity PrivateSecurity(bool usersReadAndExecute)
    {
        var security = new DirectorySecurity();
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        // Protection is switched on and inherited rules are discarded, so only the rules added
        // below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[]
                 {
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                 })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None,
                AccessControlType.Allow));
        // Users get only read and execute, inherited the same way. Without the flag they get no
        // entry at all.
        if (usersReadAndExecute)
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    private static void RequireTrustedAcl(string path)
    {
        // Off Windows the check throws instead of passing, so no path counts as protected there.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        NativeTrustedAcl.Require(path);
    }
}
