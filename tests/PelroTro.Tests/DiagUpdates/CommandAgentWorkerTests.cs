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
        var results = new TaskCompletionSource<LocalHttpServer.Received>(TaskCreationOptions.RunContinuationsAsynchronously);
        var delivered = 0;
        using var server = new LocalHttpServer(request =>
        {
            if (request.Method == "GET" && request.Path == "/api/commands")
                return LocalHttpServer.Json(new
                {
                    commands = Interlocked.Exchange(ref delivered, 1) == 0
                        ? new[] { new { commandId = "cmd-1", targetDeviceId = "device-1", type = nameof(DeviceCommandType.Ping), createdAtUtc = DateTimeOffset.UtcNow } }
                        : []
                });
            if (request.Method == "POST" && request.Path == "/api/commands/result")
            {
                results.TrySetResult(request);
                return new(200, []);
            }
            return new(404, []);
        });
        using var http = new HttpClient();
        var journal = new InMemoryEventJournal();
        using var worker = new CommandAgentWorker(
            new Identity(),
            new HttpCommandAgentClient(http, Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl })),
            new AllowCommandApprovalService(),
            journal,
            [], [], [], [], [], [], [], [], [],
            new UpdateStatusStore(),
            new ApplicationActivityState(),
            [], [], [],
            new IncomingEngineerActivityStore(),
            Options.Create(new CommandAgentOptions { PollIntervalSeconds = 2 }),
            NullLogger<CommandAgentWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        var posted = await results.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await worker.StopAsync(CancellationToken.None);

        var result = JsonSerializer.Deserialize<CommandResultRequest>(posted.Body,
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } })!;
        Assert.Equal(("cmd-1", "device-1", DeviceCommandResult.Succeeded, "Client отвечает и принимает команды."),
            (result.CommandId, result.DeviceId, result.Result, result.Message));
        Assert.Contains(journal.Entries, entry => entry.Message.Contains("Client отвечает", StringComparison.Ordinal));
    }

    private sealed class Identity : IDeviceIdentityProvider
    {
        public DeviceIdentity GetIdentity() => new("device-1", "123 456 789", "test-host");
    }
}
