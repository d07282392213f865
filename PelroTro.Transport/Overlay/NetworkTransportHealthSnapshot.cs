/*
 * Immutable record of network transport health: a status text with optional error details, a
 * timestamp, a fallback flag and restart flags.
 */
namespace PelroTro.Transport.Overlay;

public sealed record NetworkTransportHealthSnapshot(
    string Status,
    string? ErrorCode = null,
    string? Stage = null,
    string? UserMessage = null,
    string? TechnicalDetails = null,
    DateTimeOffset? OccurredAtUtc = null,
    bool FallbackActive = false,
    bool RequiresApplicationRestart = false,
    bool RequiresComputerRestart = false)
{
    /// <summary>
    /// A shared instance with only Status set; every other field keeps its default.
    /// </summary>
    public static NetworkTransportHealthSnapshot Idle { get; } = new("Idle");
}
