using System.Diagnostics;
using System.IO;

namespace PelroTro.Transport.Screen;

/// <summary>
/// Publishes this computer's screen to one view-only viewer over an already connected stream
/// (the local pipe): the viewer's hello, the publisher's hello with the surface, then H.264 frames,
/// each acknowledged by FrameConsumed before the next is sent. Capture failures that Windows resolves
/// by recreating duplication are retried within <see cref="ScreenCaptureRecoveryOptions"/>; any other
/// unavailable desktop ends the session after its status is sent.
/// </summary>
public static class ScreenStreamingSession
{
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(10);

    public static async Task PublishAsync(
        Stream stream,
        Func<IScreenFrameSource> createSource,
        Func<ScreenSurface, IScreenVideoEncoder> createEncoder,
        Action<ScreenDesktopState, string>? stateChanged,
        CancellationToken token,
        ScreenCaptureRecoveryOptions? recovery = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(createSource);
        ArgumentNullException.ThrowIfNull(createEncoder);
        recovery ??= new();
        var writer = new ScreenPacketWriter(stream);
        // The viewer's hello must arrive before anything is captured, and it must request
        // view-only.
        var request = await ReadHelloAsync(stream, token).ConfigureAwait(false);
        ScreenWire.RequireViewOnly(request, false);
        var options = (request.Options ?? ScreenStreamOptions.ForProfile(ScreenQualityProfile.Balanced)).Validate();

        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        var acknowledgements = new FrameAcknowledgements();
        // The reader runs alongside the loop to collect acknowledgements. Its failure is surfaced
        // at the top of each iteration or while waiting for an ack.
        var reader = ReadViewerAsync(stream, acknowledgements, session.Token);
        IScreenFrameSource? source = null;
        IScreenVideoEncoder? encoder = null;
        ScreenSurface? surface = null;
        var pacer = new ScreenFramePacer();
        long sequence = 0;
        long? recoveryStarted = null;
        var recoveries = 0;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // A completed reader means the stream ended or an unexpected message arrived.
                // Awaiting it rethrows that error.
                if (reader.IsCompleted) await reader.ConfigureAwait(false);
                try
                {
                    if (source is null)
                    {
                        source = createSource();
                        // The first source sends Hello with its surface. A recreated source sends
                        // Format, with a full-frame refresh, only if the surface changed.
                        if (surface is null)
                        {
                            surface = source.Surface;
                            await writer.WriteAsync(ScreenWire.Json(ScreenMessageKind.Hello,
                                new ScreenHello(ScreenWire.Version, ScreenCapabilities.View, "H264", surface, options)), token).ConfigureAwait(false);
                        }
                        else if (source.Surface != surface)
                        {
                            surface = source.Surface;
                            await writer.WriteAsync(ScreenWire.Json(ScreenMessageKind.Format,
                                new ScreenFormat(surface, options, FullFrameRefresh: true)), token).ConfigureAwait(false);
                        }
                        encoder = createEncoder(surface);
                        // "Restored" status is sent only when this source replaces one lost during
                        // recovery.
                        if (recoveryStarted is not null)
                            await writer.WriteAsync(ScreenWire.Json(ScreenMessageKind.Status,
                                new ScreenStatus(ScreenDesktopState.Interactive, "Изображение восстановлено.")), token).ConfigureAwait(false);
                        recoveryStarted = null;
                        recoveries = 0;
                        stateChanged?.Invoke(ScreenDesktopState.Interactive, "Инженер видит экран этого компьютера.");
                    }

                    var started = Stopwatch.GetTimestamp();
                    var frame = source.Capture(token);
                    // Источник возвращает null, если экран не менялся; кодер - пока копит кадры.
                    var payload = frame is null ? null : encoder!.Encode(frame, sequence + 1);
                    if (payload is { Length: > 0 })
                    {
                        sequence++;
                        // Expect comes before the write, so a fast ack is not rejected as a frame
                        // that was never sent.
                        acknowledgements.Expect(sequence);
                        await writer.WriteAsync(new ScreenPacket(ScreenMessageKind.Frame, sequence, payload), token).ConfigureAwait(false);
                        // Stop-and-wait: at most one frame is unacknowledged at a time.
                        await acknowledgements.WaitAsync(sequence, reader, AckTimeout, token).ConfigureAwait(false);
                    }
                    await pacer.DelayRemainingAsync(started, options, token).ConfigureAwait(false);
                }
                catch (ScreenDesktopUnavailableException unavailable)
                {
                    encoder?.Dispose();
                    encoder = null;
                    source?.Dispose();
                    source = null;
                    // The recovery window starts at the first failure and is cleared only after a
                    // source is created successfully.
                    recoveryStarted ??= Stopwatch.GetTimestamp();
                    // Short-circuiting means that only recreatable failures consume an attempt.
                    var recovering = IsRecreatable(unavailable.FailureKind)
                        && ++recoveries <= recovery.MaxRecreateAttempts
                        && Stopwatch.GetElapsedTime(recoveryStarted.Value) < recovery.RecoveryDuration;
                    await writer.WriteAsync(ScreenWire.Json(ScreenMessageKind.Status,
                        new ScreenStatus(unavailable.State, unavailable.Message, FailureKind: unavailable.FailureKind) { RecoveringCapture = recovering }),
                        token).ConfigureAwait(false);
                    stateChanged?.Invoke(unavailable.State, unavailable.Message);
                    // The status is written before returning, so the viewer learns why the session
                    // ended.
                    if (!recovering) return;
                    await Task.Delay(RetryDelay(recovery, recoveries), token).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            encoder?.Dispose();
            source?.Dispose();
            // The session is cancelled just above, so the filter below always matches and every
            // reader exception is swallowed here.
            session.Cancel();
            try { await reader.ConfigureAwait(false); }
            catch (Exception) when (session.IsCancellationRequested) { }
        }
    }

