/*
 * Tests for RdpStreamBridge, which joins a TCP NetworkStream to a WebSocket. Each test builds a
 * loopback TCP pair standing for the local app, and a WebSocket pair over a second TCP connection
 * standing for the remote peer. The bridge then runs between the app connection's server stream
 * and one WebSocket end. The tests check two-way copying, that closing either side ends the
 * bridge, and which initiator the bridge logs on close or cancellation, read back through a
 * capturing ILogger. Every socket and WebSocket created is kept in _owned and disposed after the
 * test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.Rdp;
using Xunit;

namespace PelroTro.Tests.Media;

public sealed class RdpBridgeTests : IAsyncDisposable
{
    /// <summary>
    /// The pair helpers fill this list. xUnit disposes the test class instance after each test,
    /// which releases everything in it.
    /// </summary>
    private readonly List<IDisposable> _owned = [];

    public async ValueTask DisposeAsync()
    {
        foreach (var item in _owned) item.Dispose();
        await Task.CompletedTask;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CopiesBothWaysAndReportsWhoClosed(bool remoteClosesFirst)
    {
        var (app, bridgeStream) = await TcpPairAsync();
        var (bridgeSocket, peer) = await WebSocketPairAsync();
        var log = new CapturingLogger();
        using var trace = new OperationTrace(log, "rdp.test");
        var bridge = RdpStreamBridge.RunAsync(bridgeStream, bridgeSocket, CancellationToken.None, trace, emitCloseAttribution: true);

        // Bytes written by the app must arrive at the peer as one binary WebSocket message, and
        // bytes the peer sends must come out of the app's stream.
        await app.GetStream().WriteAsync("hello"u8.ToArray());
        var received = new byte[64];
        var message = await peer.ReceiveAsync(received.AsMemory(), CancellationToken.None);
        Assert.Equal((WebSocketMessageType.Binary, "hello"), (message.MessageType, System.Text.Encoding.ASCII.GetString(received, 0, message.Count)));
        await peer.SendAsync("world"u8.ToArray().AsMemory(), WebSocketMessageType.Binary, true, CancellationToken.None);
        var back = new byte[5];
        await app.GetStream().ReadExactlyAsync(back);
        Assert.Equal("world"u8.ToArray(), back);

        // The test waits for the bridge's log record after the first close, and only then closes
        // the other side. This makes the bridge observe the two closes in the chosen order instead
        // of racing them.
        if (remoteClosesFirst)
        {
            await peer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await log.WaitForAsync("bridge.ws.close");
            app.Client.Shutdown(SocketShutdown.Send);
        }
        else
        {
            app.Client.Shutdown(SocketShutdown.Send);
            await log.WaitForAsync("bridge.tcp.eof");
            await peer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        await bridge.WaitAsync(TimeSpan.FromSeconds(5));

        // The first close-related record decides attribution. A peer close first must be logged as
        // REMOTE_OBSERVED, and an app EOF first as LOCAL_INITIATED.
        var first = log.Records.First(record => record.Contains("websocket.close.received") || record.Contains("tcp.read.eof"));
        Assert.Contains(remoteClosesFirst ? "REMOTE_OBSERVED" : "LOCAL_INITIATED", first);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OneSideClosing_EndsTheBridgeWhileTheOtherStaysOpen(bool remoteCloses)
    {
        var (app, bridgeStream) = await TcpPairAsync();
        var (bridgeSocket, peer) = await WebSocketPairAsync();
        // With no trace or observation callback, the bridge must still finish within five seconds
        // when only one side closes.
        var bridge = RdpStreamBridge.RunAsync(bridgeStream, bridgeSocket, CancellationToken.None);

        if (remoteCloses)
        {
            await peer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        else
        {
            app.Client.Shutdown(SocketShutdown.Send);
        }

        await bridge.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancellationReportsInitiatorAndRevocationEndsQuietly(bool revoked)
    {
        var (_, bridgeStream) = await TcpPairAsync();
        var (bridgeSocket, _) = await WebSocketPairAsync();
        var log = new CapturingLogger();
        using var trace = new OperationTrace(log, "rdp.test");
        using var lifetime = new CancellationTokenSource();
        // When revoked is set, the callback reports a server revoke. Otherwise no observation is
        // given and the cancellation counts as a local session end.
        var bridge = RdpStreamBridge.RunAsync(bridgeStream, bridgeSocket, lifetime.Token, trace,
            cancellationObservation: revoked
                ? () => new(ResilienceFailureClass.RevokeOrdered, "SERVER_REVOKE", "PERMISSION_REVOKED", RdpStreamBridge.CloseInitiator.ServerRevoke)
                : null);
        // The token is cancelled after 100 ms, while neither side has sent or closed anything.
        lifetime.CancelAfter(100);

        if (revoked)
        {
            // A revoke ends the bridge without an exception and without a bridge.cancel.hard
            // record.
            await bridge.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.DoesNotContain(log.Records, record => record.Contains("bridge.cancel.hard"));
        }
        else
        {
            // A plain cancellation surfaces as OperationCanceledException and is logged as
            // bridge.cancel.hard with LOCAL_SESSION_END.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => bridge.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Contains(log.Records, record => record.Contains("bridge.cancel.hard") && record.Contains("LOCAL_SESSION_END"));
        }
    }

    /// <summary>Both ends of one TCP connection on 127.0.0.1.</summary>
    internal static async Task<(TcpClient Client, TcpClient Server)> LoopbackPairAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // The accept is started before connecting, so the pending accept picks up this connection.
        // Disposing the listener afterwards leaves the accepted client open. ScreenPublishTests
        // also uses this helper.
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return (client, await accept);
    }

    private async Task<(TcpClient App, NetworkStream Bridge)> TcpPairAsync()
    {
        var (client, server) = await LoopbackPairAsync();
        _owned.Add(client);
        _owned.Add(server);
        return (client, server.GetStream());
    }

    private async Task<(WebSocket Bridge, WebSocket Peer)> WebSocketPairAsync()
    {
        // The WebSocket pair runs over its own TCP connection. The bridge end wraps the client
        // stream as the client side, and the peer wraps the accepted stream as the server side. An
        // infinite keep-alive interval means no pings are sent.
        var (client, server) = await TcpPairAsync();
        var bridge = WebSocket.CreateFromStream(client.GetStream(), false, null, Timeout.InfiniteTimeSpan);
        var peer = WebSocket.CreateFromStream(server, true, null, Timeout.InfiniteTimeSpan);
        _owned.Add(bridge);
        _owned.Add(peer);
        return (bridge, peer);
    }

    private sealed class CapturingLogger : ILogger
    {
        private readonly ConcurrentQueue<string> _records = new();
        /// <summary>
        /// Returns a copy, so callers can enumerate it while the bridge keeps logging from other
        /// threads.
        /// </summary>
        public IReadOnlyList<string> Records => [.. _records];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _records.Enqueue(formatter(state, exception));

        public async Task WaitForAsync(string name)
        {
            // Polls every 10 ms for up to about five seconds, then asserts, so a missing record
            // fails the test instead of hanging.
            for (var waited = 0; waited < 5000 && !_records.Any(record => record.Contains(name)); waited += 10)
                await Task.Delay(10);
            Assert.Contains(_records, record => record.Contains(name));
        }
    }
}
