using System.IO;
using System.Net.WebSockets;

namespace PelroTro.Transport.Screen;

/// <summary>
/// Byte stream over the binary messages of one WebSocket: each write is one message, reads
/// continue across message boundaries and end at the peer's close frame.
/// </summary>
public sealed class ScreenWebSocketStream : Stream
{
    /// <summary>
    /// Bounds how long DisposeAsync waits for the close frame to go out; after that the socket is
    /// disposed anyway.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(1);
    private readonly WebSocket _socket;
    /// <summary>
    /// A WebSocket allows only one send in flight at a time, so concurrent writes are queued here
    /// one after another.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private int _disposed;
    /// <summary>
    /// Set once the peer's close frame arrives; from then on every read returns 0 without calling
    /// ReceiveAsync again.
    /// </summary>
    private bool _ended;

    public ScreenWebSocketStream(WebSocket socket) => _socket = socket ?? throw new ArgumentNullException(nameof(socket));

    public override bool CanRead => Volatile.Read(ref _disposed) == 0;
    public override bool CanWrite => Volatile.Read(ref _disposed) == 0;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // An empty buffer also returns 0, which callers cannot tell apart from end of stream.
        if (buffer.IsEmpty || _ended) return 0;
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                _ended = true;
                return 0;
            }
            if (result.MessageType != WebSocketMessageType.Binary)
                throw new InvalidDataException("Канал экрана получил небинарное сообщение.");
            // Zero-length binary frames are skipped, because returning 0 would tell the caller the
            // stream has ended.
            if (result.Count > 0) return result.Count;
        }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (buffer.IsEmpty) return;
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // endOfMessage is true, so each write goes out as exactly one whole message.
            await _socket.SendAsync(buffer, WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override async ValueTask DisposeAsync()
    {
        // The exchange makes disposal run once, whichever of DisposeAsync or Dispose is called
        // first.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            // CloseOutputAsync is only valid in these two states. It sends the close frame without
            // waiting for the peer's reply.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(CloseTimeout);
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException)
        {
        }
        finally
        {
            _socket.Dispose();
            _sendGate.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // Synchronous disposal aborts instead of doing the close handshake, so it never blocks
            // on the network.
            _socket.Abort();
            _socket.Dispose();
            _sendGate.Dispose();
        }
        base.Dispose(disposing);
    }
}
