/*
 * Runs the privileged client against BrokerServer over a real Unix domain socket pair, so both
 * ends use the same framing as in production. Each test builds a connected pair and hands the
 * server end to ServeAsync together with a handler and an error callback. The client end goes to
 * the client through its connection factory. Calls travel as request frames, and replies come back
 * as results or as rethrown exceptions. Streams from each pair are tracked and disposed at the
 * end, along with their socket files.
 */
using System.Net.Sockets;
using System.Text.Json;
using PelroTro.Privileged;
using PelroTro.PrivilegedService;
using PelroTro.Windows.Privileged;
using Xunit;

namespace PelroTro.Tests.Service;

public sealed class BrokerFramingTests : IDisposable
{
    /// <summary>
    /// Unique per test instance; each pair appends a numeric suffix to form its own socket file
    /// path.
    /// </summary>
    private readonly string _socketPath = Path.Combine(Path.GetTempPath(), "pt-broker-" + Guid.NewGuid().ToString("N"));
    private readonly List<IDisposable> _owned = [];

    private sealed record Echo(string Text, int Number);

    [Fact]
    public async Task Client_request_is_read_by_broker_and_reply_comes_back()
    {
        var (client, server) = await StreamPairAsync();
        var seen = new List<BrokerRequest>();
        // The handler records every request and answers with the same text and Number + 1, so 41
        // becomes 42.
        var serving = BrokerServer.ServeAsync(server, (request, _) =>
        {
            seen.Add(request);
            var echo = request.Payload.Deserialize<Echo>(BrokerContract.Json)!;
            return Task.FromResult(BrokerContract.Element(echo with { Number = echo.Number + 1 }));
        }, _ => { }, CancellationToken.None);
        using var privileged = new NamedPipePrivilegedClient(PrivilegedRole.Gateway, _ => Task.FromResult(client));

        // Two calls on one connection must arrive in order and each get its own reply. The
        // non-ASCII text checks that the payload survives encoding.
        var first = await privileged.CallAsync<Echo, Echo>("power.status", new Echo("привет", 41), CancellationToken.None);
        var second = await privileged.CallAsync<Echo, Echo>("network.status", new Echo("again", 1), CancellationToken.None);

        Assert.Equal(new Echo("привет", 42), first);
        Assert.Equal(new Echo("again", 2), second);
        Assert.Equal(["power.status", "network.status"], seen.Select(request => request.Operation));
        Assert.Equal("привет", seen[0].Payload.GetProperty("text").GetString());
        // Disposing the client must let ServeAsync finish. WaitAsync fails the test with a timeout
        // if that takes more than 10 seconds.
        privileged.Dispose();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Handler_exception_is_raised_by_client_with_the_service_message()
    {
        var (client, server) = await StreamPairAsync();
        var logged = new List<Exception>();
        // The handler throws synchronously instead of returning a faulted task. The server must
        // still turn the exception into an error reply and pass it exactly once to the callback.
        _ = BrokerServer.ServeAsync(server, (request, _) => request.Operation == "update.apply"
            ? throw new UnauthorizedAccessException("An installed role is required.")
            : Task.FromResult(BrokerContract.Element(new Echo("ok", 0))), logged.Add, CancellationToken.None);
        using var privileged = new NamedPipePrivilegedClient(PrivilegedRole.Engineer, _ => Task.FromResult(client));

        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            privileged.CallAsync<Echo, Echo>("update.apply", new Echo("x", 0), CancellationToken.None));
        Assert.Equal("An installed role is required.", error.Message);
        Assert.Single(logged);
        // The connection stays usable after an error reply.
        Assert.Equal("ok", (await privileged.CallAsync<Echo, Echo>("update.maintain", new Echo("", 0),
            CancellationToken.None)).Text);
    }

    [Fact]
    public async Task Null_result_reaches_the_client_as_null()
    {
        var (client, server) = await StreamPairAsync();
        // A JSON null result must come back as null rather than failing deserialisation.
        _ = BrokerServer.ServeAsync(server, (_, _) => Task.FromResult(BrokerContract.Element<Echo?>(null)), _ => { },
            CancellationToken.None);
        using var privileged = new NamedPipePrivilegedClient(PrivilegedRole.Gateway, _ => Task.FromResult(client));

        Assert.Null(await privileged.CallAsync<Echo, Echo?>("network.lan.state", new Echo("", 0), CancellationToken.None));
    }

    [Fact]
    public async Task Broker_rejects_a_frame_with_an_invalid_length()
    {
        var (client, server) = await StreamPairAsync();
        var serving = BrokerServer.ServeAsync(server, (_, _) => Task.FromResult(default(JsonElement)), _ => { },
            CancellationToken.None);
        // BitConverter writes the int in machine byte order, which is little-endian on the usual
        // platforms, so these 4 bytes form a length prefix one over the limit. The serving task
        // itself then faults with InvalidDataException.
        await client.WriteAsync(BitConverter.GetBytes(BrokerContract.MaxFrameBytes + 1));

        await Assert.ThrowsAsync<InvalidDataException>(() => serving);
    }

    private async Task<(Stream Client, Stream Server)> StreamPairAsync()
    {
        // The suffix is the tracked stream count at call time: 0 for the first pair, 2 for the
        // second. Each pair therefore binds a fresh path.
        var endpoint = new UnixDomainSocketEndPoint(_socketPath + _owned.Count);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(endpoint);
        listener.Listen(1);
        var connecting = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await connecting.ConnectAsync(endpoint);
        var accepted = await listener.AcceptAsync();
        // The listener is disposed after its single accept; the accepted socket stays connected.
        listener.Dispose();
        // Passing true gives each NetworkStream ownership of its socket, so disposing the stream
        // also closes the socket.
        var client = new NetworkStream(connecting, true);
        var server = new NetworkStream(accepted, true);
        _owned.Add(client);
        _owned.Add(server);
        return (client, server);
    }

    public void Dispose()
    {
        foreach (var item in _owned) item.Dispose();
        // Deletes every suffix from 0 up to the tracked count, which covers each path bound above.
        // File.Delete does nothing when a file is missing.
        for (var index = 0; index <= _owned.Count; index++) File.Delete(_socketPath + index);
    }
}
