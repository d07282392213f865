/*
 * Deletes a caller's legacy per-user program files that match the installed release inventory and
 * keeps everything else. Execute checks the caller's role, finds that user's old folder from the
 * profile path, and loads the protected inventory. Clean then walks the folder and has CleanFile
 * hash and delete each file through one open handle. It counts the outcomes and finally prunes
 * empty folders. Listed I/O, access, data and Win32 failures end the walk, and their message goes
 * into the response instead of being thrown.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using PelroTro.Privileged;
using PelroTro.Privileged.Installation;
using PelroTro.Privileged.Updates;

namespace PelroTro.PrivilegedService.Updates;

/// <summary>
/// Removes the program files of the caller's legacy per-user installation
/// (<c>%LOCALAPPDATA%\Programs\PelroTro\Engineer|Client</c>) after the move to the protected Program Files layout.
/// Only files whose path, SHA-256 and size are in the signed release inventory of the installed product are
/// deleted; everything else (settings, user data, unknown files) is retained. Verified files in use are deleted at reboot.
/// </summary>
internal static class PrivilegedLegacyCleanup
{
    /// <summary>
    /// Only sharing and lock violations on a matched file lead to deletion at reboot. The flag
    /// value is passed to MoveFileEx for that.
    /// </summary>
    private const int ErrorSharingViolation = 32, ErrorLockViolation = 33;
    private const uint MoveFileDelayUntilReboot = 4;

    internal static PrivilegedLegacyCleanupResponse Execute(BrokerPeer peer, JsonElement payload)
    {
        // Maintenance connections and roles other than Engineer or Gateway are refused. A Gateway
        // caller's legacy folder is the Client one.
        if (peer.Maintenance || peer.Owner.Role is not (PrivilegedRole.Engineer or PrivilegedRole.Gateway))
            throw new UnauthorizedAccessException("An installed role application is required.");
        // Anything but a JSON object is refused before any file work starts.
        _ = payload.ValueKind == JsonValueKind.Object
            ? payload.Deserialize<PrivilegedLegacyCleanupRequest>(BrokerContract.Json)
            : throw new InvalidDataException("Legacy cleanup request is invalid.");
        // The folder belongs to the calling user's profile, found from the caller's SID, not to
        // the service's own profile. An unknown profile throws.
        var profile = BrokerServer.ProfilePath(peer.Owner.UserSid)
                      ?? throw new InvalidOperationException("The user profile of the caller is unknown.");
        var root = Path.Combine(profile, "AppData", "Local", "Programs", "PelroTro",
            peer.Owner.Role == PrivilegedRole.Engineer ? "Engineer" : "Client");
        // When there is no legacy folder, the result is success with every counter at zero.
        if (!Directory.Exists(root)) return new PrivilegedLegacyCleanupResponse(true, 0, 0, 0, "");
        var inventory = ReleaseFileInventory.LoadProtected(peer.Owner.Role);
        // The inventory match is passed in as a predicate, so Clean itself decides only by
        // relative path, hash and size.
        return Clean(root, (relative, sha256, size) => inventory.MatchesProgramFile(relative, sha256, size));
    }

    internal static PrivilegedLegacyCleanupResponse Clean(string root, Func<string, string, long, bool> publisherFile)
    {
        int deleted = 0, retained = 0, pending = 0;
        string error = "";
        try
        {
            // A redirected root aborts everything. The exception is caught below and becomes the
            // response error, with all counters still zero.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("The legacy installation folder is redirected.");
            // Reparse points are neither followed nor listed, and unreadable folders are skipped
            // instead of failing the walk.
            var files = Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true
            }).Take(20_001).ToArray();
            // One more than the limit is taken, so an oversized tree is detected without listing
            // all of it. At 20,001 entries this throws before any deletion, while exactly 20,000
            // proceed.
            if (files.Length > 20_000) throw new InvalidDataException("The legacy installation has too many files.");
            foreach (var file in files)
            {
                switch (CleanFile(root, file, publisherFile))
                {
                    case Outcome.Deleted: deleted++; break;
                    case Outcome.Pending: pending++; break;
                    default: retained++; break;
                }
            }

            // Runs only after the file loop. An error in either step keeps the counts gathered so
            // far.
            RemoveEmptyDirectories(root);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or
                                            InvalidDataException or Win32Exception)
        {
            error = failure.Message;
        }

        // Success needs both no error and no reboot-pending file. For example, 10 deleted, 2
        // retained, 0 pending and no error gives true, while a single pending file gives false.
        return new PrivilegedLegacyCleanupResponse(error.Length == 0 && pending == 0, deleted, retained, pending, error);
    }

    private static Outcome CleanFile(string root, string file, Func<string, string, long, bool> publisherFile)
    {
        // For root\bin\a.dll the predicate receives bin\a.dll.
        var relative = Path.GetRelativePath(root, file);
        var verified = false;
        try
        {
            // Pin the folders and open the file itself without following links, so that a swapped junction
            // cannot redirect the deletion.
            using var ancestors = InstallerMigrationCleanup.LockAncestors(file);
            using var handle = InstallerMigrationCleanup.OpenVerified(file, false, true);
            // Size and hash are taken through the same handle that is later marked for deletion,
            // so the bytes checked belong to the file that is removed.
            long size = RandomAccess.GetLength(handle);
            string sha256;
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[65536];
                int read;
                // Positional reads of up to 64 KiB advance the offset until a read returns 0. The
                // hash is then written as lowercase hex.
                for (long offset = 0; (read = RandomAccess.Read(handle, buffer, offset)) > 0; offset += read)
                    hash.AppendData(buffer, 0, read);
                sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
            }

            // verified becomes true only on an inventory match, so the reboot fallback below never
            // applies to an unmatched file.
            if (!(verified = publisherFile(relative, sha256, size))) return Outcome.Retained;
            // Marks the open file for deletion through its handle. Windows removes it once its
            // handles close, when the usings end.
            var disposition = new FileDispositionInfo { DeleteFile = true };
            if (!SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf<FileDispositionInfo>()))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return Outcome.Deleted;
        }
        catch (Win32Exception error) when (verified && error.NativeErrorCode is ErrorSharingViolation or ErrorLockViolation)
        {
            // A matched file that is in use is scheduled for deletion at reboot by moving it to a
            // null target. If even that fails, the file counts as retained.
            return MoveFileEx(file, null, MoveFileDelayUntilReboot) ? Outcome.Pending : Outcome.Retained;
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or Win32Exception)
        {
            // Any other listed failure keeps the file, including a sharing violation that happens
            // before the match.
            return Outcome.Retained;
        }
    }

    private static void RemoveEmptyDirectories(string directory)
    {
        // Depth first: children are pruned before their parent is tested. A chain of empty folders
        // therefore collapses in one call, up to and including the root itself.
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            // Redirected child folders are neither entered nor removed. Their parent stays,
            // because it still lists them.
            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
            RemoveEmptyDirectories(child);
        }

        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }

    private enum Outcome
    {
        Deleted,
        Retained,
        Pending
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileDispositionInfo
    {
        /// <summary>
        /// Marshalled as one byte to match the Win32 BOOLEAN field.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool DeleteFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        int informationClass, ref FileDispositionInfo information, uint size);

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileEx(string existing, string? replacement, uint flags);
}
