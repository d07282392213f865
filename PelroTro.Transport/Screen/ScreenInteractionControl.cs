/*
 * Reports that desktop capture could not proceed, with a failure kind that is either given or
 * derived from the state and the cause.
 */
namespace PelroTro.Transport.Screen;

public sealed class ScreenDesktopUnavailableException(ScreenDesktopState state,string message,Exception? inner=null,ScreenCaptureFailureKind? failureKind=null):Exception(message,inner){
    public ScreenDesktopState State{get;}=state;
    public ScreenCaptureFailureKind FailureKind{get;}=failureKind??Classify(state,inner);
    public IReadOnlyDictionary<string,object?>? DiagnosticMetadata{get;init;}
    /// <summary>
    /// An exception in the inner chain with the given native result wins over the state. Otherwise,
    /// locked or protected states map to DesktopUnavailable and all others map to
    /// FatalCaptureError.
    /// </summary>
    static ScreenCaptureFailureKind Classify(ScreenDesktopState state,Exception? error){for(Exception? current=error;current is not null;current=current.InnerException)if(current is PelroTro.Diagnostics.Diagnostics.INativeDiagnosticError{NativeResult:unchecked((int)0x887A0026)})return ScreenCaptureFailureKind.AccessLostRecreate;return state is ScreenDesktopState.LockedOrSecure or ScreenDesktopState.ProtectedSurface?ScreenCaptureFailureKind.DesktopUnavailable:ScreenCaptureFailureKind.FatalCaptureError;}
}
