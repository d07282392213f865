using System.Net;
using System.Net.Sockets;

namespace PelroTro.Tests.DiagUpdates;

/// <summary>HTTP listener on 127.0.0.1 answering each request through a test callback.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    internal sealed record Reply(int Status, byte[] Body, string ContentType = "application/json", Dictionary<string, string>? Headers = null);
    internal sealed record Received(string Method, string Path, Dictionary<string, string?> Headers, byte[] Body);

    private readonly HttpListener _listener = new();
    private readonly Func<Received, Reply> _handler;
    private readonly Task _loop;

    public LocalHttpServer(Func<Received, Reply> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }
    public List<Received> Requests { get; } = [];

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var received = new Received(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                context.Request.Headers.AllKeys.ToDictionary(key => key!, key => context.Request.Headers[key], StringComparer.OrdinalIgnoreCase),
                body.ToArray());
            lock (Requests) Requests.Add(received);
            Reply reply;
            try { reply = _handler(received); }
            catch (Exception error) { reply = new(500, System.Text.Encoding.UTF8.GetBytes(error.Message), "text/plain"); }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            foreach (var (name, value) in reply.Headers ?? []) context.Response.Headers[name] = value;
            context.Response.ContentLength64 = reply.Body.Length;
            if (received.Method != "HEAD") await context.Response.OutputStream.WriteAsync(reply.Body);
            context.Response.Close();
        }
    }

    public static Reply Json(object value, int status = 200)
        => new(status, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)));

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
