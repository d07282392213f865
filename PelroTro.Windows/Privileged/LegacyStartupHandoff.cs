using System.Runtime.InteropServices;

namespace PelroTro.Windows.Privileged;

/// <summary>Reads which process started a given one, to tell a service-launched restart from a user start.</summary>
internal static class LegacyStartupHandoff
{
    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION, the access needed for a basic-information query.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>Parent process ID of <paramref name="processId"/>, or 0 when it cannot be read.</summary>
    internal static uint ReadParentProcessId(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (process == IntPtr.Zero)
        {
            return 0;
        }

        try
        {
            // Information class 0 is ProcessBasicInformation. Any nonzero NTSTATUS gives 0.
            var status = NtQueryInformationProcess(process, 0, out var information, Marshal.SizeOf<ProcessBasicInformation>(), out _);
            // The parent may already have exited, and its ID may now belong to another process.
            return status == 0 ? (uint)information.InheritedFromUniqueProcessId : 0;
        }
        finally
        {
            // The handle is closed on every path once it has been opened.
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Must match PROCESS_BASIC_INFORMATION field for field; the pointer-sized fields keep the
    /// layout right in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public nuint UniqueProcessId;
        public nuint InheritedFromUniqueProcessId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, out ProcessBasicInformation information, int length, out int returnLength);
}
