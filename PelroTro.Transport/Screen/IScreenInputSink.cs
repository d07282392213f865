using System.Threading;

namespace PelroTro.Transport.Screen;

public interface IScreenInputSink
{
    ScreenCapabilities AllowedCapabilities { get; }
    ValueTask HandleAsync(ScreenInputMessage input, CancellationToken cancellationToken);
    ValueTask ReleaseAllAsync(CancellationToken cancellationToken);
}

public interface IScreenResizableFrameSource : IScreenFrameSource
{
    void SetResolution(ScreenStreamOptions options);
}

public interface IScreenSurfaceBoundInputSink
{
    void BindSurface(ScreenSurface surface);
}

[Flags]
public enum ScreenCapabilities
{
    None = 0,
    View = 1,
    Pointer = 2,
    Keyboard = 4,
    ClipboardText = 8,
    /// <summary>
    /// Media is the same flag as View. Remote does not include View, so full control needs View |
    /// Remote.
    /// </summary>
    Media = View,
    Remote = Pointer | Keyboard | ClipboardText
}

public enum ScreenMessageKind : ushort
{
    Hello = 1,
    Frame = 2,
    Status = 3,
    FrameConsumed = 4,
    Regions = 5,
    FrameWithoutRegionBase = 6,
    Format = 7,
    Settings = 8,
    Refresh = 9,
    Interaction = 16,
    /// <summary>
    /// Input and Interaction are the same value, 16. Values 10 to 15 are unused.
    /// </summary>
    Input = Interaction,
    Clipboard = 17,
    ClipboardGrant = 18
}

/// <summary>
/// Explicit values, so reordering members does not change their numbers.
/// </summary>
public enum ScreenInputKind : int
{
    MouseMove = 0,
    MouseButtonDown = 1,
    MouseButtonUp = 2,
    MouseWheel = 3,
    MouseHorizontalWheel = 4,
    KeyDown = 5,
    KeyUp = 6,
    ReleaseAll = 7
}

public enum ScreenMouseButton
{
    None,
    Left,
    Right,
    Middle,
    X1,
    X2
}

/// <summary>
/// Defines optional screen-channel features negotiated during the JSON hello exchange.
/// </summary>
public static class ScreenProtocolCapabilities
{
    /// <summary>
    /// Indicates that the peer can continue from the last exact binary-region frame after a screen
    /// channel is recreated within the same live session.
    /// </summary>
    public const string ResumeV1 = "screen-resume-v1";
}

public enum ScreenCaptureFailureKind
{
    /// <summary>
    /// Replaces the retained capture surface after a bounded transient failure.
    /// The value is retained for protocol enum compatibility.
    /// </summary>
    AccessLostRecreate = 0,
    /// <summary>
    /// Both names are 0. The members after this take 1 onward implicitly, up to UnsupportedFormat =
    /// 12. Inserting a member shifts every later value, including ProtectedDesktop, which equals
    /// DesktopUnavailable = 2.
    /// </summary>
    RecoverableRecreate = 0,
    DesktopTransitionWait,
    DesktopUnavailable,
    OutputChanged,
    FatalCaptureError,
    FrameFormatChanged,
    AccessDenied,
    Unsupported,
    AccessLost,
    MonitorChange,
    SessionDisconnected,
    Unknown,
    UnsupportedFormat,

    /// <summary>The locked or secure desktop: the same wait as <see cref="DesktopUnavailable"/>; transient kinds sort before it.</summary>
    ProtectedDesktop = DesktopUnavailable
}

public enum ScreenQualityProfile
{
    Auto,
    High,
    Balanced,
    LowBandwidth,
    Custom
}

public enum ScreenViewerState
{
    Opening,
    Connected,
    Interrupted,
    Reconnecting,
    Terminal,
    Closing
}
