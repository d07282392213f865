/*
 * Drives a real CommandAgentWorker against a LocalHttpServer that hands out one command on the
 * first GET of /api/commands and records each result POSTed back, then checks the posted result
 * and any follow-up action. OneCommandServer owns the server and builds the worker with mostly
 * empty service lists, filling in only the fakes a test passes. FollowUp stores the posted-result
 * count at the moment the worker calls it, which proves that restart or shutdown comes after the
 * report. Two more tests check that a background network tools job stops once its session access
 * ends: one goes through the worker and GatewayAccessPermitStore, the other calls
 * NetworkToolsService.Start with an already cancelled token.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Diagnostics.Events;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;
using PelroTro.Transport.Runtime;
using PelroTro.Transport.Updates;
using Xunit;

namespace PelroTro.Tests.DiagUpdates;

public sealed class CommandAgentWorkerTests
{
    [Fact]
    public async Task PingFetchedFromTheServerIsAnsweredWithASuccessResult()
    {
        // The journal is passed in so the test can check that the worker wrote the ping's outcome
        // to it as well as posting the result.
        var journal = new InMemoryEventJournal();
        using var agent = new OneCommandServer(new("cmd-1", "device-1", DeviceCommandType.Ping, DateTimeOffset.UtcNow));

        // No until task is given, so RunAsync returns as soon as the first result is posted.
        var result = await agent.RunAsync(journal: journal);

        // CommandId and DeviceId must echo the served command, which ties the posted result to
        // cmd-1 on device-1.
        Assert.Equal(("cmd-1", "device-1", DeviceCommandResult.Succeeded, "Client отвечает и принимает команды."),
            (result.CommandId, result.DeviceId, result.Result, result.Message));
        Assert.Contains(journal.Entries, entry => entry.Message.Contains("Client отвечает", StringComparison.Ordinal));
    }

    [Fact]
    public async Task RestartIsScheduledOnceTheRestartResultIsReported()
    {
        using var agent = new OneCommandServer(new("cmd-r", "device-1", DeviceCommandType.RestartClient, DateTimeOffset.UtcNow));
        // FollowUp gets the server so it can read how many results had been posted at the moment
        // the restart is scheduled.
        var restart = new FollowUp(agent);

        // Passing the restart task as until keeps the worker running after the result is posted,
        // until ScheduleRestart is called or ten seconds pass.
        var result = await agent.RunAsync(restart.Called.Task, restartServices: [restart]);

        Assert.Equal(DeviceCommandResult.Succeeded, result.Result);
        // A value of 1 means exactly one result had been posted when ScheduleRestart ran. A
        // restart scheduled before the report would read 0.
        Assert.Equal(1, await restart.Called.Task);
    }

    [Fact]
    public async Task ForcedUpdateShutsTheAppDownOnceItsResultIsReported()
    {
        // InstallImmediatelyArgument set to "true" is the forced case, in which the test expects
        // the update lifetime to be asked to shut the app down.
        using var agent = new OneCommandServer(new("cmd-u", "device-1", DeviceCommandType.ApplyUpdate, DateTimeOffset.UtcNow,
            new Dictionary<string, string> { [RemoteUpdateCommandPolicy.InstallImmediatelyArgument] = "true" }));
        var lifetime = new FollowUp(agent);
        var installer = new Installer();

        // PreparedUpdate reports a ready package directory, and the installer records the
        // directory it is started with.
        var result = await agent.RunAsync(lifetime.Called.Task, updates: [new PreparedUpdate()], installers: [installer], lifetimes: [lifetime]);

        Assert.Equal(DeviceCommandResult.Succeeded, result.Result);
        // The installer must receive exactly the package directory from PreparedUpdate's check
        // result.
        Assert.Equal("/updates/2.0.0/package", installer.Started);
        Assert.Equal(1, await lifetime.Called.Task);
    }

    /// <summary>Serves one command to the agent and records the results it posts.</summary>
    private sealed class OneCommandServer : IDisposable
    {
        /// <summary>
        /// Web defaults give camelCase names, and the string enum converter reads and writes enums
        /// such as DeviceCommandResult by name. The worker's client has to use the same form.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        private readonly LocalHttpServer _server;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        /// server's request thread inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<CommandResultRequest> _posted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Starts at 0. Interlocked.Exchange sets it to 1 on the first poll, so only that poll gets
        /// the command and every later poll gets an empty list.
        /// </summary>
        private int _delivered;
        /// <summary>
        /// Counts every result POST, repeats included; FollowUp reads it through ResultsPosted.
        /// </summary>
        private int _results;

        public OneCommandServer(DeviceCommandDto command)
        {
            _server = new LocalHttpServer(request =>
            {
                if (request.Method == "GET" && request.Path == "/api/commands")
                    return new(200, JsonSerializer.Serialize(new { commands = Interlocked.Exchange(ref _delivered, 1) == 0 ? new[] { command } : [] }, Json));
                if (request.Method == "POST" && request.Path == "/api/commands/result")
                {
                    Interlocked.Increment(ref _results);
                    // TrySetResult keeps only the first posted result, while later posts still
                    // raise _results.
                    _posted.TrySetResult(JsonSerializer.Deserialize<CommandResultRequest>(request.Body, Json)!);
                    return new(200, []);
                }
                return new(404, []);
            });
        }

        /// <summary>
        /// Volatile.Read because the server's request threads write the counter and the worker's
        /// thread reads it.
        /// </summary>
        public int ResultsPosted => Volatile.Read(ref _results);

        /// <summary>
        /// until is an extra task to wait for after the first result. Each array supplies fakes to
        /// the worker and defaults to empty.
        /// </summary>
        public async Task<CommandResultRequest> RunAsync(
            Task? until = null,
            InMemoryEventJournal? journal = null,
            IUpdatePackageService[]? updates = null,
            IUpdateInstallerService[]? installers = null,
            IUpdateApplicationLifetime[]? lifetimes = null,
            IApplicationRestartService[]? restartServices = null)
        {
            using var http = new HttpClient();
            // The real HTTP client talks to the local server, AllowCommandApprovalService approves
            // commands, and the empty collections stand in for services these commands don't need.
            // A two-second poll interval keeps the test short.
            using var worker = new CommandAgentWorker(
                new Identity(),
                new HttpCommandAgentClient(http, Options.Create(new ServerConnectionOptions { ServerBaseUrl = _server.BaseUrl })),
                new AllowCommandApprovalService(),
                journal ?? new InMemoryEventJournal(),
                [], [], [], [], [], [], updates ?? [], installers ?? [], lifetimes ?? [],
                new UpdateStatusStore(),
                new ApplicationActivityState(),
                [], restartServices ?? [], [],
                new IncomingEngineerActivityStore(),
                Options.Create(new CommandAgentOptions { PollIntervalSeconds = 2 }),
                NullLogger<CommandAgentWorker>.Instance);

            await worker.StartAsync(CancellationToken.None);
            // Waits at most 20 seconds for the first posted result; WaitAsync throws
            // TimeoutException if none arrives.
            var posted = await _posted.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Then waits at most 10 seconds for the follow-up, so actions taken after reporting
            // are seen before the worker stops.
            await (until ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(10));
            await worker.StopAsync(CancellationToken.None);
            return posted;
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>Restart service and update lifetime alike: records how many results the server had when it was called.</summary>
    private sealed class FollowUp(OneCommandServer server) : IApplicationRestartService, IUpdateApplicationLifetime
    {
        public TaskCompletionSource<int> Called { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool IsAvailable => true;
        /// <summary>
        /// Only the first call sets Called; its value is the number of results posted at that
        /// moment.
        /// </summary>
        public void ScheduleRestart(TimeSpan delay) => Called.TrySetResult(server.ResultsPosted);
        public void RequestShutdownForUpdate() => Called.TrySetResult(server.ResultsPosted);
    }

    private sealed class PreparedUpdate : IUpdatePackageService
    {
        /// <summary>
        /// The parameterless overload forwards with allowDownload true. Both return a ready result
        /// that moves from 1.0.0 to 2.0.0 and carries the package directory.
        /// </summary>
        public Task<UpdateCheckResult> CheckAndPrepareAsync(CancellationToken cancellationToken = default) => CheckAndPrepareAsync(true, cancellationToken);
        public Task<UpdateCheckResult> CheckAndPrepareAsync(bool allowDownload, CancellationToken cancellationToken = default) =>
            Task.FromResult(new UpdateCheckResult(true, true, "1.0.0", "2.0.0", "ready", "/updates/2.0.0/package"));
    }

    private sealed class Installer : IUpdateInstallerService
    {
        /// <summary>
        /// Null until StartInstallAsync runs, then the directory it was given.
        /// </summary>
        public string? Started { get; private set; }
        public Task StartInstallAsync(string packageDirectory, CancellationToken cancellationToken = default)
        {
            Started = packageDirectory;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task BackgroundMonitorStopsWhenItsSessionEndsLocally()
    {
        // One session id links the command's arguments, the /api/gateway/sessions listing and the
        // permit store's StopLocally call.
        var sessionId = Guid.NewGuid();
        // Completed when a Cancelled result is posted.
        var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completed when an Accepted result is posted, meaning the monitor has started.
        var sampled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var delivered = 0;
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        var request = NetworkToolsWire.SerializeRequest(new NetworkToolsRequest
        {
            Tool = NetworkToolType.BackgroundMonitor, Operation = "monitor", MonitorId = Guid.NewGuid().ToString("N"),
            Target = "192.0.2.10", IntervalMilliseconds = 1000, DurationSeconds = 600
        });
        using var server = new LocalHttpServer(received =>
        {
            if (received.Method == "GET" && received.Path == "/api/commands")
                return LocalHttpServer.Json(new
                {
                    commands = Interlocked.Exchange(ref delivered, 1) == 0
                        ? new[] { new DeviceCommandDto("cmd-m", "device-1", DeviceCommandType.RunNetworkTools, DateTimeOffset.UtcNow,
                            new Dictionary<string, string> { ["networkToolsRequest"] = request, ["sessionId"] = sessionId.ToString(), ["ownerMasterDeviceId"] = "engineer-1" }) }
                        : []
                });
            // Lists the session as Active, with device-1 and engineer-1 matching the command's
            // arguments.
            if (received.Path == "/api/gateway/sessions")
                return LocalHttpServer.Json(new[] { new PelroTro.Protocol.Sessions.GatewaySessionDto(sessionId, "site-1",
                    PelroTro.Core.Sessions.SessionState.Active, default, DateTimeOffset.UtcNow, "device-1", "engineer-1") });
            if (received.Method == "POST" && received.Path == "/api/commands/result")
            {
                // The same Web options plus string enums as OneCommandServer, so Result parses by
                // name.
                var result = JsonSerializer.Deserialize<CommandResultRequest>(received.Body, json)!.Result;
                if (result == DeviceCommandResult.Accepted) sampled.TrySetResult();
                if (result == DeviceCommandResult.Cancelled) cancelled.TrySetResult();
                return new(200, []);
            }
            return new(404, []);
        });
        using var http = new HttpClient();
        var serverOptions = Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl });
        // Access levels are disabled; the store is used only to end the session locally.
        using var permits = new PelroTro.Transport.Sessions.GatewayAccessPermitStore(Options.Create(new AccessLevelOptions { Enabled = false }));
        // Unlike OneCommandServer's worker, this one also gets an HttpControlPlaneClient, a
        // NetworkToolsService backed by ReplyingProbe, the permit store and the Automatic command
        // policy.
        using var worker = new CommandAgentWorker(
            new Identity(), new HttpCommandAgentClient(http, serverOptions), new AllowCommandApprovalService(), new InMemoryEventJournal(),
            [], [], [], [], [], [new PelroTro.Transport.ControlPlane.HttpControlPlaneClient(http, serverOptions)], [], [], [],
            new UpdateStatusStore(), new ApplicationActivityState(), [], [], [], new IncomingEngineerActivityStore(),
            Options.Create(new CommandAgentOptions { PollIntervalSeconds = 2, CommandPolicy = CommandExecutionPolicy.Automatic }),
            NullLogger<CommandAgentWorker>.Instance, [new PelroTro.Transport.Diagnostics.NetworkToolsService(new ReplyingProbe(), null)], permits);

        await worker.StartAsync(CancellationToken.None);
        await sampled.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The session is ended locally only after Accepted, so the later Cancelled result shows
        // that a running job was stopped.
        permits.StopLocally(sessionId);
        await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task BackgroundNetworkToolsJobStopsWhenItsSessionAccessHasEnded()
    {
        // The token is cancelled before Start, so the job has ended access from its first step.
        using var access = new CancellationTokenSource();
        access.Cancel();

        var job = PelroTro.Transport.Diagnostics.NetworkToolsService.Start(Guid.NewGuid().ToString("N"), new NetworkToolsRequest
        {
            Target = "127.0.0.1-254", Operation = "ping", Mode = NetworkToolsExecutionMode.Background
        }, access.Token);

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job.Completion.WaitAsync(TimeSpan.FromSeconds(20)));
        // Zero checked hosts shows the job stopped before it probed any address.
        Assert.Equal(0, job.Snapshot.CheckedHostCount);
    }

    /// <summary>
    /// Answers every ping with "reply", every TCP probe with "open" and every name lookup with an
    /// empty name, so the monitor samples without touching the network.
    /// </summary>
    private sealed class ReplyingProbe : PelroTro.Transport.Diagnostics.INetworkToolsProbe
    {
        public Task<NetworkToolsProbeResult> PingAsync(System.Net.IPAddress address, int timeoutMilliseconds, CancellationToken cancellationToken)
            => Task.FromResult(new NetworkToolsProbeResult("icmp", null, "reply", 1));
        public Task<NetworkToolsProbeResult> TcpAsync(System.Net.IPAddress address, int port, int timeoutMilliseconds, CancellationToken cancellationToken)
            => Task.FromResult(new NetworkToolsProbeResult("tcp", port, "open", 1));
        public Task<string> ResolveNameAsync(System.Net.IPAddress address, CancellationToken cancellationToken) => Task.FromResult("");
    }

    private sealed class Identity : IDeviceIdentityProvider
    {
        /// <summary>
        /// Reports device-1, the device id the served commands carry.
        /// </summary>
        public DeviceIdentity GetIdentity() => new("device-1", "123 456 789", "test-host");
    }
}
