/*
 * Copies a role's installed program files into a new folder under local application data and
 * starts the copied executable from there. StartAsync checks the calling process, creates the
 * folder and hands off to CopyAndStartAsync. If the caller's token is cancelled, it deletes the
 * folder, but only when that folder is recognised as a bridge source, and then rethrows.
 * CopyAndStartAsync walks the source tree, keeps only program-type files and the root
 * appsettings.json, and hashes each file. It copies the files ShouldCopy accepts, then launches
 * the copy with flags and this process's identity.
 */
using PelroTro.Privileged;
using PelroTro.Privileged.Installation;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace PelroTro.Windows.Privileged;

internal static class InstallerMigrationBridge
{
    internal static async Task<Process> StartAsync(PrivilegedRole role, bool hidden, CancellationToken token, bool optionalUpgrade = false, InstallerMigrationBootstrap.PreparedSetup? prepared = null, Action? onLaunching = null)
    {
        if (!InstallerMigrationBootstrap.IsCanonicalProcess(role)) throw new UnauthorizedAccessException();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The "N" format gives 32 hex digits with no hyphens, so every call gets its own empty
        // folder under MigrationBridge\<role name>\, and the CreateNew writes below cannot meet an
        // earlier copy.
        var target = Path.Combine(local, "Programs", "PelroTro", "MigrationBridge", InstallerMigrationBootstrap.RoleName(role), Guid.NewGuid().ToString("N"));
        InstallerPackagePathPolicy.RequireLocalFile(target);
        Directory.CreateDirectory(target);
        // Cleanup runs only for a cancellation of this token; any other failure leaves the partly
        // filled folder in place.
        try { return await CopyAndStartAsync(role, target, hidden, token, optionalUpgrade, prepared, onLaunching); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { try { if (InstallerMigrationBootstrap.IsExpectedMigrationBridgeSource(role, target, local, null)) Directory.Delete(target, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } throw; }
    }

    private static async Task<Process> CopyAndStartAsync(PrivilegedRole role, string target, bool hidden, CancellationToken token, bool optionalUpgrade, InstallerMigrationBootstrap.PreparedSetup? prepared, Action? onLaunching)
    {
        var source = InstallerMigrationBootstrap.CanonicalRoot(role);
        var expected = ReleaseFileInventory.LoadCanonical(role);
        // This is the running executable's file version; every copied PelroTro.*.dll must report
        // exactly this string.
        var version = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion ?? throw new InvalidDataException("Не подтверждена версия приложения.");
        // An explicit stack makes the walk depth-first without recursion, so deep trees cannot
        // overflow the call stack.
        var directories = new Stack<string>();
        directories.Push(source);
        var files = 0; long bytes = 0;
        while (directories.TryPop(out var directory))
        {
            token.ThrowIfCancellationRequested();
            // The ACL check runs on each directory before it is enumerated, and again on each
            // candidate file before it is opened.
            PrivilegedStartup.RequireProtectedAcl(directory);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                // Every entry counts toward the 20000 limit, including directories and files later
                // skipped, so the limit bounds entries seen, not files copied.
                token.ThrowIfCancellationRequested(); if (++files > 20000) throw new InvalidDataException("Слишком много файлов приложения.");
                // Any reparse point aborts the whole copy rather than being skipped.
                var attributes = File.GetAttributes(entry); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Перенаправленные файлы приложения запрещены.");
                var relative = Path.GetRelativePath(source, entry);
                // Skipping a directory with this prefix also means its contents are never visited.
                if (Path.GetFileName(entry).StartsWith(".pelrotro-", StringComparison.OrdinalIgnoreCase)) continue;
                if ((attributes & FileAttributes.Directory) != 0) { directories.Push(entry); continue; }
                var name = Path.GetFileName(entry);
                // Because the relative path is compared, only an appsettings.json at the source
                // root passes this filter; one in a subfolder is skipped.
                if (!relative.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                    && !new[] { ".exe", ".dll", ".sys", ".pdb" }.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                // SAFETY DIRECT WINDOWS UPGRADE MIGRATION 2026-07-20: Программные файлы нельзя исключать по дате/размеру:
                // подлинный старый файл может иметь свежий мусорный mtime, а одинаковый размер с архивом не доказывает файл.
                // Каждый файл другой версии хешируется и сравнивается только с подписанным составом; только точные файлы
                // одного пакета кандидаты копирования. Иные версионные программные файлы в корне исключаются безвредно.
                PrivilegedStartup.RequireProtectedAcl(entry);
                using var input = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The per-file limit is 2^30 bytes (1 GiB).
                if (input.Length > 1_073_741_824) throw new InvalidDataException("Файл приложения превышает допустимый размер.");
                // Hashing reads the stream to its end, which is why Position is reset before
                // copying.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
                if (!ShouldCopy(relative, hash, expected)) continue;
                // The version check applies only to accepted files, so a mismatched PelroTro DLL
                // that is not in the inventory is skipped instead of failing the copy.
                if (name.StartsWith("PelroTro.", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && (FileVersionInfo.GetVersionInfo(entry).FileVersion ?? "") != version) throw new InvalidDataException("Файлы приложения относятся к разным версиям.");
                // The running total counts copied files only and uses the same 1 GiB cap, so two
                // accepted 600 MiB files fail here.
                if ((bytes = checked(bytes + input.Length)) > 1_073_741_824) throw new InvalidDataException("Приложение превышает допустимый размер.");
                var destination = Path.Combine(target, relative);
                InstallerPackagePathPolicy.RequireLocalFile(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                input.Position = 0;
                // CreateNew throws if the destination already exists instead of overwriting it.
                await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
                await input.CopyToAsync(output, token); await output.FlushAsync(token);
            }
        }
        var executablePath = Path.Combine(target, InstallerMigrationBootstrap.ApplicationName(role));
        if (!File.Exists(executablePath) || !File.Exists(Path.Combine(target, "appsettings.json"))) throw new InvalidDataException("Не удалось подготовить перенос приложения.");
        var info = new ProcessStartInfo(executablePath) { UseShellExecute = false, WorkingDirectory = target };
        if (hidden) info.ArgumentList.Add("--start-hidden");
        if (optionalUpgrade) info.ArgumentList.Add("--installer-optional-upgrade");
        if (prepared is not null) info.ArgumentList.Add("--installer-prepared=" + prepared.Version + ":" + prepared.Sha256);
        using var currentProcess = Process.GetCurrentProcess();
        // The argument has the form "<pid>:<UTC start ticks>"; the start time narrows the id to
        // this process instance.
        info.ArgumentList.Add("--installer-migration-source-exit=" + currentProcess.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + currentProcess.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // This is the last cancellation point; once onLaunching has run, the start goes ahead.
        token.ThrowIfCancellationRequested();
        onLaunching?.Invoke();
        return Process.Start(info) ?? throw new IOException("Не удалось запустить перенос приложения.");
    }

    /// <summary>
    /// The root appsettings.json is copied whatever its hash; every other file must match the
    /// signed inventory by path and hash.
    /// </summary>
    internal static bool ShouldCopy(string relative, string hash, ReleaseFileInventory inventory) => relative.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase) || inventory.MatchesProgramFile(relative, hash);
}
