using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelroTro.Privileged;
using PelroTro.Privileged.Installation;

namespace PelroTro.Windows.Privileged;

/// <summary>Checks the desktop app makes on the protected installation and the running privileged service.</summary>
internal static class PrivilegedStartup
{
    private const string ServiceExecutable = "PelroTro.PrivilegedService.exe";
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;

    /// <summary><paramref name="path"/> and each parent up to and including <paramref name="programFiles"/>.</summary>
    internal static IEnumerable<string> ProtectedAncestors(string path, string programFiles) =>
        InstallerMigrationCleanup.AncestorsThrough(path, programFiles);

    /// <summary>Throws unless only SYSTEM, Administrators or TrustedInstaller can modify <paramref name="path"/>.</summary>
    internal static void RequireProtectedAcl(string path) => NativeTrustedAcl.Require(path);

    /// <summary>
    /// Locates the running service's protected payload folder through the SCM, verifies it, passes it to
    /// <paramref name="inspectPayload"/> and reports whether that service is at least this app's version
    /// (so it knows the lease reconciliation this app relies on). False when no service runs.
    /// </summary>
    internal static Task<bool> RunningServiceSupportsLeaseReconciliationAsync(PrivilegedRole role, Action<string> inspectPayload)
    {
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }

        return Task.Run(() =>
        {
            var processId = ServiceProcessId.Query();
            if (processId == 0)
            {
                return false;
            }

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var executable = ReadServiceExecutable();
            var payload = Path.GetDirectoryName(executable)!;
            var expectedRoot = Path.Combine(programFiles, "PelroTro", "Privileged");
            if (!string.Equals(Path.GetFileName(executable), ServiceExecutable, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(payload), expectedRoot, StringComparison.OrdinalIgnoreCase) ||
                !ProtectedPayloadIdentity.IsPayloadId(Path.GetFileName(payload)))
            {
                throw new UnauthorizedAccessException("Системный компонент PelroTro запущен не из защищённой папки.");
            }

            foreach (var ancestor in ProtectedAncestors(executable, programFiles))
            {
                RequireProtectedAcl(ancestor);
            }

            inspectPayload(payload);
            var running = FileVersionInfo.GetVersionInfo(executable).FileVersion;
            var required = typeof(PrivilegedStartup).Assembly.GetName().Version;
            return ServiceProcessId.Query() == processId &&
                   Version.TryParse(running, out var version) && required is not null && version >= required;
        });
    }

    private static string ReadServiceExecutable()
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var service = OpenService(manager, ServiceProcessId.ServiceName, ServiceQueryConfig);
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                QueryServiceConfig(service, IntPtr.Zero, 0, out var needed);
                var buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!QueryServiceConfig(service, buffer, needed, out _))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    var config = Marshal.PtrToStructure<QueryServiceConfigW>(buffer);
                    return Path.GetFullPath(ParseImagePath(Marshal.PtrToStringUni(config.BinaryPathName) ?? ""));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>The executable of an SCM command line: the quoted part, or everything before " --".</summary>
    internal static string ParseImagePath(string commandLine)
    {
        commandLine = commandLine.Trim();
        if (commandLine.StartsWith('"'))
        {
            var end = commandLine.IndexOf('"', 1);
            return end > 1 ? commandLine[1..end] : throw new InvalidDataException("Неверный путь службы.");
        }

        var arguments = commandLine.IndexOf(" --", StringComparison.Ordinal);
        return arguments > 0 ? commandLine[..arguments] : commandLine;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryServiceConfigW
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public IntPtr BinaryPathName;
        public IntPtr LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies;
        public IntPtr ServiceStartName;
        public IntPtr DisplayName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfigW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr config, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
