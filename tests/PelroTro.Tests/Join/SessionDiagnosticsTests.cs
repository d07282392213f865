using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Diagnostics;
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
        var delivered = new TaskCompletionSource<LocalHttpServer.Received>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = new LocalHttpServer(request =>
        {
            if (request.Method != "POST" || request.Path != $"/api/sessions/{sessionId:D}/diagnostics") return new(404);
            delivered.TrySetResult(request);
            return new(202);
        });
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
        services.AddSessionDiagnostics("engineer");
        services.AddSingleton(new SessionDiagnosticsStore(root));
        await using var provider = services.BuildServiceProvider();
        var worker = provider.GetServices<IHostedService>().OfType<SessionDiagnosticsUploadWorker>().Single();

        provider.GetRequiredService<IDiagnosticEventSink>().Track("ping.started", "Ping запущен", sessionId: sessionId.ToString());
        await worker.StartAsync(default);
        var request = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await worker.StopAsync(default);
        Directory.Delete(root, recursive: true);

        Assert.Contains("\"kind\":\"ping.started\"", System.Text.Encoding.UTF8.GetString(request.Body));
    }
}
