using System.Runtime.InteropServices;

namespace PelroTro.Windows.Screen;

/// <summary>Makes the calling thread per-monitor DPI aware for a scope, so desktop coordinates are physical pixels.</summary>
internal static class ScreenDpiContext
{
    /// <summary>
    /// -4 is the Windows pseudo-handle for the per-monitor aware V2 DPI context.
    /// </summary>
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    internal static Scope UsePhysicalPixels()
    {
        try
        {
            // The previous context is kept so Dispose can restore it. A zero result means there is
            // nothing to restore.
            return new Scope(SetThreadDpiAwarenessContext(PerMonitorAwareV2));
        }
        catch (EntryPointNotFoundException)
        {
            // Windows before 10 1607 has no per-thread DPI context; the process setting applies.
            return new Scope(IntPtr.Zero);
        }
    }

    /// <summary>
    /// The context is per thread, so Dispose must run on the thread that created the scope.
    /// </summary>
    internal readonly struct Scope(IntPtr previous) : IDisposable
    {
        public void Dispose()
        {
            if (previous != IntPtr.Zero)
            {
                SetThreadDpiAwarenessContext(previous);
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
}
