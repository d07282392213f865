/*
 * Immutable records that describe screen format, status, packets, raw frames and capture-recovery
 * and reconnect settings. The two option records keep nullable time limits and turn them into
 * concrete values through computed properties with fixed fallbacks. On status, JSON serialization
 * omits FailureKind when it is null and ClipboardPasteFailed when it is false.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTro.Transport.Screen;

public sealed record ScreenFormat(
    ScreenSurface Surface,
    ScreenStreamOptions Options,
    bool FullFrameRefresh = false);

public sealed record ScreenStatus(
    ScreenDesktopState State,
    string Message,
    int? FrameAckWaitMs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ScreenCaptureFailureKind? FailureKind = null)
{
    public bool RecoveringCapture { get; init; }

    /// <summary>
    /// Omitted from serialized output while false, so the field appears only when a paste failed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ClipboardPasteFailed { get; init; }
}

public sealed record ScreenPacket(ScreenMessageKind Kind, long Sequence, byte[] Payload);

public sealed record ScreenVideoFrame(int Width, int Height, byte[] Bgra);

public sealed record ScreenCaptureRecoveryOptions(
    int MaxRecreateAttempts = 6,
    TimeSpan? RetryDelay = null,
    TimeSpan? MaxRecoveryDuration = null,
    TimeSpan? MaxRetryDelay = null)
{
    /// <summary>
    /// A null limit falls back to a fixed value: default options yield a 15-second recovery window
    /// and a 2-second retry-delay cap.
    /// </summary>
    public TimeSpan RecoveryDuration => MaxRecoveryDuration ?? TimeSpan.FromSeconds(15);
    public TimeSpan RetryDelayLimit => MaxRetryDelay ?? TimeSpan.FromSeconds(2);
}

public sealed record ScreenReconnectOptions(
    int MaxAttempts = 64,
    TimeSpan? RetryDelay = null,
    TimeSpan? RecoveryGrace = null,
    TimeSpan? MaxRetryDelay = null)
{
    /// <summary>
    /// Same fallback pattern: default options yield a 45-second grace and a 3-second retry-delay
    /// cap; RetryDelay itself has no fallback here.
    /// </summary>
    public TimeSpan Grace => RecoveryGrace ?? TimeSpan.FromSeconds(45);
    public TimeSpan RetryDelayLimit => MaxRetryDelay ?? TimeSpan.FromSeconds(3);
}
