/*
 * Tests client-side failover between a primary and a backup server. `ServerEndpointSelector`
 * tracks which server is active, and `ServerFailoverHttpMessageHandler` rewrites requests to it.
 * The fake `Servers` class is both the inner HTTP handler and the health probe, so marking a host
 * down makes it refuse connections and fail probes. Requests are sent to the primary URL, and the
 * handler decides where each one really goes.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using Xunit;

namespace PelroTro.Tests.TransportCore;

public sealed class ServerFailoverTests
{
    private const string Primary = "http://primary.test:8080/";
    private const string Backup = "http://backup.test:8080/";

    /// <summary>Two servers; a host that is down refuses connections and fails its health probe.</summary>
    private sealed class Servers : HttpMessageHandler, IServerHealthProbe
    {
        /// <summary>
        /// Host names, not full URLs, mark a server down; the comparison ignores case.
        /// </summary>
        public HashSet<string> Down { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only requests that reach a live host are recorded, so refused attempts never appear
        /// here.
        /// </summary>
        public List<Uri> Served { get; } = [];

        public Task<bool> IsHealthyAsync(Uri baseUri, CancellationToken cancellationToken = default)
            => Task.FromResult(!Down.Contains(baseUri.Host));

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A down host fails like a refused TCP connect: an `HttpRequestException` wrapping a
            // `SocketException` with `ConnectionRefused`.
            if (Down.Contains(request.RequestUri!.Host))
                throw new HttpRequestException("Connection refused", new SocketException((int)SocketError.ConnectionRefused));
            // The list is locked because requests through one `HttpClient` may run concurrently.
            lock (Served) Served.Add(request.RequestUri);
            // Setting `RequestMessage` lets tests read which URI was finally sent.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request });
        }
    }

    private static (ServerEndpointSelector Selector, HttpClient Client) Create(Servers servers, bool autoFailover = true)
    {
        var options = Options.Create(new ServerConnectionOptions
        {
            ServerBaseUrl = Primary,
            FallbackBaseUrls = [Backup],
            AutoFailoverEnabled = autoFailover,
            PrimaryPreferenceDelayMs = 0,
        });
        // The same `Servers` object is the selector's probe and, through the handler, the
        // transport. Probe results and refusals therefore always agree.
        var selector = new ServerEndpointSelector(options, servers, NullLogger<ServerEndpointSelector>.Instance);
        var handler = new ServerFailoverHttpMessageHandler(selector, NullLogger<ServerFailoverHttpMessageHandler>.Instance, servers);
        return (selector, new HttpClient(handler));
    }

    [Fact]
    public async Task Moves_to_the_next_server_when_the_first_refuses_and_back_when_it_recovers()
    {
        var servers = new Servers();
        var (selector, client) = Create(servers);

        await client.GetAsync(Primary + "api/sites");
        servers.Down.Add("primary.test");
        // The refused GET is repeated on the backup with the same path and query.
        var failedOver = await client.GetAsync(Primary + "api/sites?x=1");
        // Once failed over, later requests go straight to the backup.
        var stays = await client.GetAsync(Primary + "api/health");
        servers.Down.Clear();
        // Recovery is explicit: the handler returns to the primary only after this probe succeeds.
        await selector.TryRecoverPrimaryAsync();
        var recovered = await client.GetAsync(Primary + "api/sites");

        Assert.Equal(new Uri(Backup + "api/sites?x=1"), failedOver.RequestMessage!.RequestUri);
        Assert.Equal("backup.test", stays.RequestMessage!.RequestUri!.Host);
        Assert.Equal("primary.test", recovered.RequestMessage!.RequestUri!.Host);
        Assert.False(selector.IsFallbackActive);
    }

    [Fact]
    public async Task A_post_is_not_repeated_but_the_next_request_uses_the_backup()
    {
        var servers = new Servers();
        var (selector, client) = Create(servers);
        await client.GetAsync(Primary + "api/health");
        servers.Down.Add("primary.test");

        // A refused POST is not resent to the backup, so the caller sees the error. It still
        // switches the selector to the backup.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.PostAsync(Primary + "api/commands", new StringContent("{}")));
        var next = await client.PostAsync(Primary + "api/commands", new StringContent("{}"));

        Assert.True(selector.IsFallbackActive);
        Assert.Equal("backup.test", next.RequestMessage!.RequestUri!.Host);
        // The command reached a server exactly once, through the second POST.
        Assert.Single(servers.Served, uri => uri.AbsolutePath == "/api/commands");
    }

    [Fact]
    public async Task Without_failover_the_refusal_reaches_the_caller_and_other_hosts_pass_unchanged()
    {
        var servers = new Servers();
        // With failover off the selector is never engaged.
        var (selector, client) = Create(servers, autoFailover: false);
        servers.Down.Add("primary.test");

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(Primary + "api/sites"));
        // A host not in the configured server list passes through with its URI unchanged.
        var other = await client.GetAsync("http://updates.test/manifest.json");

        Assert.False(selector.IsFallbackActive);
        Assert.Equal("updates.test", other.RequestMessage!.RequestUri!.Host);
    }
}
