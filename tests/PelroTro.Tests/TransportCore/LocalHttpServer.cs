using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelroTro.Tests.TransportCore;

/// <summary>An HTTP listener on 127.0.0.1 that answers with the test's route function and records requests.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<Received, Reply> _route;
    private readonly Task _loop;

    public LocalHttpServer(Func<Received, Reply> route)
    {
        _route = route;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public List<Received> Requests { get; } = [];

    public sealed record Received(string Method, string PathAndQuery, string Body, IReadOnlyDictionary<string, string> Headers);

    public sealed record Reply(int Status, string Json = "", IReadOnlyDictionary<string, string>? Headers = null);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var headers = context.Request.Headers.AllKeys.OfType<string>()
                .ToDictionary(key => key, key => context.Request.Headers[key] ?? "", StringComparer.OrdinalIgnoreCase);
            var received = new Received(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, await reader.ReadToEndAsync(), headers);
            lock (Requests) Requests.Add(received);
            var reply = _route(received);
            context.Response.StatusCode = reply.Status;
            foreach (var header in reply.Headers ?? new Dictionary<string, string>())
                context.Response.Headers[header.Key] = header.Value;
            var body = Encoding.UTF8.GetBytes(reply.Json);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(2));
    }
}
