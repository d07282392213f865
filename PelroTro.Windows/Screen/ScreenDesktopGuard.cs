/*
 * Checks that the desktop currently receiving input is named "Default". Otherwise it throws
 * ScreenDesktopUnavailableException, including when the desktop cannot be opened or its name
 * cannot be read. Once opened, the desktop handle is closed on every path.
 */
using System.Runtime.InteropServices;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.Screen;

namespace PelroTro.Windows.Screen;

/// <summary>Refuses capture unless the input desktop is the user's normal "Default" desktop (not the lock or UAC screen).</summary>
internal static class ScreenDesktopGuard
{
    private const uint DesktopReadObjects = 0x0001;
    private const int UoiName = 2;

    internal static void EnsureNormalDesktop()
    {
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == IntPtr.Zero)
        {
            throw Unavailable(new NativeDiagnosticException("OpenInputDesktop", Marshal.GetLastWin32Error()));
        }

        try
        {
            var name = new char[256];
            // The length is given in bytes, so 256 characters pass 512. The name is written into
            // the zero-filled array.
            if (!GetUserObjectInformation(desktop, UoiName, name, name.Length * sizeof(char), out _))
            {
                throw Unavailable(new NativeDiagnosticException("GetUserObjectInformation", Marshal.GetLastWin32Error()));
            }

            // Trailing nulls left in the array are trimmed before the ordinal, case-insensitive
            // comparison.
            if (!string.Equals(new string(name).TrimEnd('\0'), "Default", StringComparison.OrdinalIgnoreCase))
            {
                // There is no native error here: the desktop was readable but is a different
                // desktop, so the exception has no inner cause.
                throw Unavailable(null);
            }
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    /// <summary>
    /// Every refusal maps to the same locked-or-secure state and protected-desktop failure kind.
    /// They differ only in the inner exception.
    /// </summary>
    private static ScreenDesktopUnavailableException Unavailable(Exception? inner) =>
        new(ScreenDesktopState.LockedOrSecure,
            "Компьютер заблокирован или открыт защищённый экран Windows. Показ продолжится после входа.",
            inner,
            ScreenCaptureFailureKind.ProtectedDesktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetUserObjectInformationW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, [Out] char[] info, int length, out int needed);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(IntPtr desktop);
}
