/*
 * A minimal loopback HTTP server for tests. The constructor picks a free port, starts an
 * HttpListener on it, and runs a background loop. The loop reads each request in full, records it
 * in Requests, and answers with whatever Reply the callback returns. Dispose stops the listener,
 * which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelroTro.Tests;

/// <summary>HTTP listener on 127.0.0.1 answering each request through a test callback and recording it.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    /// <summary>
    /// Holds the status, raw body, content type and extra headers for one response. The second
    /// constructor encodes a JSON string as UTF-8, so new(404) sends an empty body.
    /// </summary>
    internal sealed record Reply(int Status, byte[] Body, string ContentType = "application/json", Dictionary<string, string>? Headers = null)
    {
        public Reply(int status, string json = "", Dictionary<string, string>? headers = null) : this(status, Encoding.UTF8.GetBytes(json), Headers: headers) { }
    }

    internal sealed record Received(string Method, string Path, string PathAndQuery, Dictionary<string, string> Headers, byte[] Body);

    private readonly HttpListener _listener = new();
    private readonly Func<Received, Reply> _handler;
    private readonly Task _loop;

    public LocalHttpServer(Func<Received, Reply> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS pick a free loopback port, which is read back and then
        // released for HttpListener to take.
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
            // GetContextAsync throws once Dispose stops the listener, and that exception ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var url = context.Request.Url!;
            // Headers become a case-insensitive dictionary, with a missing value stored as an
            // empty string.
            var received = new Received(context.Request.HttpMethod, url.AbsolutePath, url.PathAndQuery,
                context.Request.Headers.AllKeys.OfType<string>().ToDictionary(key => key, key => context.Request.Headers[key] ?? "", StringComparer.OrdinalIgnoreCase),
                body.ToArray());
            // The request is recorded before the handler runs, so it appears in Requests even if
            // the handler throws. Readers must lock on the same list.
            lock (Requests) Requests.Add(received);
            Reply reply;
            // A throwing handler becomes a 500 reply with the exception message as plain text,
            // instead of ending the loop.
            try { reply = _handler(received); }
            catch (Exception error) { reply = new(500, Encoding.UTF8.GetBytes(error.Message), "text/plain"); }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            foreach (var (name, value) in reply.Headers ?? []) context.Response.Headers[name] = value;
            context.Response.ContentLength64 = reply.Body.Length;
            // HEAD replies keep the Content-Length of the body but send no bytes.
            if (received.Method != "HEAD") await context.Response.OutputStream.WriteAsync(reply.Body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Serializes with the Web defaults, so property names are camelCase.
    /// </summary>
    public static Reply Json(object value, int status = 200)
        => new(status, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)));

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        // Waits at most two seconds for the loop to notice the stopped listener.
        _loop.Wait(TimeSpan.FromSeconds(2));
    }
}
