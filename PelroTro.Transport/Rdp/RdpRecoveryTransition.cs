/*
 * Immutable record pairing a capability state with attempt number, channel and message.
 */
namespace PelroTro.Transport.Rdp;

public sealed record RdpRecoveryTransition(
    RdpCapabilityState State,
    int Attempt,
    string ChannelId,
    string Message);
