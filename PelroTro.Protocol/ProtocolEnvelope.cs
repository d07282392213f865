/*
 * Wraps any payload with a message type and creation time; Create stamps the time with the current
 * UTC clock.
 */
namespace PelroTro.Protocol;

public sealed record ProtocolEnvelope<T>(
    string MessageType,
    T Payload,
    DateTimeOffset CreatedAt)
{
    public static ProtocolEnvelope<T> Create(string messageType, T payload)
        => new(messageType, payload, DateTimeOffset.UtcNow);
}
