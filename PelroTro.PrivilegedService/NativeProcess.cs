/*
 * Wraps the Win32 calls the service uses to inspect client processes and to start applications in
 * a user's session. Open returns a handle with limited-query and synchronize rights, and
 * IsRunning, ImagePath and CreationUtc read through that handle. AnyRunning combines Open,
 * IsRunning and ImagePath to find a live process by its full path. LaunchInSession turns a
 * session's user token into a process on that user's interactive desktop, running with that user's
 * environment.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PelroTro.PrivilegedService;

/// <summary>Process inspection and user-session launch for the LocalSystem service (kernel32, wtsapi32, advapi32).</summary>
internal static class NativeProcess
{
    /// <summary>
    /// Limited query access is enough to read the image name and the process times. Synchronize
    /// lets WaitForSingleObject test whether the process has exited.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000;
    private const uint WaitTimeout = 0x102;
    private const uint CreateUnicodeEnvironment = 0x400;

    internal static SafeProcessHandle Open(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, (uint)processId);
        if (!handle.IsInvalid) return handle;
        var error = Marshal.GetLastWin32Error();
        handle.Dispose();
        throw new Win32Exception(error, "PelroTro client process cannot be opened.");
    }

    /// <summary>
    /// A zero-millisecond wait returns WaitTimeout only while the process is still running. Any
    /// other result, or a closed or invalid handle, counts as not running.
    /// </summary>
    internal static bool IsRunning(SafeProcessHandle process) =>
        !process.IsInvalid && !process.IsClosed && WaitForSingleObject(process, 0) == WaitTimeout;

    internal static string ImagePath(SafeProcessHandle process)
    {
        // The buffer holds the longest extended-length path. length goes in as the buffer size and
        // comes back as the number of characters written.
        var buffer = new char[32768];
        var length = buffer.Length;
        if (!QueryFullProcessImageName(process, 0, buffer, ref length))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "PelroTro client image is unknown.");
        // The path is normalised so it compares equal to paths built with GetFullPath elsewhere.
        return Path.GetFullPath(new string(buffer, 0, length));
    }

    /// <summary>
    /// The FILETIME creation stamp is converted to UTC. Together with the pid, it tells one process
    /// instance from a later process that reuses the same id.
    /// </summary>
    internal static DateTime CreationUtc(SafeProcessHandle process) =>
        GetProcessTimes(process, out var created, out _, out _, out _)
            ? DateTime.FromFileTimeUtc(created)
            : throw new Win32Exception(Marshal.GetLastWin32Error());

    internal static int SessionId(int processId) =>
        ProcessIdToSessionId((uint)processId, out var session)
            ? (int)session
            : throw new Win32Exception(Marshal.GetLastWin32Error());

    /// <summary>True while any process runs exactly <paramref name="executable"/>.</summary>
    internal static bool AnyRunning(string executable)
    {
        // Candidates come from the executable's file name without its extension. Each candidate is
        // confirmed by comparing its full image path with the full executable path, ignoring case.
        // For example, of two app.exe processes in different folders, only the one in executable's
        // folder matches.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            using (process)
            {
                try
                {
                    using var handle = Open(process.Id);
                    if (IsRunning(handle) &&
                        string.Equals(ImagePath(handle), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Win32Exception)
                {
                    // The process exited between enumeration and inspection.
                }
            }

        return false;
    }

    /// <summary>
    /// Starts <paramref name="executable"/> as the user logged on to <paramref name="sessionId"/>, on that user's
    /// desktop, provided the session belongs to <paramref name="userSid"/>. Returns the new process handle and id.
    /// </summary>
    internal static (SafeProcessHandle Process, int ProcessId) LaunchInSession(int sessionId, string userSid,
        string executable, IReadOnlyList<string> arguments)
    {
        // The session's user token is checked against userSid before anything starts, so a session
        // that has changed hands since the caller saw it is refused.
        if (!WTSQueryUserToken((uint)sessionId, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "No user is logged on to the PelroTro session.");
        using (token)
        {
            using (var identity = new System.Security.Principal.WindowsIdentity(token.DangerousGetHandle()))
                if (!string.Equals(identity.User?.Value, userSid, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("The session now belongs to another user.");
            // The environment block is built from the user's token without inheriting the
            // service's own environment. The finally destroys it whether the launch succeeds or
            // throws.
            if (!CreateEnvironmentBlock(out var environment, token, false))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // The executable path is quoted as the first command-line token. Each argument
                // follows after a single space exactly as given, so any quoting an argument needs
                // must already be part of it.
                var commandLine = new StringBuilder("\"" + executable + "\"");
                foreach (var argument in arguments) commandLine.Append(' ').Append(argument);
                // winsta0\default places the window on the interactive desktop. Size must be the
                // marshalled size of the struct.
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
                // CreateUnicodeEnvironment matches the Unicode block made by
                // CreateEnvironmentBlock. The working directory is the executable's folder.
                if (!CreateProcessAsUser(token, executable, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment, environment, Path.GetDirectoryName(executable), ref startup,
                        out var information))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "PelroTro application could not be started.");
                // The thread handle is closed at once. The process handle is returned owning its
                // handle, so the caller must dispose it.
                CloseHandle(information.Thread);
                return (new SafeProcessHandle(information.Process, true), information.ProcessId);
            }
            finally
            {
                DestroyEnvironmentBlock(environment);
            }
        }
    }

    /// <summary>
    /// Field order and types follow the Win32 STARTUPINFOW layout for sequential marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Follows the Win32 PROCESS_INFORMATION layout that CreateProcessAsUser fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, [Out] char[] name,
        ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit,
        out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle token);

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string application,
        StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles,
        uint creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfo startup,
        out ProcessInformation information);
}
