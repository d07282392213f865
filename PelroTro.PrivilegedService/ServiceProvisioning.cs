/*
 * Registers or re-points the PelroTro Windows service from an elevated, one-shot process, then
 * brings the service up. Execute first offers the operation to InstallationReports and runs
 * Provision only for --provision. Provision checks that the caller is an administrator or
 * LocalSystem and that this process is the protected payload copy. It then opens the service
 * control manager and opens or creates the service. Next it rewrites the configuration and sets
 * the description and failure actions. Finally it stops the service if the registered binary
 * changed and starts it, waiting for each state change. Handles and unmanaged buffers are released
 * in finally blocks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PelroTro.Privileged.Installation;
using PelroTro.PrivilegedService.Diagnostics;
using PelroTro.PrivilegedService.Security;

namespace PelroTro.PrivilegedService;

/// <summary>
/// The elevated one-shot operations: <c>--provision</c> registers (or re-points) the LocalSystem service at this
/// protected payload copy and starts it; <c>--report-install-*</c> queue the installer's outcome report.
/// </summary>
internal static class ServiceProvisioning
{
    /// <summary>
    /// Win32 service-manager values as their names say. The int states are compared with
    /// ServiceStatus.CurrentState, and the error codes with Marshal.GetLastWin32Error.
    /// </summary>
    private const uint ScManagerAllAccess = 0xF003F, ServiceAllAccess = 0xF01FF;
    private const uint ServiceWin32OwnProcess = 0x10, ServiceAutoStart = 2, ServiceErrorNormal = 1;
    private const uint ServiceConfigDescription = 1, ServiceConfigFailureActions = 2;
    private const uint ServiceControlStop = 1;
    private const int ServiceStopped = 1, ServiceRunning = 4;
    private const int ErrorServiceDoesNotExist = 1060, ErrorServiceAlreadyRunning = 1056, ErrorServiceNotActive = 1062;

    internal static int Execute(string operation)
    {
        // A non-null result means InstallationReports handled the operation itself, and its code
        // is returned unchanged. A null result falls through to provisioning.
        if (InstallationReports.RecordProvisioningOutcome(operation) is { } reported) return reported;
        if (operation != "--provision")
            throw new ArgumentException("Unknown PelroTro service operation.");
        return Provision();
    }

    private static int Provision()
    {
        using (var identity = WindowsIdentity.GetCurrent())
        {
            // Only a member of the Administrators role, or LocalSystem with its well-known SID
            // S-1-5-18, may provision. Anyone else fails before any service call is made.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) &&
                identity.User?.Value != "S-1-5-18")
                throw new UnauthorizedAccessException("Administrator consent is required for backend provisioning.");
        }

        var executable = Path.GetFullPath(Environment.ProcessPath ?? throw new InvalidOperationException());
        var directory = Path.GetDirectoryName(executable)!;
        // The payload id is the name of the folder holding this executable. The expected path is
        // rebuilt from Root, Privileged, that id and the fixed file name, then compared without
        // regard to case. A copy run from anywhere else, or under another file name, is therefore
        // refused.
        var id = Path.GetFileName(directory);
        var expected = Path.Combine(ProtectedInstallation.Root, "Privileged", id, "PelroTro.PrivilegedService.exe");
        if (!ProtectedPayloadIdentity.IsPayloadId(id) ||
            !string.Equals(executable, expected, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Provisioning must run from the protected backend payload.");
        // The ACLs of the executable and of its ancestors up to Program Files are checked first.
        // BootstrapProvisioning then checks the folder against the id.
        ProtectedInstallation.RequireProtectedExecutable(executable);
        BootstrapProvisioning.RequirePayloadIdentity(directory, id, true);

        // The path is quoted so the service manager reads a path containing spaces as one
        // executable. --service is the argument the registered service starts with.
        var binaryPath = "\"" + executable + "\" --service";
        var manager = OpenSCManager(null, null, ScManagerAllAccess);
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Any open failure other than a missing service aborts. Only a missing service leads
            // to creation.
            var service = OpenService(manager, NativeWindowsService.ServiceName, ServiceAllAccess);
            var created = false;
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (error != ErrorServiceDoesNotExist) throw new Win32Exception(error);
                // A null account makes the new service run as LocalSystem, the same account that
                // ChangeServiceConfig sets for an existing service.
                service = CreateService(manager, NativeWindowsService.ServiceName, "PelroTro Privileged Service",
                    ServiceAllAccess, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, binaryPath,
                    null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                created = true;
            }

            try
            {
                // The current path must be read before ChangeServiceConfig overwrites it. A path
                // that cannot be read (null) counts as changed, and a freshly created service is
                // never treated as re-pointed.
                var repointed = !created && !string.Equals(CurrentBinaryPath(service), binaryPath,
                    StringComparison.OrdinalIgnoreCase);
                // For an existing service, the type, start mode, error control, binary path,
                // account and display name are all rewritten. This replaces a registration that
                // points at an older payload.
                if (!created && !ChangeServiceConfig(service, ServiceWin32OwnProcess, ServiceAutoStart,
                        ServiceErrorNormal, binaryPath, null, IntPtr.Zero, null, "LocalSystem", null,
                        "PelroTro Privileged Service"))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                Configure(service);
                // Only a changed path forces a stop. A service already running this binary keeps
                // running, and Start treats it as already up.
                if (repointed) Stop(service);
                Start(service);
                return 0;
            }
            finally
            {
                // The service handle is closed here, before the outer finally closes the manager
                // handle.
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static void Configure(IntPtr service)
    {
        // The description is copied to unmanaged Unicode memory because the struct holds a raw
        // pointer. ChangeServiceConfig2W is declared without a CharSet and receives that pointer
        // unchanged.
        var description = new ServiceDescription
        {
            Description = Marshal.StringToHGlobalUni(
                "Выполняет сетевые, энергосберегающие и установочные операции PelroTro с системными правами.")
        };
        try
        {
            if (!ChangeServiceConfig2(service, ServiceConfigDescription, ref description))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // Freed whether or not the configuration call succeeded.
            Marshal.FreeHGlobal(description.Description);
        }

        // Restart after a crash: 5 s, 30 s, then every minute; the failure count resets after a day.
        var actions = new[] { (1u, 5000u), (1u, 30000u), (1u, 60000u) };
        // ScAction is two uints, 8 bytes, so the three entries fill one 24-byte block at offsets
        // 0, 8 and 16. StructureToPtr gets false because the block is fresh and holds no earlier
        // structure to release.
        var size = Marshal.SizeOf<ScAction>();
        var buffer = Marshal.AllocHGlobal(size * actions.Length);
        try
        {
            for (var index = 0; index < actions.Length; index++)
                Marshal.StructureToPtr(new ScAction { Type = actions[index].Item1, Delay = actions[index].Item2 },
                    buffer + index * size, false);
            var failure = new ServiceFailureActions
            {
                ResetPeriod = 86400, RebootMessage = IntPtr.Zero, Command = IntPtr.Zero,
                ActionCount = (uint)actions.Length, Actions = buffer
            };
            // The struct only points at the block, so the block must stay allocated until this
            // call returns. It is freed right afterwards.
            if (!ChangeServiceConfig2(service, ServiceConfigFailureActions, ref failure))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string? CurrentBinaryPath(IntPtr service)
    {
        // The first call passes no buffer, only to learn the required size in needed; its expected
        // failure is ignored. A needed value of 0 returns null.
        QueryServiceConfig(service, IntPtr.Zero, 0, out var needed);
        if (needed == 0) return null;
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!QueryServiceConfig(service, buffer, needed, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // BinaryPathName points into the same buffer, so the string is copied out before the
            // finally frees it.
            return Marshal.PtrToStringUni(Marshal.PtrToStructure<QueryServiceConfigData>(buffer).BinaryPathName);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static void Stop(IntPtr service)
    {
        var status = new ServiceStatus();
        // A service that is not running counts as already stopped. Any other control failure
        // throws.
        if (!ControlService(service, ServiceControlStop, ref status))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorServiceNotActive) return;
            throw new Win32Exception(error);
        }

        WaitFor(service, ServiceStopped, "Previous PelroTro backend did not stop in time.");
    }

    private static void Start(IntPtr service)
    {
        // An already-running service is accepted, which covers the unchanged-path case in
        // Provision. The wait then returns on its first poll.
        if (!StartService(service, 0, null))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorServiceAlreadyRunning) throw new Win32Exception(error);
        }

        WaitFor(service, ServiceRunning, "PelroTro backend did not start in time.");
    }

    private static void WaitFor(IntPtr service, int state, string timeout)
    {
        // Polls every 250 ms for at most 60 s, about 240 queries. While waiting for running, a
        // stop with a nonzero Win32 exit code fails at once and reports both exit codes. A stop
        // with code 0 keeps polling until the deadline.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var status = new ServiceStatus();
            if (!QueryServiceStatus(service, ref status)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (status.CurrentState == state) return;
            if (state == ServiceRunning && status.CurrentState == ServiceStopped && status.Win32ExitCode != 0)
                throw new InvalidOperationException("PelroTro backend stopped during start-up (code " +
                                                    status.Win32ExitCode + "/" + status.ServiceSpecificExitCode + ").");
            if (DateTime.UtcNow > deadline) throw new TimeoutException(timeout);
            Thread.Sleep(250);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        /// <summary>
        /// Field order mirrors the Win32 SERVICE_STATUS structure. Only CurrentState and the two
        /// exit codes are read.
        /// </summary>
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint,
            WaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceDescription
    {
        public IntPtr Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScAction
    {
        public uint Type, Delay;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceFailureActions
    {
        /// <summary>
        /// Mirrors SERVICE_FAILURE_ACTIONS: ResetPeriod in seconds, the optional strings as raw
        /// pointers, and a pointer to ActionCount ScAction entries.
        /// </summary>
        public uint ResetPeriod;
        public IntPtr RebootMessage, Command;
        public uint ActionCount;
        public IntPtr Actions;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryServiceConfigData
    {
        /// <summary>
        /// Mirrors QUERY_SERVICE_CONFIG. The string fields are pointers into the buffer that
        /// QueryServiceConfig fills; only BinaryPathName is read here.
        /// </summary>
        public uint ServiceType, StartType, ErrorControl;
        public IntPtr BinaryPathName, LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies, ServiceStartName, DisplayName;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr manager, string name, string displayName, uint access,
        uint serviceType, uint startType, uint errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId,
        string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType,
        uint errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies,
        string? account, string? password, string displayName);

    /// <summary>
    /// Both ChangeServiceConfig2 imports bind the same entry point. The level argument tells which
    /// of the two structures is passed by reference.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref ServiceDescription info);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref ServiceFailureActions info);

    /// <summary>
    /// Declared without a CharSet because it passes only a raw buffer. The path is decoded
    /// explicitly with PtrToStringUni.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, uint size, out uint needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ControlService(IntPtr service, uint control, ref ServiceStatus status);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartService(IntPtr service, uint argc, string[]? argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
