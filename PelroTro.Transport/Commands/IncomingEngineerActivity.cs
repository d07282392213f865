/*
 * Immutable snapshot of one observed identity and its arrival time.
 */
namespace PelroTro.Transport.Commands;

public sealed record IncomingEngineerActivity(string DeviceId, string DisplayId, string MachineName, string EngineerName, DateTimeOffset ReceivedAtUtc);
