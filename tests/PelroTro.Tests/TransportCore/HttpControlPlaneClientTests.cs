/*
 * Tests the control-plane HTTP client for login, the site list, and session create and close,
 * against a recording local server. Replies are parsed into typed results, a created session is
 * checked before it is returned, and a 409 is turned into a client error keyed by the server's
 * conflict header.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Core.Sessions;
using PelroTro.Protocol.Auth;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.ControlPlane;
using Xunit;
using CoreTransport = PelroTro.Core.Models.TransportMode;

namespace PelroTro.Tests.TransportCore;

public sealed class HttpControlPlaneClientTests
{
    /// <summary>
    /// A fixed session id lets the route table below match the disconnect path built from it.
    /// </summary>
    private static readonly Guid SessionId = Guid.Parse("5a5a5a5a-0000-0000-0000-000000000001");

    private static HttpControlPlaneClient Client(LocalHttpServer server)
        => new(new HttpClient(), Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl }));

    private static CreateSessionRequest SessionRequest()
        => new(Guid.NewGuid(), CoreTransport.Auto, "gw-1", "engineer-1", "100 200 300", "Инженер");

    [Fact]
    public async Task Login_sites_and_session_create_close_go_to_the_server()
    {
        // Matching on method and path together means a call with the wrong verb gets 404 and fails
        // the test.
        using var server = new LocalHttpServer(request => (request.Method, request.PathAndQuery) switch
        {
            ("POST", "/api/auth/login") => new(200, """{"token":"t-1","user":{"id":"0b0b0b0b-0000-0000-0000-000000000001","login":"ivan","displayName":"Иван"}}"""),
            ("GET", "/api/sites") => new(200, """[{"siteId":"0c0c0c0c-0000-0000-0000-000000000001","gatewayId":"gw-1","displayId":"100 200 300","objectName":"Цех","isOnline":true,"publishedRoutes":[{"cidr":"192.168.1.0/24"}],"lastSeenUtc":"2026-01-01T00:00:00Z","lanStatus":"Healthy","transportStatus":"Relay"}]"""),
            ("POST", "/api/sessions") => new(200, $$"""{"sessionId":"{{SessionId}}","state":"Active","selectedTransport":"Relay","gatewayId":"gw-1","masterDeviceId":"engineer-1"}"""),
            ("POST", var path) when path == $"/api/sessions/{SessionId}/disconnect" => new(204),
            _ => new(404)
        });
        var client = Client(server);

        var login = await client.LoginAsync(new LoginRequest("ivan", "secret"));
        var sites = await client.GetSitesAsync();
        var session = await client.CreateSessionAsync(SessionRequest());
        // Closing posts to `/api/sessions/{id}/disconnect` and expects 204 with no body.
        await client.CloseSessionAsync(session.SessionId);

        Assert.Equal("t-1", login.Token);
        Assert.Equal("Иван", login.User.DisplayName);
        var site = Assert.Single(sites);
        Assert.Equal("gw-1", site.GatewayId);
        // Nested `publishedRoutes` objects are read into typed routes holding a CIDR.
        Assert.Equal("192.168.1.0/24", Assert.Single(site.PublishedRoutes).Cidr);
        Assert.Equal(SessionId, session.SessionId);
        Assert.Equal(SessionState.Active, session.State);

        // The first recorded request is the login, whose body carries the credentials in `login`
        // and `password`.
        using var loginBody = JsonDocument.Parse(server.Requests[0].Body);
        Assert.Equal("ivan", loginBody.RootElement.GetProperty("login").GetString());
        Assert.Equal("secret", loginBody.RootElement.GetProperty("password").GetString());
        var create = server.Requests.Single(request => request.PathAndQuery == "/api/sessions");
        // Session creation always sends the resume-active header with value "1".
        Assert.Equal("1", create.Headers["X-PelroTro-Resume-Active"]);
        Assert.Contains(server.Requests, request => request.PathAndQuery.EndsWith("/disconnect", StringComparison.Ordinal));
    }

    /// <summary>
    /// Known reasons map to their own messages. An unknown reason gets a generic message and is
    /// recorded as `SESSION_CONFLICT`.
    /// </summary>
    [Theory]
    [InlineData("CLIENT_BUSY", "Клиент занят другим сеансом. Повторите подключение после его завершения.")]
    [InlineData("CLIENT_OFFLINE", "Клиент сейчас не в сети. Повторите подключение, когда он появится.")]
    [InlineData("SOMETHING_NEW", "Сервер отклонил подключение. Обновите сведения о клиенте и проверьте открытые сеансы.")]
    public async Task Session_conflict_surfaces_as_the_clients_own_error(string reason, string message)
    {
        using var server = new LocalHttpServer(_ => new(409, "{}", new Dictionary<string, string> { ["X-PelroTro-Conflict"] = reason }));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client(server).CreateSessionAsync(SessionRequest()));

        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        Assert.Equal(message, error.Message);
        // The conflict code is stored in `Exception.Data` under `sessionConflict`, so callers can
        // branch on it without parsing text.
        Assert.Equal(reason == "SOMETHING_NEW" ? "SESSION_CONFLICT" : reason, error.Data["sessionConflict"]);
    }

    /// <summary>
    /// Each reply differs from the accepted one in the first test. Row one reports `Preparing`, row
    /// two names a gateway other than `gw-1`, and row three has an all-zero session id. Rows one
    /// and three also omit gateway and master ids.
    /// </summary>
    [Theory]
    [InlineData("""{"sessionId":"5a5a5a5a-0000-0000-0000-000000000001","state":"Preparing","selectedTransport":"Relay"}""")]
    [InlineData("""{"sessionId":"5a5a5a5a-0000-0000-0000-000000000001","state":"Active","selectedTransport":"Relay","gatewayId":"gw-other"}""")]
    [InlineData("""{"sessionId":"00000000-0000-0000-0000-000000000000","state":"Active","selectedTransport":"Relay"}""")]
    public async Task Unconfirmed_session_is_rejected(string reply)
    {
        using var server = new LocalHttpServer(_ => new(200, reply));

        await Assert.ThrowsAsync<InvalidDataException>(() => Client(server).CreateSessionAsync(SessionRequest()));
    }
}
