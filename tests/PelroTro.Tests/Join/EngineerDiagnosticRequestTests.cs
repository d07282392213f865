using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Sessions;
using Xunit;

namespace PelroTro.Tests.Join;

public sealed class EngineerDiagnosticRequestTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pelrotro-join-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // The request route is HTTPS-only by the client's rule, so the server here is a handler, not a socket listener.
    [Fact]
    public async Task Worker_uploads_a_bundle_for_the_active_session_when_the_server_asks_for_one()
    {
        var requestId = string.Concat(Enumerable.Repeat("ab", 32));
        var sessions = new StubSessionManager();
        var session = await sessions.ConnectAsync(Guid.NewGuid());
        var server = new Server(requestId, session.Id);
        var identity = new GatewayWorkerTests.Identity();
        var paths = new RuntimePathsOptions { BaseDirectory = _root, LogDirectory = Path.Combine(_root, "logs"), CacheDirectory = Path.Combine(_root, "cache") };
        var bundles = new DiagnosticsBundleService(new RuntimePathBuilder(), Options.Create(paths), Options.Create(new DiagnosticsOptions()), [], identity);
        using var client = new HttpDiagnosticBundleClient(Options.Create(new ServerConnectionOptions { ServerBaseUrl = "https://pelrotro.test" }),
            Options.Create(new DiagnosticsOptions()), new GatewayWorkerTests.Clients(server), identity);
        using var worker = new EngineerDiagnosticRequestWorker(sessions, identity, bundles, client, Options.Create(new DiagnosticsOptions()),
            NullLogger<EngineerDiagnosticRequestWorker>.Instance);

        await worker.StartAsync(default);
        await GatewayWorkerTests.Until(() => server.Upload is not null, seconds: 45);
        await worker.StopAsync(default);

        var (headers, zip) = server.Upload!.Value;
        Assert.Equal(requestId, headers.GetValues("X-PelroTro-Diagnostic-Request").Single());
        using var stream = new MemoryStream(zip);
        var bundle = DiagnosticBundleIdentity.Read(stream);
        Assert.Equal((GatewayWorkerTests.GatewayId, session.Id.ToString("D")), (bundle.NodeId, bundle.SessionId));
    }

    private sealed class Server(string requestId, Guid sessionId) : HttpMessageHandler
    {
        public (HttpRequestHeaders Headers, byte[] Zip)? Upload { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Get && request.RequestUri!.AbsolutePath == $"/api/sessions/{sessionId:D}/diagnostics-request")
                return Upload is null ? new(HttpStatusCode.OK) { Content = JsonContent.Create(new { requestId }) } : new(HttpStatusCode.NoContent);
            if (request.Method != HttpMethod.Post || request.RequestUri!.AbsolutePath != "/api/diagnostics/bundles")
                return new(HttpStatusCode.NotFound);
            var zip = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            using var stream = new MemoryStream(zip);
            var identity = DiagnosticBundleIdentity.Read(stream);
            Upload = (request.Headers, zip);
            return new(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new DiagnosticBundleUploadResponse(true, "bundle.zip", identity.Sha256, identity.SizeBytes,
                    DateTimeOffset.UtcNow, identity.SessionId, PackageId: identity.PackageId, RunId: identity.RunId,
                    Role: identity.Role, Stored: true, AttemptId: identity.AttemptId))
            };
        }
    }
}
