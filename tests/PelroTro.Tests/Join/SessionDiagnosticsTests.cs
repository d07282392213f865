/*
 * Two end-to-end checks of session diagnostics upload. Each builds a container wired like the app
 * against a LocalHttpServer, takes the SessionDiagnosticsUploadWorker from the hosted services,
 * and starts and stops it by hand. The first test records an event through IDiagnosticEventSink
 * and waits for it to arrive as a POST to the session's diagnostics path. The second connects a
 * session through ISessionManager and reads the uploaded batches for samples and for connected and
 * disconnected actions. Both tests point every runtime directory at one temporary folder, which is
 * deleted after the worker stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Sessions;
using Xunit;

namespace PelroTro.Tests.Join;

/// <summary>Session diagnostics registered after the plain event sink, as App.xaml.cs does, against a listener on 127.0.0.1.</summary>
public sealed class SessionDiagnosticsTests
{
    [Fact]
    public async Task Session_action_tracked_through_the_app_sink_reaches_the_server()
    {
        var sessionId = Guid.NewGuid();
        var root = Directory.CreateTempSubdirectory("pelrotro-session-diagnostics-").FullName;
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
        // listener loop when the handler completes the source. TrySetResult also tolerates a
        // second matching upload.
        var delivered = new TaskCompletionSource<LocalHttpServer.Received>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = new LocalHttpServer(request =>
        {
            // Only a POST to this session's diagnostics path counts, and anything else gets 404,
            // so requests to other paths cannot complete the wait.
            if (request.Method != "POST" || request.Path != $"/api/sessions/{sessionId:D}/diagnostics") return new(404);
            delivered.TrySetResult(request);
            return new(202);
        });
        await using var provider = Host(server, root);
        var worker = provider.GetServices<IHostedService>().OfType<SessionDiagnosticsUploadWorker>().Single();

        // The event is tracked before the worker starts, so the test passes only if the event is
        // kept until the worker runs and is then uploaded.
        provider.GetRequiredService<IDiagnosticEventSink>().Track("ping.started", "Ping запущен", sessionId: sessionId.ToString());
        await worker.StartAsync(default);
        var request = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The worker is stopped before Directory.Delete, so it is no longer running against the
        // folder being removed.
        await worker.StopAsync(default);
        Directory.Delete(root, recursive: true);

        Assert.Contains("\"kind\":\"ping.started\"", System.Text.Encoding.UTF8.GetString(request.Body));
    }

    [Fact]
    public async Task Active_session_is_sampled_with_its_transport_and_its_end_is_delivered_as_disconnected()
    {
        var root = Directory.CreateTempSubdirectory("pelrotro-session-diagnostics-").FullName;
        using var server = new LocalHttpServer(_ => new(202));
        await using var provider = Host(server, root);
        var worker = provider.GetServices<IHostedService>().OfType<SessionDiagnosticsUploadWorker>().Single();
        var sessions = provider.GetRequiredService<ISessionManager>();
        var session = await sessions.ConnectAsync(Guid.NewGuid());
        List<System.Text.Json.JsonElement> Delivered()
        {
            // The listener loop appends to Requests under a lock on the same list, so the snapshot
            // is taken under that lock. Each matching body is parsed as one batch JSON object.
            lock (server.Requests)
                return server.Requests.Where(request => request.Path == $"/api/sessions/{session.Id:D}/diagnostics")
                    .Select(request => System.Text.Json.JsonDocument.Parse(request.Body).RootElement).ToList();
        }
        // An action counts when any delivered batch has an entry in its actions array whose kind
        // equals the given name.
        bool HasAction(string kind) => Delivered().Any(batch => batch.GetProperty("actions").EnumerateArray().Any(action => action.GetProperty("kind").GetString() == kind));

        await worker.StartAsync(default);
        await GatewayWorkerTests.Until(() => HasAction("connected"), 20);
        // Samples are collected after connected has been seen and before disconnecting, so they
        // come from the live session.
        var samples = Delivered().SelectMany(batch => batch.GetProperty("samples").EnumerateArray()).ToList();
        await sessions.DisconnectAsync();
        await GatewayWorkerTests.Until(() => HasAction("disconnected"), 20);
        await worker.StopAsync(default);
        Directory.Delete(root, recursive: true);

        // "not-started" is the transport's own answer for a session without a tunnel; without its snapshot the mode would be "unavailable".
        Assert.NotEmpty(samples);
        Assert.All(samples, sample => Assert.Equal("not-started", sample.GetProperty("mode").GetString()));
    }

    /// <summary>
    /// Registers the services in order, with every path under root and the server URL taken from
    /// the test server. HTTP clients and device identity come from the GatewayWorkerTests fakes.
    /// </summary>
    private static ServiceProvider Host(LocalHttpServer server, string root)
    {
        var services = new ServiceCollection().AddLogging();
        services.Configure<ServerConnectionOptions>(options => options.ServerBaseUrl = server.BaseUrl);
        services.Configure<DiagnosticsOptions>(_ => { });
        services.Configure<RuntimePathsOptions>(options => (options.BaseDirectory, options.LogDirectory, options.CacheDirectory) = (root, root, root));
        services.AddSingleton<RuntimePathBuilder>();
        services.AddSingleton<IServerHttpClientFactory>(new GatewayWorkerTests.Clients());
        services.AddSingleton<IDeviceIdentityProvider, GatewayWorkerTests.Identity>();
        services.AddSingleton<DiagnosticAppRun>();
        services.AddSingleton<ILocalDiagnosticQueue, LocalDiagnosticQueue>();
        services.AddSingleton<IDiagnosticEventSink, DiagnosticEventSink>();
        // AddSessionDiagnostics is called after the plain sink is registered. If it also registers
        // IDiagnosticEventSink, that later registration is the one GetRequiredService returns.
        services.AddSessionDiagnostics("engineer");
        services.AddSingleton(new SessionDiagnosticsStore(root));
        // The session and its transport, as the app registers them; the session is the first commit's in-memory manager.
        services.AddSingleton<ISessionManager, StubSessionManager>();
        services.AddSingleton<IServerHealthProbe, HttpServerHealthProbe>();
        services.AddSingleton<IServerEndpointSelector, ServerEndpointSelector>();
        services.AddSingleton<IOverlayDiagnostics, OverlayDiagnostics>();
        services.AddSingleton<PelroTro.Transport.DataPlane.IUdpSessionCredentialStore, PelroTro.Transport.DataPlane.UdpSessionCredentialStore>();
        services.AddSingleton<WebSocketPacketTunnelTransport>();
        services.AddSingleton<UdpPacketTunnelTransport>();
        return services.BuildServiceProvider();
    }
}
