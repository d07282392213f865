/*
 * Names the three severity levels a screen capture failure can be classified into.
 */
namespace PelroTro.Transport.Screen;

public enum ScreenCaptureFailureKind
{
    Transient,
    Recoverable,
    Fatal
}
