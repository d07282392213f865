/*
 * End-to-end tests of ScreenStreamingSession.PublishAsync over a loopback TCP pair, with the test
 * acting as the viewer. The viewer sends a Hello and reads the publisher's Hello, then reads
 * frames and status packets and answers each frame with FrameConsumed. Fake sources replay one
 * shared script of captured frames and capture exceptions. That lets the test drive capture loss,
 * source recreation and a locked desktop in order. A fake encoder produces the payloads.
 */
using System.Net.Sockets;
using PelroTro.Transport.Screen;
using Xunit;

namespace PelroTro.Tests.Media;

public class ScreenPublishTests
{
    [Fact]
    public async Task PublisherStreamsAckedFramesRecreatesLostCaptureAndStopsOnUnavailableDesktop()
    {
        var pair = await RdpBridgeTests.LoopbackPairAsync();
        using var viewerClient = pair.Client;
        using var publisherClient = pair.Server;
        var viewer = viewerClient.GetStream();
        // The script runs in this order: frame 1, then access lost, which is recoverable and leads
        // to a new source. Next comes frame 2 from the new source, then a locked desktop that ends
        // publishing. The queue is shared, so the second source continues where the first stopped.
        var script = new Queue<Exception?>([null, new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure, "lost", null, ScreenCaptureFailureKind.AccessLost),
            null, new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure, "locked")]);
        var sources = new List<Source>();
        var states = new List<ScreenDesktopState>();
        // The 1 ms retry delay keeps source recreation fast, and the state callback collects every
        // desktop state reported.
        var publish = ScreenStreamingSession.PublishAsync(publisherClient.GetStream(), () => { var source = new Source(script); sources.Add(source); return source; },
            _ => new Encoder(), (state, _) => states.Add(state), CancellationToken.None, new ScreenCaptureRecoveryOptions(RetryDelay: TimeSpan.FromMilliseconds(1)));

        await ScreenWire.WriteAsync(viewer, ScreenWire.Json(ScreenMessageKind.Hello, new ScreenHello(ScreenWire.Version, ScreenCapabilities.View, "H264")), CancellationToken.None);
        var hello = ScreenWire.Parse<ScreenHello>(await ScreenWire.ReadAsync(viewer, CancellationToken.None), ScreenMessageKind.Hello);
        ScreenWire.RequireViewOnly(hello, requireSurface: true);
        await AckFrameAsync(viewer, 1);
        // After the access loss the viewer sees a recovering status, then an interactive one once
        // the new source is up.
        Assert.True(Status(await ScreenWire.ReadAsync(viewer, CancellationToken.None)).RecoveringCapture);
        Assert.Equal(ScreenDesktopState.Interactive, Status(await ScreenWire.ReadAsync(viewer, CancellationToken.None)).State);
        await AckFrameAsync(viewer, 2);
        var final = Status(await ScreenWire.ReadAsync(viewer, CancellationToken.None));
        await publish.WaitAsync(TimeSpan.FromSeconds(5));

        // The final status is not recovering and names DesktopUnavailable. Both sources were
        // disposed, and the publish task has completed.
        Assert.False(final.RecoveringCapture);
        Assert.Equal(ScreenCaptureFailureKind.DesktopUnavailable, final.FailureKind);
        Assert.Equal([ScreenDesktopState.Interactive, ScreenDesktopState.LockedOrSecure, ScreenDesktopState.Interactive, ScreenDesktopState.LockedOrSecure], states);
        Assert.Equal(2, sources.Count);
        Assert.All(sources, source => Assert.True(source.Disposed));
    }

    [Fact]
    public async Task PublisherEndsWhenViewerLeavesWhileScreenIsUnchanged()
    {
        var pair = await RdpBridgeTests.LoopbackPairAsync();
        using var viewerClient = pair.Client;
        using var publisherClient = pair.Server;
        var viewer = viewerClient.GetStream();
        // The source always returns null from Capture, so after its Hello the publisher has no
        // frame to send.
        var publish = ScreenStreamingSession.PublishAsync(publisherClient.GetStream(), () => new Source(new Queue<Exception?>(), unchanged: true),
            _ => new Encoder(), null, CancellationToken.None);

        await ScreenWire.WriteAsync(viewer, ScreenWire.Json(ScreenMessageKind.Hello, new ScreenHello(ScreenWire.Version, ScreenCapabilities.View, "H264")), CancellationToken.None);
        Assert.Equal(ScreenMessageKind.Hello, (await ScreenWire.ReadAsync(viewer, CancellationToken.None)).Kind);
        // Half-closing the viewer's send side must end publishing with EndOfStreamException, even
        // though no frame is pending.
        viewerClient.Client.Shutdown(SocketShutdown.Send);

        await Assert.ThrowsAsync<EndOfStreamException>(() => publish.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Reads one packet, requires a Frame with the expected sequence, and acknowledges it with an
    /// empty FrameConsumed packet carrying the same sequence.
    /// </summary>
    private static async Task AckFrameAsync(Stream viewer, long sequence)
    {
        var frame = await ScreenWire.ReadAsync(viewer, CancellationToken.None);
        Assert.Equal((ScreenMessageKind.Frame, sequence), (frame.Kind, frame.Sequence));
        await ScreenWire.WriteAsync(viewer, new ScreenPacket(ScreenMessageKind.FrameConsumed, sequence, []), CancellationToken.None);
    }

    private static ScreenStatus Status(ScreenPacket packet) => ScreenWire.Parse<ScreenStatus>(packet, ScreenMessageKind.Status);

    private sealed class Source(Queue<Exception?> script, bool unchanged = false) : IScreenFrameSource
    {
        public bool Disposed { get; private set; }
        public ScreenSurface Surface { get; } = new(0, 0, 64, 64, 64, 64);
        public ScreenVideoFrame Capture(CancellationToken cancellationToken)
            => unchanged ? null! : script.Dequeue() is { } failure ? throw failure : new ScreenVideoFrame(64, 64, new byte[64 * 64 * 4]);
        public void Dispose() => Disposed = true;
    }

    private sealed class Encoder : IScreenVideoEncoder
    {
        /// <summary>
        /// Output is a four-byte start code, a fixed byte and the low byte of the sequence, so each
        /// payload differs by sequence.
        /// </summary>
        public byte[] Encode(ScreenVideoFrame frame, long sequence) => [0, 0, 0, 1, 0x65, (byte)sequence];
        public void Dispose() { }
    }
}
