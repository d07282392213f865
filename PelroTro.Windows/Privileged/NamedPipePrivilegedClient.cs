using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using PelroTro.Privileged;

namespace PelroTro.Windows.Privileged;

/// <summary>
/// Talks to the PelroTro privileged service over its broker pipe on behalf of the installed role application.
/// Each call sends one <see cref="BrokerContract.Request"/> frame and reads one reply; an error reply is raised
/// with the service's message. The connection allows impersonation (the service opens the update package as
/// the caller) and is used only if its server process is the registered PelroTro service.
/// </summary>
public sealed class NamedPipePrivilegedClient : IPrivilegedClient, IDisposable
{
    private const int ConnectTimeoutMilliseconds = 5000;
    /// <summary>
    /// At most this many connections are kept idle; extra ones are closed after use.
    /// </summary>
    private const int IdleConnections = 4;
    private readonly Func<CancellationToken, Task<Stream>> _connect;
    private readonly ConcurrentBag<Stream> _idle = [];
    private int _disposed;

    public NamedPipePrivilegedClient(PrivilegedRole role)
        : this(role, ConnectToServiceAsync)
    {
    }

    internal NamedPipePrivilegedClient(PrivilegedRole role, Func<CancellationToken, Task<Stream>> connect)
    {
        Role = role;
        _connect = connect;
    }

    public PrivilegedRole Role { get; }

    public async Task<TResp> CallAsync<TReq, TResp>(string operation, TReq request,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        // Reuses an idle connection when one exists. Connecting happens outside the try, so a
        // failed connect leaves nothing here to dispose.
        var stream = _idle.TryTake(out var idle) ? idle : await _connect(cancellationToken).ConfigureAwait(false);
        BrokerContract.Reply reply;
        try
        {
            await BrokerContract.WriteFrameAsync(stream,
                new BrokerContract.Request(operation, BrokerContract.Element(request)), cancellationToken)
                .ConfigureAwait(false);
            reply = await BrokerContract.ReadFrameAsync<BrokerContract.Reply>(stream, cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new IOException("Системный компонент PelroTro закрыл соединение.");
        }
        catch
        {
            // A broken or half-read exchange leaves the framing unknown: never reuse that connection.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // After Dispose, or when the pool is full, the stream is closed instead of pooled.
        if (Volatile.Read(ref _disposed) == 0 && _idle.Count < IdleConnections) _idle.Add(stream);
        else await stream.DisposeAsync().ConfigureAwait(false);
        // Runs after the connection is returned, because an error reply still completes the
        // exchange cleanly and only throws here.
        return reply.Read<TResp>();
    }

    public void Dispose()
    {
        // Only the first call drains the pool; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        while (_idle.TryTake(out var stream)) stream.Dispose();
    }

    private static async Task<Stream> ConnectToServiceAsync(CancellationToken cancellationToken)
    {
        // Impersonation level lets the server act as the caller.
        var pipe = new NamedPipeClientStream(".", BrokerContract.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            // The server's process ID must equal the registered service's. If the service ID reads
            // as 0, the connection is refused too.
            var expected = ServiceProcessId.Query();
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || expected == 0 || server != expected)
                throw new UnauthorizedAccessException(
                    "Канал PelroTro обслуживает не системная служба PelroTro. Восстановите установку приложения.");
            return pipe;
        }
        catch (TimeoutException error)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new IOException("Системный компонент PelroTro недоступен. Восстановите установку приложения.", error);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
}
