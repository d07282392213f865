/*
 * Wraps a control message in a record with a new id, its type, the protocol version, an optional
 * correlation id and a UTC timestamp. The payload is kept as a JsonElement, so the receiver can
 * read it back later as whatever type the message type calls for.
 */
using System;
using System.Text.Json;

namespace PelroTro.Protocol.Control;

public sealed record ControlMessageEnvelope(
    Guid MessageId,
    ControlMessageType MessageType,
    int ProtocolVersion,
    Guid? CorrelationId,
    DateTimeOffset TimestampUtc,
    JsonElement Payload)
{
    public const int CurrentProtocolVersion = 1;

    public static ControlMessageEnvelope Create<TPayload>(
        ControlMessageType messageType,
        TPayload payload,
        Guid? correlationId = null)
    {
        var element = JsonSerializer.SerializeToElement(payload, JsonDefaults.Options);
        return new(Guid.NewGuid(), messageType, CurrentProtocolVersion, correlationId, DateTimeOffset.UtcNow, element);
    }

    public TPayload? DeserializePayload<TPayload>() =>
        JsonSerializer.Deserialize<TPayload>(Payload, JsonDefaults.Options);
}

internal static class JsonDefaults
{
    /// <summary>
    /// Shared by Create and DeserializePayload so writing and reading both use camelCase names and
    /// enums as strings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
