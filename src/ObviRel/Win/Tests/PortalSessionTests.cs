/*
 * Checks the portal session: signing in by site code stores the session the portal returns and a
 * new client restores it from the store with the bearer token; a rejected session is cleared and
 * changes SessionIdentity; a server error reaches the caller with its status and the text of its
 * error, its message or a fallback; and a signed-out restore fails like a rejected one without
 * touching the network.
 */
using System.Net;
using System.Text;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class PortalSessionTests
{
    /// <summary>
    /// Each reply comes from the answer function, given the request and its already-read body, so a
    /// test can route by path or return one fixed reply.
    /// </summary>
    sealed class Portal(Func<HttpRequestMessage, string, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        public List<(string Line, string? Bearer, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            // Line uses PathAndQuery, so a query such as magic=1 shows in the recorded line.
            Requests.Add(($"{request.Method} {request.RequestUri!.PathAndQuery}", request.Headers.Authorization?.Parameter, body));
            var (status, json) = answer(request, body);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// This is a fragment, not a whole JSON object; tests splice it into replies with their own
    /// braces.
    /// </summary>
    const string Profile = "\"profile\":{\"account\":{\"obvirelUid\":42,\"obvirelNickname\":\"Ann\"},\"wallet\":{\"balance\":120}}";
    static readonly Uri Origin = new("https://portal.example");

    [Fact]
    public async Task CodeSignInIsStoredAndRestoredByANewClient()
    {
        var store = new MemorySessionStore();
        var portal = new Portal((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/portal/auth/code" => (HttpStatusCode.OK, "{\"displayName\":\"Ann\",\"expiresIn\":120}"),
            "/api/portal/auth/verify" => (HttpStatusCode.OK, "{\"token\":\"s-1\"," + Profile + "}"),
            "/api/portal/session/profile" => (HttpStatusCode.OK, "{" + Profile + "}"),
            _ => (HttpStatusCode.NotFound, "{}"),
        });
        using (var client = new PortalClient(store, Origin, portal))
        {
            // Asking for a code does not start a session, so the identity stays empty until
            // verification.
            var sent = await client.RequestCodeAsync("42");
            Assert.Equal(("Ann", 120), (sent.DisplayName, sent.ExpiresIn));
            Assert.Equal("", client.SessionIdentity);
            var profile = await client.VerifyCodeAsync("42", "123456");
            Assert.Equal((42L, "Ann", 120L), (profile.Uid, profile.DisplayName, profile.Balance));
            Assert.NotEqual("", client.SessionIdentity);
        }
        // The token from verify is in the store even after the first client is disposed.
        Assert.Equal("s-1", store.Value);
        // Requests[1] is the verify call, and its body carries the code.
        Assert.Contains("\"code\":\"123456\"", portal.Requests[1].Body);
        // None of the sign-in calls sends a bearer token.
        Assert.All(portal.Requests, request => Assert.Null(request.Bearer));

        // A second client on the same store picks up the stored token without signing in again.
        using var restored = new PortalClient(store, Origin, portal);
        Assert.Equal(42, (await restored.RestoreSessionAsync(showMagic: true)).Uid);
        // showMagic: true adds magic=1 to the profile query, and the stored s-1 goes out as the
        // bearer token.
        Assert.Equal(("GET /api/portal/session/profile?magic=1", "s-1"), (portal.Requests[^1].Line, portal.Requests[^1].Bearer));
    }

    [Fact]
    public async Task RejectedSessionIsClearedAndChangesTheIdentity()
    {
        var store = new MemorySessionStore { Value = "old" };
        // Every request is answered 401 with the error text the message must carry.
        var portal = new Portal((_, _) => (HttpStatusCode.Unauthorized, "{\"error\":\"请登录 ObviRel UID\"}"));
        using var client = new PortalClient(store, Origin, portal);
        var before = client.SessionIdentity;

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.RestoreSessionAsync());

        Assert.Equal((HttpStatusCode.Unauthorized, "请登录 ObviRel UID"), (error.StatusCode, error.Message));
        // Clearing the session changes SessionIdentity from what it was when the client was built.
        Assert.NotEqual(before, client.SessionIdentity);
        Assert.Equal("", client.SessionIdentity);
        Assert.Null(store.Value);
        // With the session cleared, KeepAliveAsync returns false without sending anything, so only
        // the restore request is recorded.
        Assert.False(await client.KeepAliveAsync(CancellationToken.None));
        Assert.Single(portal.Requests);
    }

    /// <summary>
    /// The error field wins over message; with neither, as for an HTML page, the message is the
    /// fallback text with the status number, here 502.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, "{\"error\":\"请稍后再试\",\"message\":\"冲突\"}", "请稍后再试")]
    [InlineData(HttpStatusCode.InternalServerError, "{\"message\":\"维护中\"}", "维护中")]
    [InlineData(HttpStatusCode.BadGateway, "<html>bad gateway</html>", "社区服务请求失败（HTTP 502）。")]
    public async Task ServerErrorsKeepTheSessionAndCarryTheirText(HttpStatusCode status, string body, string message)
    {
        var store = new MemorySessionStore { Value = "s-2" };
        using var client = new PortalClient(store, Origin, new Portal((_, _) => (status, body)));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.RestoreSessionAsync());

        Assert.Equal((status, message), (error.StatusCode, error.Message));
        // Unlike a 401, these errors leave the stored session in place.
        Assert.Equal("s-2", store.Value);
    }

    [Fact]
    public async Task TelegramConfirmationStoresTheSessionAndLogoutForgetsIt()
    {
        var store = new MemorySessionStore();
        var portal = new Portal((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/portal/auth/telegram" => (HttpStatusCode.OK, "{\"challenge\":\"c1\",\"deepLink\":\"https://t.me/bot?start=c1\",\"expiresIn\":90}"),
            "/api/portal/auth/telegram/c1" => (HttpStatusCode.OK, "{\"status\":\"confirmed\",\"token\":\"s-3\"," + Profile + "}"),
            _ => (HttpStatusCode.OK, "{}"),
        });
        using var client = new PortalClient(store, Origin, portal);

        var challenge = await client.StartTelegramAsync();
        // The challenge c1 from the start reply forms the status path /auth/telegram/c1, whose
        // confirmed reply stores s-3.
        var status = await client.TelegramStatusAsync(challenge.Challenge, CancellationToken.None);
        Assert.Equal(("confirmed", 42L, "s-3"), (status.Status, status.Profile!.Uid, store.Value));

        await client.LogoutAsync();
        // Logout sends the stored s-3 as the bearer token before forgetting it.
        Assert.Equal(("POST /api/portal/session/logout", "s-3"), (portal.Requests[^1].Line, portal.Requests[^1].Bearer));
        // After logout both the identity and the store are empty.
        Assert.Equal(("", null), (client.SessionIdentity, store.Value));
    }
}
