namespace PelroTro.Windows.Networking.Wintun;

/// <summary>What the Wintun probe found: Windows, administrator rights, the DLL file and whether it loads.</summary>
public sealed record WintunRuntimeProbeResult(
    bool IsWindows,
    bool IsAdministrator,
    bool DllFound,
    bool DllLoaded,
    string DllPath,
    string Message)
{
    public bool IsReady => IsWindows && IsAdministrator && DllFound && DllLoaded;
}
