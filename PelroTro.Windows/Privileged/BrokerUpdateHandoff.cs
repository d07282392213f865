/*
 * Holds back an installer handoff until a pending PelroTro update has finished. The role-specific
 * entry point checks the caller and records the service process id. It then polls Program
 * Files\PelroTro for rollback directories until none remain or three minutes pass. Each probe sits
 * between two service id reads, so a service change during a check throws. Once no rollback
 * directory is left, the executable hash, file version and inventory hash taken before the wait
 * are captured again and must match exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Privileged;

namespace PelroTro.Windows.Privileged;

internal static class BrokerUpdateHandoff
{
	/// <summary>
	/// ObservedRollbackDirectories is the largest count seen in any single probe, not a total
	/// across probes.
	/// </summary>
	internal sealed record CommitReceipt(string Role, uint ServiceProcessId, int CanonicalProcessId, int ObservedRollbackDirectories, DateTimeOffset CommittedBeforeBridgeUtc);
    private sealed record CanonicalIdentity(string Root, string Version, string ExecutableSha256, string InventorySha256);

    /// <summary>
    /// Returns null when the service id is zero, or when the service is not the parent and the
    /// first probe finds no rollback directory. Timeouts, service changes and identity mismatches
    /// surface as exceptions instead.
    /// </summary>
    internal static async Task<CommitReceipt?> WaitForCommitAsync(PrivilegedRole role, CancellationToken token)
    {
		if (!InstallerMigrationBootstrap.IsCanonicalProcess(role)) throw new UnauthorizedAccessException();
		uint serviceIdentity = ServiceProcessId.Query();
        // A zero id ends the handoff with null before any directory is read.
        if (serviceIdentity == default) return null;
        // When the service is the direct parent, ObserveCommitAsync goes on to the wait and
        // identity check even if no rollback directory exists yet.
        bool serviceParent = LegacyStartupHandoff.ReadParentProcessId(Environment.ProcessId) == serviceIdentity;
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		string root = Path.Combine(programFiles, "PelroTro");
        int observed = 0;
        if (!await ObserveCommitAsync(serviceParent, serviceIdentity, ServiceProcessId.Query, IsCommitted, Identity, TimeProvider.System, Task.Delay, TimeSpan.FromMinutes(3), token)) return null;

		// Returns true while at least one rollback directory is present, which keeps the loop
		// waiting. The ACLs on the install root's ancestors are re-checked on every probe before
		// the scan.
		bool IsCommitted()
		{
			foreach (string ancestor in PrivilegedStartup.ProtectedAncestors(root, programFiles)) PrivilegedStartup.RequireProtectedAcl(ancestor);
            IReadOnlyList<string> pending = ReadProtectedRollbackDirectories(root, PrivilegedStartup.RequireProtectedAcl);
            observed = Math.Max(observed, pending.Count);
			return pending.Count != 0;
		}
		// Captures the identity when ObserveCommitAsync calls it and returns a check that captures
		// it again. The check compares the two records by value, so a change to root, version,
		// executable hash or inventory hash throws.
		Action? Identity() => CaptureCanonicalIdentity(role, programFiles) is var expected ? () => { if (CaptureCanonicalIdentity(role, programFiles) != expected) throw new IOException("Файлы PelroTro изменились до подтверждения обновления. Установщик не запускался."); } : null;
    return new CommitReceipt(InstallerMigrationBootstrap.RoleName(role), serviceIdentity, Environment.ProcessId, observed, DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Throws instead of returning if any part cannot be proven: ancestor ACLs for both files, a
    /// file version equal to this assembly's version, and an inventory entry naming the executable
    /// with its current SHA-256.
    /// </summary>
    private static CanonicalIdentity CaptureCanonicalIdentity(PrivilegedRole role, string programFiles)
    {
        string root = InstallerMigrationBootstrap.CanonicalRoot(role), application = InstallerMigrationBootstrap.ApplicationName(role), applicationPath = Path.Combine(root, application), inventory = Path.Combine(root, ".pelrotro-release-files.json");
        foreach (string ancestor in PrivilegedStartup.ProtectedAncestors(applicationPath, programFiles)) PrivilegedStartup.RequireProtectedAcl(ancestor);
        foreach (string ancestor in PrivilegedStartup.ProtectedAncestors(inventory, programFiles)) PrivilegedStartup.RequireProtectedAcl(ancestor);
        string? expectedVersion = typeof(PrivilegedStartup).Assembly.GetName().Version?.ToString();
        if (expectedVersion == null || FileVersionInfo.GetVersionInfo(applicationPath).FileVersion != expectedVersion) throw new IOException("Каноническая версия PelroTro изменилась во время обновления.");
        using var executable = new FileStream(applicationPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
		string executableHash = Convert.ToHexString(SHA256.HashData(executable));
        using var inventoryStream = new FileStream(inventory, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Caps the inventory at 4 MiB (4,194,304 bytes) before it is buffered in memory.
        if (inventoryStream.Length > 4 * 1024 * 1024) throw new InvalidDataException("Недопустимый размер каталога выпуска.");
        using var memory = new MemoryStream();
        inventoryStream.CopyTo(memory);
        byte[] inventoryBytes = memory.ToArray();
        // A leading byte order mark is stripped only for parsing; the inventory hash below covers
        // the raw bytes, mark included.
        using var document = JsonDocument.Parse(Encoding.UTF8.GetString(inventoryBytes).TrimStart('\uFEFF'));
        var recordedRole = document.RootElement.GetProperty("role").GetString();
        // Convert.ToHexString yields upper-case hex, so a lower-case sha256 recorded in the
        // inventory still matches.
        bool recordsApplication = recordedRole == InstallerMigrationBootstrap.RoleName(role) && document.RootElement.GetProperty("files").EnumerateArray().Any(entry =>
            entry.GetProperty("relativePath").GetString() == application &&
            string.Equals(entry.GetProperty("sha256").GetString(), executableHash, StringComparison.OrdinalIgnoreCase));
        if (recordedRole != InstallerMigrationBootstrap.RoleName(role) || !recordsApplication) throw new InvalidDataException("Не подтверждена идентичность канонического приложения.");
        return new CanonicalIdentity(root, expectedVersion, executableHash, Convert.ToHexString(SHA256.HashData(inventoryBytes)));
    }

    internal static async Task<bool> ObserveCommitAsync(bool serviceParent, uint expectedService, Func<uint> readService, Func<bool> hasProtectedRollback, Func<Action?> captureIdentityCheck, TimeProvider time, Func<TimeSpan, CancellationToken, Task> delay, TimeSpan maximum, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (readService() != expectedService) throw new IOException("Системный компонент сменился до проверки обновления.");
        bool committed = hasProtectedRollback();
        if (readService() != expectedService) throw new IOException("Системный компонент сменился во время проверки обновления.");
        // Without a service parent, finding no rollback directory at the first probe means there
        // is nothing to wait for.
        if (!serviceParent && !committed) return false;
        // Identity is taken after the first probe and before the loop, so the final comparison
        // catches any change made during the wait.
        Action? identityCheck = captureIdentityCheck();
        await WaitForCommitAsync(expectedService, readService, hasProtectedRollback, time, delay, maximum, token, identityCheck);
        return true;
    }

    /// <summary>
    /// Any matching entry that has a bad suffix, is not a directory, or fails inspectAcl throws, so
    /// one malformed entry stops the scan. Only entries that vanish mid-scan are skipped.
    /// </summary>
    internal static IReadOnlyList<string> ReadProtectedRollbackDirectories(string root, Action<string> inspectAcl)
    {
        string[] prefixes = [".engineer-rollback-", ".gateway-rollback-"];
        // Taking 257 bounds the enumeration while still proving that the 256-entry limit was
        // exceeded.
        string[] entries = [.. prefixes.SelectMany(prefix => Directory.EnumerateFileSystemEntries(root, prefix + "*", SearchOption.TopDirectoryOnly)).Take(257)];
        if (entries.Length > 256) throw new InvalidDataException("Слишком много незавершённых обновлений PelroTro.");
        var directories = new List<string>();
        foreach (string candidate in entries)
        {
            string name = Path.GetFileName(candidate);
            string prefix = prefixes.Single(value => name.StartsWith(value, StringComparison.OrdinalIgnoreCase));
            string suffix = name[prefix.Length..];
            // For example, ".gateway-rollback-" followed by exactly 32 hex digits passes, while 31
            // digits or a non-hex character throws.
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || suffix.Length != 32 || !suffix.All(char.IsAsciiHexDigit)) throw new InvalidDataException("Не подтверждён защищённый каталог отката обновления.");
            try
            {
                if ((File.GetAttributes(candidate) & FileAttributes.Directory) == 0) throw new InvalidDataException("Каталог отката обновления не является директорией.");
                inspectAcl(candidate);
                directories.Add(candidate);
            }
            catch (FileNotFoundException)
            {
                // The entry disappeared before its attributes were read.
            }
            catch (DirectoryNotFoundException)
            {
                // The stale directory disappeared before the last validation read.
            }
        }
        return directories;
    }

    /// <summary>
    /// Polls every 100 ms until no rollback directory remains. With a three-minute maximum, that is
    /// roughly 1,800 probes before TimeoutException. A zero service id or a non-positive maximum
    /// throws before polling starts.
    /// </summary>
    internal static async Task WaitForCommitAsync(uint expectedService, Func<uint> readService, Func<bool> hasProtectedRollback, TimeProvider time, Func<TimeSpan, CancellationToken, Task> delay, TimeSpan maximum, CancellationToken token, Action? verifyCanonicalIdentity = null)
    {
        if (expectedService == default || maximum <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(expectedService));
        long started = time.GetTimestamp();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (readService() != expectedService) throw new IOException("Системный компонент сменился до подтверждения обновления.");
            bool pending = hasProtectedRollback();
            if (readService() != expectedService) throw new IOException("Системный компонент сменился во время подтверждения обновления.");
            // The identity check and the last service read run only once, after the rollback
            // directories are gone.
            if (!pending)
            {
                verifyCanonicalIdentity?.Invoke();
                if (readService() != expectedService) throw new IOException("Системный компонент сменился до передачи установщику.");
                return;
            }
            // The timeout is tested after each probe, so a probe made just before the limit can
            // still succeed.
            if (time.GetElapsedTime(started) >= maximum) throw new TimeoutException("Предыдущее обновление PelroTro не подтвердило сохранение файлов. Установщик не запускался.");
            // The token reaches delay, so cancellation also interrupts the pause between probes.
            await delay(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
        }
    }
}
