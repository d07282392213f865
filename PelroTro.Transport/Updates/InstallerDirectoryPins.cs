/*
 * Holds open handles on a directory and on every ancestor above it, so that none of them can be
 * swapped or redirected while an installer in that directory is used. Acquire builds the chain of
 * full paths, opens each one from the root downward, and checks each one for reparse points only
 * after its handle is held. On non-Windows systems it returns an instance with no handles. Dispose
 * closes every handle that was collected.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PelroTro.Transport.Updates;

internal sealed class InstallerDirectoryPins : IDisposable
{
    private readonly List<SafeFileHandle> _handles = [];
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, FileShare sharing, IntPtr security,
        FileMode creation, uint flags, IntPtr template);

    internal static InstallerDirectoryPins Acquire(string path)
    {
        // Any failure after this point disposes the handles opened so far before rethrowing.
        var result = new InstallerDirectoryPins();
        if (!OperatingSystem.IsWindows())
        {
            return result;
        }
        try
        {
            // The path and each parent are pushed in turn, so enumerating the stack yields the
            // root first and the given path last.
            var stack = new Stack<string>();
            for (string? current = Path.GetFullPath(path);
                 current is not null;
                 current = Path.GetDirectoryName(current))
            {
                stack.Push(current);
            }
            const uint FILE_LIST_DIRECTORY = 1u;
            const uint FILE_READ_ATTRIBUTES = 128u;
            const uint FILE_FLAG_BACKUP_SEMANTICS =
                33554432u;
            const uint
                FILE_FLAG_OPEN_REPARSE_POINT =
                2097152u;
            foreach (string component in stack)
            {
                // Backup semantics lets CreateFile open a directory, and open-reparse-point opens
                // a link itself rather than its target. Sharing only Read refuses other opens that
                // ask for write or delete access while the handle is held.
                SafeFileHandle
                    handle = CreateFile(component,
                    FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES, FileShare.Read,
                    nint.Zero, FileMode.Open,
                    FILE_FLAG_BACKUP_SEMANTICS |
                    FILE_FLAG_OPEN_REPARSE_POINT,
                    nint.Zero);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new Win32Exception(
                        Marshal.GetLastWin32Error(),
                        "Installer cache " +
                        "directory cannot be " +
                        "retained safely.");
                }
                result._handles.Add(handle);
                // The reparse check runs after the handle is stored, so it applies to the object
                // that is now pinned.
                InstallerPackageService
                    .RequireNoReparsePoints(
                    component);
            }
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }
    public void Dispose()
    {
        foreach (SafeFileHandle handle in _handles)
        {
            handle.Dispose();
        }
        // Clearing the list makes a second Dispose do nothing.
        _handles.Clear();
    }
}
