/*
 * Finds the SDR white level Windows applies to one monitor, identified by its GDI device name.
 * Read sizes and queries the active display paths and asks each path's source for its GDI name.
 * For the first path whose name matches, it asks that path's target for the white level. A failing
 * call, no matching path, a zero level or a missing entry point gives null instead of an
 * exception.
 */
using System.Runtime.InteropServices;

namespace PelroTro.Windows.Screen;

/// <summary>
/// SDR white level of a monitor in HDR mode, as a multiplier of scRGB 1.0 (80 nits):
/// DisplayConfig reports it in thousandths. Null when Windows does not report one.
/// </summary>
internal static class ScreenSdrWhiteLevel
{
    private const uint OnlyActivePaths = 2;
    private const int GetSourceName = 1;
    private const int GetSdrWhiteLevel = 11;

    internal static double? Read(string gdiDeviceName)
    {
        try
        {
            // A nonzero return is a Win32 error code. The counts size the arrays for the query
            // that follows.
            if (GetDisplayConfigBufferSizes(OnlyActivePaths, out var pathCount, out var modeCount) != 0)
            {
                return null;
            }

            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            // The query can report fewer paths than were allocated, so only the returned count is
            // scanned below.
            if (QueryDisplayConfig(OnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
            {
                return null;
            }

            foreach (var path in paths.AsSpan(0, (int)pathCount))
            {
                var source = new SourceDeviceName
                {
                    Header = new DeviceInfoHeader { Type = GetSourceName, Size = Marshal.SizeOf<SourceDeviceName>(), AdapterId = path.SourceAdapterId, Id = path.SourceId }
                };
                if (DisplayConfigGetDeviceInfo(ref source) != 0 ||
                    !string.Equals(source.ViewGdiDeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var white = new SdrWhiteLevel
                {
                    Header = new DeviceInfoHeader { Type = GetSdrWhiteLevel, Size = Marshal.SizeOf<SdrWhiteLevel>(), AdapterId = path.TargetAdapterId, Id = path.TargetId }
                };
                // For example, 2500 becomes 2.5, which is 200 nits against the 80-nit scRGB
                // reference. The first matching path decides the result even when this call fails.
                return DisplayConfigGetDeviceInfo(ref white) == 0 && white.Level > 0 ? white.Level / 1000d : null;
            }
        }
        catch (EntryPointNotFoundException)
        {
        }

        return null;
    }

    // LUID: two 32-bit halves, 4-byte aligned as in the native headers.
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo
    {
        public Luid SourceAdapterId;
        public uint SourceId;
        public uint SourceModeIndex;
        public uint SourceStatus;
        public Luid TargetAdapterId;
        public uint TargetId;
        public uint TargetModeIndex;
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public uint RefreshNumerator;
        public uint RefreshDenominator;
        public uint ScanLineOrdering;
        public int TargetAvailable;
        public uint TargetStatus;
        public uint Flags;
    }

    /// <summary>
    /// Size pads each element to 64 bytes so the array stride matches the native mode structure.
    /// Only the leading fields are named.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct ModeInfo
    {
        public uint InfoType;
        public uint Id;
        public Luid AdapterId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoHeader
    {
        public int Type;
        public int Size;
        public Luid AdapterId;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SourceDeviceName
    {
        public DeviceInfoHeader Header;
        /// <summary>
        /// The name is an inline fixed buffer of 32 UTF-16 characters, not a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ViewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SdrWhiteLevel
    {
        public DeviceInfoHeader Header;
        public uint Level;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths, ref uint modeCount, [Out] ModeInfo[] modes, IntPtr topologyId);

    /// <summary>
    /// Two overloads of the same entry point, one for each request structure passed by reference.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SourceDeviceName request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SdrWhiteLevel request);
}