    internal static bool IsRecreatable(ScreenCaptureFailureKind kind) => kind is ScreenCaptureFailureKind.AccessLostRecreate
        or ScreenCaptureFailureKind.DesktopTransitionWait or ScreenCaptureFailureKind.OutputChanged
        or ScreenCaptureFailureKind.FrameFormatChanged or ScreenCaptureFailureKind.AccessLost or ScreenCaptureFailureKind.MonitorChange;

    internal static TimeSpan RetryDelay(ScreenCaptureRecoveryOptions recovery, int attempt)
    {
        var baseDelay = recovery.RetryDelay ?? TimeSpan.FromMilliseconds(250);
        // Example with the default 250 ms: attempts 1 to 5 wait 250, 500, 1000, 2000 and 4000 ms.
        // Later attempts stay at 4000, and all waits are capped by RetryDelayLimit.
        var multiplier = 1L << Math.Clamp(attempt - 1, 0, 4);
        return TimeSpan.FromTicks(Math.Min(recovery.RetryDelayLimit.Ticks, baseDelay.Ticks * multiplier));
    }

    private static async Task<ScreenHello> ReadHelloAsync(Stream stream, CancellationToken token)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        wait.CancelAfter(HelloTimeout);
        try
        {
            return ScreenWire.Parse<ScreenHello>(await ScreenWire.ReadAsync(stream, wait.Token).ConfigureAwait(false), ScreenMessageKind.Hello);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("Просмотрщик не начал сеанс показа экрана.");
        }
    }

    private static async Task ReadViewerAsync(Stream stream, FrameAcknowledgements acknowledgements, CancellationToken token)
    {
        while (true)
        {
            var packet = await ScreenWire.ReadAsync(stream, token).ConfigureAwait(false);
            switch (packet.Kind)
            {
                case ScreenMessageKind.FrameConsumed:
                    acknowledgements.Acknowledge(packet.Sequence);
                    break;
                case ScreenMessageKind.Refresh:
                    // Refresh requests are accepted and ignored.
                    break;
                default:
                    throw new InvalidDataException("Неожиданное сообщение канала экрана.");
            }
        }
    }

    private sealed class FrameAcknowledgements
    {
        private readonly SemaphoreSlim _signal = new(0);
        private long _sent;
        private long _acknowledged;

        public void Acknowledge(long sequence)
        {
            // An ack for a frame not yet sent is a protocol error. Duplicate or older acks are
            // ignored.
            if (sequence > Volatile.Read(ref _sent)) throw new InvalidDataException("Подтверждён кадр, который ещё не отправлен.");
            if (sequence <= Volatile.Read(ref _acknowledged)) return;
            Volatile.Write(ref _acknowledged, sequence);
            _signal.Release();
        }

        public void Expect(long sequence) => Volatile.Write(ref _sent, sequence);

        public async Task WaitAsync(long sequence, Task reader, TimeSpan timeout, CancellationToken token)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(timeout);
            // A loop, because the semaphore can hold releases from earlier acks that do not cover
            // this sequence.
            while (Volatile.Read(ref _acknowledged) < sequence)
            {
                var signalled = _signal.WaitAsync(wait.Token);
                // A finished reader ends the wait. Its error is rethrown, and a clean finish
                // becomes EndOfStreamException.
                if (await Task.WhenAny(signalled, reader).ConfigureAwait(false) == reader)
                {
                    await reader.ConfigureAwait(false);
                    throw new EndOfStreamException();
                }
                try { await signalled.ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException("Просмотрщик не подтвердил получение кадра.");
                }
            }
        }
    }
}
