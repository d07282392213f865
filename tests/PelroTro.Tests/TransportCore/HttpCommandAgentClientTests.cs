/*
 * Tests the HTTP client that enqueues device commands and reads their results, against a local
 * server that records each request. Enqueue posts the command as JSON; results are read per
 * command or as a paged list. When the per-command endpoint is missing, the client falls back to
 * the full list and remembers that.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;
using Xunit;

namespace PelroTro.Tests.TransportCore;

public sealed class HttpCommandAgentClientTests
{
    private static HttpCommandAgentClient Client(LocalHttpServer server)
        => new(new HttpClient(), Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl }));

    /// <summary>
    /// Two result rows for the same command, Accepted then Succeeded, are shared by the per-command
    /// and paged responses.
    /// </summary>
    private const string Results = """{"results":[{"commandId":"c-1","deviceId":"gw-1","result":"Accepted","completedAtUtc":"2026-01-01T00:00:01Z","message":"{}"},{"commandId":"c-1","deviceId":"gw-1","result":"Succeeded","completedAtUtc":"2026-01-01T00:00:05Z","message":"done"}]}""";

    [Fact]
    public async Task Enqueue_posts_the_command_and_results_are_polled_for_it()
    {
        // Routes match path plus query exactly, so a request with any other query string gets 404.
        using var server = new LocalHttpServer(request => request.PathAndQuery switch
        {
            "/api/commands" => new(202),
            "/api/commands/results?commandId=c-1" => new(200, Results),
            "/api/commands/results?page=1" => new(200, Results),
            _ => new(404)
        });
        var client = Client(server);
        var command = new DeviceCommandDto("c-1", "gw-1", DeviceCommandType.RestartApplication, DateTimeOffset.UtcNow,
            new Dictionary<string, string> { ["sessionId"] = "s-1" });

        await client.EnqueueAsync(command);
        var results = await client.GetResultsForCommandAsync("c-1");
        var rows = await client.ListResultsAsync(1);

        using var body = JsonDocument.Parse(server.Requests[0].Body);
        Assert.Equal("POST", server.Requests[0].Method);
        Assert.Equal("c-1", body.RootElement.GetProperty("commandId").GetString());
        // The command type is serialized as its enum name, not a number.
        Assert.Equal("RestartApplication", body.RootElement.GetProperty("type").GetString());
        Assert.Equal(2, results.Count);
        // Per-command results keep server order, so the later Succeeded row is second.
        Assert.Equal(DeviceCommandResult.Succeeded, results[1].Result);
        // The paged list reverses that order, putting the newest first, and gives statuses in
        // lower case; each row's `ResultJson` comes from the row's `message`.
        Assert.Equal(["succeeded", "accepted"], rows.Select(row => row.ResultStatus));
        Assert.Equal("done", rows[0].ResultJson);
    }

    [Fact]
    public async Task Old_server_without_per_command_results_falls_back_to_the_full_list_once()
    {
        // This server knows only the unfiltered results path, so the per-command query gets 404.
        using var server = new LocalHttpServer(request => request.PathAndQuery switch
        {
            "/api/commands/results" => new(200, Results),
            _ => new(404)
        });
        var client = Client(server);

        var first = await client.GetResultsForCommandAsync("c-1");
        var second = await client.GetResultsForCommandAsync("c-1");

        Assert.Equal(2, first.Count);
        Assert.Equal(2, second.Count);
        // Only the first call tries the per-command URL. After its 404 the client goes straight to
        // the full list, which here holds only rows for `c-1`.
        Assert.Equal(["/api/commands/results?commandId=c-1", "/api/commands/results", "/api/commands/results"],
            server.Requests.Select(request => request.PathAndQuery));
    }

    [Fact]
    public async Task Rejected_enqueue_reports_status_and_server_details()
    {
        using var server = new LocalHttpServer(_ => new(403, "client belongs to another account"));

        // Any status other than success fails the enqueue; 403 is used here.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client(server).EnqueueAsync(
            new DeviceCommandDto("c-2", "gw-1", DeviceCommandType.ScanClientLan, DateTimeOffset.UtcNow)));

        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
        // The response body is carried into the exception message, next to the status code.
        Assert.Contains("client belongs to another account", error.Message);
    }
}
