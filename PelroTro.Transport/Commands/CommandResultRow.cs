namespace PelroTro.Transport.Commands;

/// <summary>
/// One reported command result as the engineer lists it: lower-case outcome
/// ("succeeded", "failed", "accepted"…) and the result message, which is JSON for
/// structured commands.
/// </summary>
public sealed record CommandResultRow(
    string CommandId,
    string DeviceId,
    DateTimeOffset CompletedAtUtc,
    string ResultStatus,
    string ResultJson);
