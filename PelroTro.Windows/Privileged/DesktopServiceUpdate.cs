/*
 * Reports the installed version of the privileged service, and stages and launches its installer.
 * Version reads go through ReadInstalledVersionAsync, which checks the service process id before
 * and after reading and throws ServiceUpdateCheckDeferredException whenever the answer is
 * uncertain. It returns null only when the service control manager confirms the service is not
 * registered. A volatile cache keyed by process id skips repeated reads while the same process
 * keeps running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ComponentModel;
using PelroTro.Core.Configuration;
using PelroTro.Privileged;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Privileged;

/// <summary>
/// Владеет установщиком, а также состоянием поиска и загрузки обновления основной службы.
/// </summary>
public sealed class DesktopServiceUpdate : IDesktopServiceUpdate, IDisposable
{
    private PrivilegedRole _role; private IUpdateStatusStore _status;
    private readonly InstallerPackageService _installer;
    // Кеш оставляет нормальный опрос на мгновенных вызовах и не удерживает состояние для недоступной службы.
    private volatile ObservedService? _observed;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    public DesktopServiceUpdate(PrivilegedRole role, IOptions<UpdateOptions> updates,
        IOptions<ServerConnectionOptions> server, IServerHttpClientFactory factory, IUpdateStatusStore status)
    {
        _role = role; _status = status;
        _installer = new(updates.Value, server.Value, factory);
    }

    /// <summary>
    /// Читает установленную версию основной службы её админ-каналом.
    /// Возвращает null только если службы нет, отклоняет неверный ответ и не расширяет права
    /// сложным содержимым самой службы.
    /// </summary>
    public Task<string?> GetInstalledVersionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ReadInstalledVersionAsync(
            ServiceProcessId.Query,
            IsRegistered,
            async pid =>
            {
                // A hit needs the same process id, so a restarted service is always read again;
                // only validated versions are ever cached.
                if (_observed is { } cached && cached.ProcessId == pid)
                    return cached.Version;
                string? version = null;
                // The version is the file version of the service executable inside the payload
                // directory passed to the callback; if the callback never runs, version stays
                // null.
                await PrivilegedStartup.RunningServiceSupportsLeaseReconciliationAsync(_role,
                        payload => version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(payload,
                            "PelroTro.PrivilegedService.exe")).FileVersion)
                    .WaitAsync(cancellationToken).ConfigureAwait(false);
                // A value that is not a four-part version comes back as null and is not cached,
                // and ReadInstalledVersionAsync treats it as a deferred check, not as a missing
                // service.
                if (!Version.TryParse(version, out var parsed) || parsed.Revision < 0)
                    return null;
                _observed = new(pid, version);
                return version;
            });
    }

    internal static async Task<string?> ReadInstalledVersionAsync(Func<uint> queryPid,
        Func<bool> isRegistered, Func<uint, Task<string>> readVersion)
    {
        var pid = queryPid();
        // With no running process, null is returned only when the service is confirmed
        // unregistered; a registered but stopped service defers the check.
        if (pid == 0)
        {
            if (!isRegistered())
                return null;
            throw new ServiceUpdateCheckDeferredException();
        }
        var version = await readVersion(pid).ConfigureAwait(false);
        if (!Version.TryParse(version, out var expected) || expected.Revision < 0)
            throw new ServiceUpdateCheckDeferredException();
        // A second query catches a restart during the read, since the version might then belong to
        // the old process.
        return queryPid() != pid ? throw new ServiceUpdateCheckDeferredException() : version;
    }

    // Ошибка означает, что ответ не получен; отсутствие службы отмечается
    // только успешно выполненным вызовом.
    private static bool IsRegistered()
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero)
            throw new ServiceUpdateCheckDeferredException(new Win32Exception(Marshal.GetLastWin32Error()));
        try
        {
            var service = OpenService(manager, "PelroTro.Privileged", 0x0004);
            if (service != IntPtr.Zero)
            {
                CloseServiceHandle(service);
                return true;
            }
            var error = Marshal.GetLastWin32Error();
            // Only 1060, the code for a service that does not exist, means unregistered; access
            // denial or any other error defers the check.
            if (error == 1060)
                return false;
            throw new ServiceUpdateCheckDeferredException(new Win32Exception(error));
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    public Task<string> PrepareAsync(byte[] manifest, byte[] signature, Uri source,
        bool allowDownload, CancellationToken cancellationToken) =>
        _installer.StageInstallerAsync(manifest, signature, source, allowDownload, cancellationToken,
            new DownloadProgress(_status));

    private sealed class DownloadProgress(IUpdateStatusStore status) : IProgress<(long Read, long Total)>
    {
        /// <summary>
        /// For Read 5,242,880 of Total 10,485,760 bytes this shows 50% · 5.0 из 10.0 МБ; the
        /// percentage uses integer division, so it rounds down.
        /// </summary>
        public void Report((long Read, long Total) value) =>
            status.SetProgress($"Скачиваем установщик · {value.Read * 100 / value.Total}% · {value.Read / 1_048_576.0:0.0} из {value.Total / 1_048_576.0:0.0} МБ");
    }

    public async Task<bool> BeginInstallAsync(string version, string sha256, CancellationToken cancellationToken)
    {
        // The reservation on the staged installer for this version and hash lasts until the
        // upgrade call finishes, and is released whether it returns or throws.
        using var _ = _installer.ReserveStagedInstaller(version, sha256);
        return await InstallerMigrationBootstrap.BeginPreparedUpgradeAsync(_role, version, sha256,
            cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _installer.Dispose();
    private sealed record ObservedService(uint ProcessId, string Version);
}
