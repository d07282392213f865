/*
 * Serializes installer migrations for the current Windows user through an exclusive lock file
 * under LocalAppData\PelroTro\InstallerMigration\Queue-v1. AcquireAsync checks the owners of
 * LocalAppData and of the PelroTro and InstallerMigration folders, and creates Queue-v1 with a
 * protected ACL if it is absent. It then retries opening controller.lock without sharing until the
 * open succeeds, the token is cancelled or the maximum wait runs out. The returned FileStream is
 * the lock: disposing it lets the next waiter in. Trust covers the current user, LocalSystem,
 * Administrators and one fixed service SID.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PelroTro.Windows.Privileged;

internal static class InstallerMigrationQueue
{
    /// <summary>
    /// Uses the real clock, Task.Delay and a 40-minute limit; the overload below takes the clock
    /// and delay as parameters.
    /// </summary>
    internal static Task<FileStream> AcquireAsync(CancellationToken token) =>
        AcquireAsync(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            TimeProvider.System, (duration, cancellation) => Task.Delay(duration, cancellation), TimeSpan.FromMinutes(40), token);

    internal static string LockPath(string localApplicationData) => Path.Combine(localApplicationData, "PelroTro", "InstallerMigration", "Queue-v1", "controller.lock");

    internal static async Task<FileStream> AcquireAsync(string localApplicationData, TimeProvider time, Func<TimeSpan, CancellationToken, Task> delay, TimeSpan maximum, CancellationToken token)
    {
        if (maximum <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximum));
        token.ThrowIfCancellationRequested();
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ?? throw new UnauthorizedAccessException("Не подтверждён пользователь переноса.");
        var path = LockPath(localApplicationData);
        InstallerPackagePathPolicy.RequireLocalFile(path);
        // queueLocalRoot is ...\PelroTro\InstallerMigration, and its parent is ...\PelroTro.
        var queueLocalRoot = Path.GetDirectoryName(Path.GetDirectoryName(path))!;
        var directory = Path.GetDirectoryName(path)!;
        RequireOwner(new DirectoryInfo(localApplicationData).GetAccessControl(), user);
        // These two folders are created with default inheritance and only their owner is checked;
        // the full ACL check is applied only to Queue-v1 and the lock file.
        foreach (var existing in new[] { Path.GetDirectoryName(queueLocalRoot)!, queueLocalRoot })
        {
            InstallerPackagePathPolicy.RequireLocalFile(existing);
            Directory.CreateDirectory(existing);
            RequireOwner(new DirectoryInfo(existing).GetAccessControl(), user);
        }
        InstallerPackagePathPolicy.RequireLocalFile(directory);
        // An existing Queue-v1 keeps its own ACL, but RequirePrivateAcl below rejects it unless
        // every allowed writer is trusted.
        if (!Directory.Exists(directory))
            new DirectoryInfo(directory).Create(PrivateDirectorySecurity(user));
        // The path is checked again after creation so that a reparse point placed there in the
        // meantime is caught.
        InstallerPackagePathPolicy.RequireLocalFile(directory);
        RequirePrivateAcl(new DirectoryInfo(directory).GetAccessControl(), user);
        var startedAt = time.GetTimestamp();
        FileStream lockFile;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var elapsed = time.GetElapsedTime(startedAt);
            if (elapsed >= maximum)
                throw new TimeoutException("Другая установка PelroTro не завершилась за отведённое время.");
            InstallerPackagePathPolicy.RequireLocalFile(path);
            try
            {
                // FileShare.None makes a second opener fail with a sharing violation. OpenOrCreate
                // leaves the file in place after release, so the lock is the open handle, not the
                // file's existence.
                lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException exception) when ((exception.HResult & 0xffff) == 32)
            {
                // Only sharing violations (low 16 bits of HResult equal 32) are retried, and other
                // IO errors propagate. The sleep is the remaining budget capped at 250 ms; for
                // example, with 100 ms left it sleeps 100 ms. With nothing left the loop repeats
                // and the timeout check throws.
                var wait = maximum - time.GetElapsedTime(startedAt);
                if (wait <= TimeSpan.Zero) continue;
                await delay(wait < TimeSpan.FromMilliseconds(250) ? wait : TimeSpan.FromMilliseconds(250), token)
                    .ConfigureAwait(false);
            }
        }
        // The ACL is verified on the opened file itself. Any failure, including cancellation,
        // disposes the handle so the queue is not left locked.
        try
        {
            InstallerPackagePathPolicy.RequireLocalFile(path);
            RequirePrivateAcl(lockFile.GetAccessControl(), user);
            token.ThrowIfCancellationRequested();
            return lockFile;
        }
        catch
        {
            lockFile.Dispose();
            throw;
        }
    }
    /// <summary>
    /// A descriptor with no DACL, which grants everyone access, is rejected, as is any
    /// non-qualified entry. Deny entries and inherit-only entries are ignored.
    /// </summary>
    private static void RequirePrivateAcl(FileSystemSecurity security, SecurityIdentifier user)
    {
        RequireOwner(security, user);
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || descriptor.DiscretionaryAcl is null)
            throw new UnauthorizedAccessException("Очередь установки PelroTro должна иметь защищённый список доступа.");
        // Any allow entry carrying any of these rights bits must belong to a trusted SID.
        const long modifying = 0x40000000 | 0x10000000 | 2 | 4 | 0x10 | 0x40 | 0x100 | 0x10000 | 0x80000 | 0x40000;
        foreach (var ace in descriptor.DiscretionaryAcl)
        {
            if ((ace.AceFlags & AceFlags.InheritOnly) != 0) continue;
            if (ace is not QualifiedAce qualified)
                throw new UnauthorizedAccessException("Не подтверждён список доступа очереди установки PelroTro.");
            if (qualified.AceQualifier == AceQualifier.AccessAllowed && (qualified.AccessMask & modifying) != 0
                && !Trusted(qualified.SecurityIdentifier, user))
                throw new UnauthorizedAccessException("Очередь установки PelroTro доступна для изменения другому пользователю.");
        }
    }
    private static DirectorySecurity PrivateDirectorySecurity(SecurityIdentifier user)
    {
        var security = new DirectorySecurity();
        security.SetOwner(user);
        // Inherited rules are blocked and not copied, so the directory holds exactly these three
        // full-control entries, which files and subfolders inherit.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { user, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                   new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
        return security;
    }
    private static void RequireOwner(FileSystemSecurity security, SecurityIdentifier user)
    {
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner, user))
            throw new UnauthorizedAccessException("Не подтверждён владелец очереди установки PelroTro.");
    }
    /// <summary>
    /// The user must match exactly; the extra service SID is matched by its string form.
    /// </summary>
    private static bool Trusted(SecurityIdentifier sid, SecurityIdentifier user) => sid == user
        || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
        || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
}
