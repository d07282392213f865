/*
 * Contracts for screen capture, video encoding and decoding keyed by a sequence number, and
 * clipboard access, plus the desktop availability states.
 */
using PelroTro.Transport.Rdp;
using System.Threading;

namespace PelroTro.Transport.Screen;

public interface IScreenFrameSource : IDisposable
{
    ScreenSurface Surface { get; }
    ScreenVideoFrame Capture(CancellationToken cancellationToken);
}

public interface IScreenVideoDecoder : IDisposable
{
    ScreenVideoFrame Decode(byte[] payload, long sequence);
}

public interface IScreenVideoEncoder : IDisposable
{
    byte[] Encode(ScreenVideoFrame frame, long sequence);
}

public interface IScreenClipboardEndpoint
{
    string OriginId { get; }
    ValueTask<ScreenClipboardSnapshot> ReadAsync(CancellationToken cancellationToken);
    ValueTask<bool> TrySetTextAsync(string text, ScreenClipboardCommit commit, CancellationToken token);
}

/// <summary>
/// The write arrives as a Func&lt;bool&gt;, so the delegate controls whether and when it runs.
/// </summary>
public delegate bool ScreenClipboardCommit(Func<bool> write);

public enum ScreenDesktopState
{
    Available,
    DesktopUnavailable,
    ElevationRequired,
    Unsupported,
    ProtectedSurface,
    /// <summary>
    /// These aliases share the earlier values, so Interactive equals Available and the two cannot
    /// be told apart at runtime.
    /// </summary>
    Interactive = Available,
    LockedOrSecure = DesktopUnavailable,
    UnsupportedConfiguration = Unsupported
}
