using System.Text.Json;

namespace PelroTro.Privileged;

/// <summary>Why a role application failed to start: an error code and the top stack frames, queued for the installation report.</summary>
public sealed record StartupFailureReport(string Code, string[] Frames)
{
    public const int MaxCodeLength = 64, MaxFrames = 16, MaxFrameLength = 200;
    /// <summary>Serialized budget for Code and Frames, so the whole queued report stays within 2048 bytes.</summary>
    public const int MaxSerializedBytes = 1536;

    public static bool IsValid(StartupFailureReport? report) =>
        report is { Code: { Length: > 0 and <= MaxCodeLength } code, Frames: { Length: <= MaxFrames } frames }
        && code.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_')
        && frames.All(frame => frame is { Length: > 0 and <= MaxFrameLength } && !frame.Any(char.IsControl))
        && JsonSerializer.SerializeToUtf8Bytes(report, BrokerContract.Json).Length <= MaxSerializedBytes;
}
