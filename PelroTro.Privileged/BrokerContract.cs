using System.Buffers.Binary;
using System.Text.Json;

namespace PelroTro.Privileged;

/// <summary>
/// The wire contract between role applications and the PelroTro privileged service.
/// <para>
/// Transport: the local named pipe <see cref="PipeName"/> (byte mode). Every message in either direction is one
/// frame: a 4-byte little-endian unsigned length, then that many bytes of UTF-8 JSON written with <see cref="Json"/>.
/// A frame is 1 to <see cref="MaxFrameBytes"/> bytes long; anything else, or a stream that ends inside a frame,
/// is a protocol error and the connection is dropped.
/// </para>
/// <para>
/// The client sends a <see cref="Request"/> <c>{"operation":"network.start","payload":{...}}</c> and waits for
/// exactly one <see cref="Reply"/>: <c>{"result":{...}}</c> on success, or <c>{"error":"message","errorType":"InvalidOperationException"}</c>
/// when the operation threw. <see cref="Reply.ToException"/> rebuilds the error so the caller sees the service's message.
/// Requests on one connection are answered in order.
/// </para>
/// </summary>
public static class BrokerContract
{
    /// <summary>Name of the service's named pipe (\\.\pipe\PelroTro.Privileged.Broker).</summary>
    public const string PipeName = "PelroTro.Privileged.Broker";
    /// <summary>Largest frame body accepted or sent: 16 MB (update metadata alone may exceed 6 MB as Base64).</summary>
    public const int MaxFrameBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The length prefix is a little-endian UInt32 read and written with BinaryPrimitives.
    /// </summary>
    private const int HeaderBytes = 4;

    /// <summary>Web defaults: camelCase names, case-insensitive reading.</summary>
    public static JsonSerializerOptions Json { get; } = CreateJson();

    /// <summary>
    /// Payload elements use the contract's options, so names are camelCase like the rest of the
    /// frame.
    /// </summary>
    public static JsonElement Element<T>(T value) => JsonSerializer.SerializeToElement(value, Json);

    /// <summary>One request: the operation name and its JSON payload.</summary>
    public sealed record Request(string Operation, JsonElement Payload);

    /// <summary>One reply: <see cref="Result"/> on success, otherwise <see cref="Error"/> (and the exception type name).</summary>
    public sealed record Reply(JsonElement? Result, string? Error = null, string? ErrorType = null)
    {
        public static Reply Success(JsonElement result) => new(result);

        /// <summary>
        /// A blank message is replaced so an error reply never has an empty Error. Only the short
        /// type name is sent.
        /// </summary>
        public static Reply Failure(Exception exception) => new(null,
            string.IsNullOrWhiteSpace(exception.Message) ? "Privileged operation failed." : exception.Message,
            exception.GetType().Name);

        /// <summary>The exception the caller raises for an error reply; known service error types keep their type.</summary>
        public Exception ToException()
        {
            string message = Error ?? "Privileged operation failed.";
            // Unknown types become InvalidOperationException. JSON and format errors both surface
            // as InvalidDataException, so callers catch a single type for bad data.
            return ErrorType switch
            {
                nameof(UnauthorizedAccessException) => new UnauthorizedAccessException(message),
                nameof(ArgumentException) => new ArgumentException(message),
                nameof(InvalidDataException) or nameof(JsonException) or nameof(FormatException) => new InvalidDataException(message),
                nameof(TimeoutException) => new TimeoutException(message),
                nameof(PlatformNotSupportedException) or nameof(NotSupportedException) => new NotSupportedException(message),
                _ => new InvalidOperationException(message)
            };
        }

        /// <summary>The result as <typeparamref name="T"/>, or the error raised as an exception.</summary>
        public T Read<T>()
        {
            if (Error is not null) throw ToException();
            // A JSON null result is a valid answer (network.lan.state without a temporary address).
            if (Result is not { } result) return default!;
            // A non-null element that still deserializes to null is treated as bad data, not as an
            // empty answer.
            return result.Deserialize<T>(Json) ?? throw new InvalidDataException("Privileged reply result is empty.");
        }
    }

    /// <summary>Writes <paramref name="value"/> as one frame and flushes.</summary>
    public static async Task WriteFrameAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // The same limit the reader enforces, so the peer never rejects a frame this side sent. An
        // empty body is refused for the same reason.
        if (body.Length is 0 or > MaxFrameBytes) throw new InvalidDataException("Privileged message exceeds its size limit.");
        // The header and the body go out in one write.
        byte[] frame = new byte[HeaderBytes + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)body.Length);
        body.CopyTo(frame, HeaderBytes);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one frame as <typeparamref name="T"/>. Returns null when the stream ends cleanly before a frame starts;
    /// throws <see cref="EndOfStreamException"/> for a truncated frame and <see cref="InvalidDataException"/> for a bad length or body.
    /// </summary>
    public static async Task<T?> ReadFrameAsync<T>(Stream stream, CancellationToken cancellationToken) where T : class
    {
        byte[] header = new byte[HeaderBytes];
        // A single read returns 0 only at end of stream. A partial header is completed by
        // ReadExactlyAsync, which throws EndOfStreamException if the stream ends mid-header.
        int first = await stream.ReadAsync(header.AsMemory(0, HeaderBytes), cancellationToken).ConfigureAwait(false);
        if (first == 0) return null;
        await stream.ReadExactlyAsync(header.AsMemory(first), cancellationToken).ConfigureAwait(false);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The length is checked before allocating, so a bad header cannot force a buffer larger
        // than 16 MB.
        if (length is 0 or > MaxFrameBytes) throw new InvalidDataException("Privileged message has an invalid length.");
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        try
        {
            // A literal JSON null body counts as an empty message.
            return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("Privileged message is empty.");
        }
        catch (JsonException exception)
        {
            // Parse errors are rewrapped so a malformed frame always surfaces as
            // InvalidDataException.
            throw new InvalidDataException("Privileged message is not valid JSON.", exception);
        }
    }

    private static JsonSerializerOptions CreateJson()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // The shared static instance cannot be changed after this. populateMissingResolver
        // installs the default resolver, without which MakeReadOnly would throw when no resolver
        // is set.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
