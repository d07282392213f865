using Microsoft.Win32.SafeHandles;

namespace PelroTro.Windows.Networking.WinDivert;

/// <summary>A WinDivert handle; INVALID_HANDLE_VALUE marks a failed open and closing calls WinDivertClose.</summary>
public sealed class SafeWinDivertHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeWinDivertHandle()
        : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => WinDivertNative.WinDivertClose(handle);
}
