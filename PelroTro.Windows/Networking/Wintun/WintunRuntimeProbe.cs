/*
 * Checks, in order, that the process runs on Windows, has administrator rights, can find
 * wintun.dll and can load it. It reports every flag along with a message for the first failing
 * check. The load test frees the library at once, so the probe leaves no module loaded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking.Wintun;

public sealed class WintunRuntimeProbe : IWintunRuntimeProbe
{
    private readonly L3InterfaceOptions _options;

    public WintunRuntimeProbe(IOptions<L3InterfaceOptions> options)
    {
        _options = options.Value;
    }

    public WintunRuntimeProbeResult Probe()
    {
        var platformOk = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var adminOk = IsAdministrator();
        var configuredPath = ResolveDllPath(_options.WintunDllPath);
        var dllFound = File.Exists(configuredPath);
        var dllLoaded = false;
        var message = "";

        // Only the first failed check sets the message, and the load attempt runs only when every
        // earlier check has passed.
        if (!platformOk)
        {
            message = $"Wintun доступен только на Windows.";
        }
        else if (!adminOk)
        {
            message = "Для создания сетевого адаптера нужны права администратора.";
        }
        else if (!dllFound)
        {
            message = $"Файл Wintun не найден: {configuredPath}";
        }
        else
        {
            try
            {
                var handle = NativeLibrary.Load(configuredPath);
                NativeLibrary.Free(handle);
                dllLoaded = true;
                message = "Wintun найден и может быть загружен.";
            }
            catch (Exception ex)
            {
                message = $"Wintun найден, но не загрузился: {ex.Message}";
            }
        }

        return new WintunRuntimeProbeResult(platformOk, adminOk, dllFound, dllLoaded, configuredPath, message);
    }

    /// <summary>
    /// Trims the value, defaults to wintun.dll, expands environment variables, then anchors
    /// relative paths at the application base directory, so " wintun.dll " becomes
    /// &lt;base&gt;\wintun.dll.
    /// </summary>
    private static string ResolveDllPath(string configuredPath)
    {
        var rawPath = string.IsNullOrWhiteSpace(configuredPath) ? "wintun.dll" : configuredPath.Trim();
        var expanded = Environment.ExpandEnvironmentVariables(rawPath);
        return Path.IsPathRooted(expanded)
            ? expanded
            : Path.Combine(AppContext.BaseDirectory, expanded);
    }

    /// <summary>
    /// True when the current Windows identity is in the built-in Administrators role.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
