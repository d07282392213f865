/*
 * Tests EngineerCloudService and EngineerCloudSync against a LocalHttpServer, checking the login
 * request and the stored session, the account level view once the server stops answering, a first
 * sync that merges and uploads profiles, and a retry after a refused upload. Each test builds the
 * service through Cloud and its profiles through Profile and Client. Each test class instance owns
 * a temporary directory for the sync state file and deletes it in Dispose.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Configuration;
using Xunit;

namespace PelroTro.Tests.Join;

/// <summary>The engineer's cloud account as App.xaml.cs builds it, against a listener on 127.0.0.1.</summary>
public sealed class EngineerCloudTests : IDisposable
{
    /// <summary>
    /// A fixed token, so tests can find it again in the stored session and in the Authorization
    /// header.
    /// </summary>
    private static readonly string Token = string.Concat(Enumerable.Repeat("0f", 32));
    private static readonly string AccountId = Guid.NewGuid().ToString("D");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pelrotro-cloud-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Sign_in_posts_the_login_and_keeps_the_session_the_server_returns()
    {
        // Only the login POST is answered; any other request gets 404.
        using var server = new LocalHttpServer(request => request is { Method: "POST", Path: "/portal/api/login" }
            ? LocalHttpServer.Json(new { accessToken = Token, user = new { id = AccountId, login = "engineer" } })
            : new(404));
        var tokens = new TransientEngineerAccountTokenStore();
        using var cloud = Cloud(server, tokens);

        // The login has surrounding spaces and the password has an inner space. The assertions
        // expect a trimmed login and the password sent unchanged.
        await cloud.LoginAsync("  engineer ", "пароль 1");

        // Assert.Single shows that signing in makes exactly one request.
        var request = Assert.Single(server.Requests);
        using var body = JsonDocument.Parse(request.Body);
        // The request must also carry the X-PelroTro-Client header with the value "1".
        Assert.Equal(("engineer", "пароль 1", "1"), (body.RootElement.GetProperty("login").GetString(),
            body.RootElement.GetProperty("password").GetString(), request.Headers["X-PelroTro-Client"]));
        Assert.Equal(new EngineerAccountSession("engineer", Token, AccountId), tokens.Session);
        Assert.Equal((true, "engineer", AccountId), (cloud.IsSignedIn, cloud.AccountLogin, cloud.AccountId));
    }

    [Fact]
    public async Task Account_level_is_hidden_with_a_plain_message_once_the_server_stops_answering()
    {
        // Created without using, because the test disposes it midway. Until then every request
        // gets the same account view.
        var server = new LocalHttpServer(_ => LocalHttpServer.Json(new { accountId = AccountId, login = "engineer", displayName = "", level = "Plus" }));
        var tokens = new TransientEngineerAccountTokenStore();
        tokens.Save(new EngineerAccountSession("engineer", Token, AccountId));
        using var cloud = Cloud(server, tokens);
        Assert.Equal("Plus", (await cloud.RefreshAccountPresentationAsync()).Level);
        // Disposing the server here makes the next refresh fail.
        server.Dispose();

        // The failure surfaces as InvalidOperationException with a fixed message prefix.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.RefreshAccountPresentationAsync());

        Assert.StartsWith("Маршрут статусов не отвечает.", error.Message);
        // AccountPresentation stays set, but its Level is cleared to null.
        Assert.Null(cloud.AccountPresentation!.Level);
    }

    [Fact]
    public async Task First_sync_on_a_computer_merges_local_and_cloud_objects_uploads_and_imports_them()
    {
        // The cloud profile holds 200300400 and the local one 100200300, so the merge should yield
        // two clients.
        var remote = Profile("Инженер", Client("200300400", "Котельная"));
        // The PUT handler echoes the uploaded profile back as revision 4.
        using var server = new LocalHttpServer(request => (request.Method, request.Path) switch
        {
            ("GET", "/portal/api/cloud-profile") => LocalHttpServer.Json(new { revision = 3, updated = 1, profile = remote }),
            ("PUT", "/portal/api/cloud-profile") => new(200, $"{{\"revision\":4,\"updated\":2,\"profile\":{JsonDocument.Parse(request.Body).RootElement.GetProperty("profile").GetRawText()}}}"),
            _ => new(404)
        });
        var tokens = new TransientEngineerAccountTokenStore();
        tokens.Save(new EngineerAccountSession("engineer", Token, AccountId));
        using var cloud = Cloud(server, tokens);
        var path = Path.Combine(_root, "engineer-cloud-sync.json");
        var sync = new EngineerCloudSync(new FileEngineerCloudSyncStateStore(path));
        var local = Profile("Инженер", Client("100200300", "Насосная"));

        var result = await sync.SynchronizeAsync(AccountId, "engineer", cloud, () => local,
            merged => { local = merged; return Task.CompletedTask; }, () => true, () => true);

        // The two clients are one local and one from the cloud.
        Assert.Equal(("synchronized", 2), (result.State, result.Clients));
        Assert.Equal(new[] { "GET /portal/api/cloud-profile", "PUT /portal/api/cloud-profile" }, server.Requests.Select(r => r.Method + " " + r.Path));
        Assert.All(server.Requests, r => Assert.Equal("Bearer " + Token, r.Headers["Authorization"]));
        using var put = JsonDocument.Parse(server.Requests[1].Body);
        // expectedRevision must equal the revision 3 that the GET returned.
        Assert.Equal(3, put.RootElement.GetProperty("expectedRevision").GetInt64());
        Assert.Equal(new[] { "100200300", "200300400" }, local.Clients.Select(c => c.DisplayId));
        // A fresh store reloads the file, proving the state was saved: last account set, no
        // pending transition, and a baseline equal to the merged profile.
        var state = new FileEngineerCloudSyncStateStore(path).Load();
        Assert.Equal((AccountId, (EngineerCloudTransition?)null), (state.LastAccountId, state.Transition));
        Assert.True(EngineerCloudSync.Equivalent(local, state.Baselines[AccountId]));
        // The uploaded profile must be equivalent to the merged local profile.
        Assert.True(EngineerCloudSync.Equivalent(local, JsonSerializer.Deserialize<EngineerCloudProfile>(
            put.RootElement.GetProperty("profile").GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web))));
    }

    [Fact]
    public async Task Objects_whose_first_upload_was_refused_are_kept_by_the_next_sync()
    {
        var remote = Profile("Инженер", Client("200300400", "Котельная"));
        var refused = 0;
        using var server = new LocalHttpServer(request => (request.Method, request.Path) switch
        {
            ("GET", "/portal/api/cloud-profile") => LocalHttpServer.Json(new { revision = 3, updated = 1, profile = remote }),
            ("PUT", "/portal/api/cloud-profile") when Interlocked.Increment(ref refused) == 1 => new(409),
            ("PUT", "/portal/api/cloud-profile") => new(200, $"{{\"revision\":4,\"updated\":2,\"profile\":{JsonDocument.Parse(request.Body).RootElement.GetProperty("profile").GetRawText()}}}"),
            _ => new(404)
        });
        var tokens = new TransientEngineerAccountTokenStore();
        tokens.Save(new EngineerAccountSession("engineer", Token, AccountId));
        using var cloud = Cloud(server, tokens);
        var sync = new EngineerCloudSync(new FileEngineerCloudSyncStateStore(Path.Combine(_root, "engineer-cloud-sync.json")));
        var local = Profile("Инженер", Client("100200300", "Насосная"));
        Task<EngineerCloudSyncResult> Sync() => sync.SynchronizeAsync(AccountId, "engineer", cloud, () => local,
            merged => { local = merged; return Task.CompletedTask; }, () => true, () => true);

        // The refused upload reports "conflict"; the next sync must still keep the local object
        // alongside the cloud one.
        Assert.Equal("conflict", (await Sync()).State);
        Assert.Equal("synchronized", (await Sync()).State);
        Assert.Equal(new[] { "100200300", "200300400" }, local.Clients.Select(c => c.DisplayId));
    }

    [Fact]
    public void Route_without_a_note_is_valid_in_a_cloud_profile()
        => Profile("Инженер", new EngineerCloudClient("100200300", "Котельная", false,
            [new EngineerCloudRoute("192.168.1.0/24", null)], false, null, null)).Validate();

    private static EngineerCloudService Cloud(LocalHttpServer server, IEngineerAccountTokenStore tokens)
    {
        // The server URL is both the base address and the insecure HTTP compatibility origin, and
        // both go on to the selector and the service.
        var options = Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl, InsecureHttpCompatibilityOrigin = server.BaseUrl });
        var selector = new ServerEndpointSelector(options, new HttpServerHealthProbe(options), NullLogger<ServerEndpointSelector>.Instance);
        // TrimEnd followed by "/" leaves exactly one trailing slash, so relative paths resolve
        // below the base instead of replacing its last segment.
        return new EngineerCloudService(new Uri(server.BaseUrl.TrimEnd('/') + "/"), tokens, null, options.Value.InsecureHttpCompatibilityOrigin, selector);
    }

    /// <summary>
    /// Fixed remaining fields keep the profiles equal apart from their clients.
    /// </summary>
    private static EngineerCloudProfile Profile(string name, params EngineerCloudClient[] clients) => new(1, name, "north", "Dark", clients);

    private static EngineerCloudClient Client(string displayId, string name)
        => new(displayId, name, false, [new EngineerCloudRoute("192.168.1.0/24", "")], false, null, null);
}
