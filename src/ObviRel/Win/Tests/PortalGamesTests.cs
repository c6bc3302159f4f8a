/*
 * Checks the games area of PortalClient against a stand-in portal: game reads reach their GET
 * paths, actions post their fields with the request key under the session's bearer token, drops
 * are read into the models with the next poll's interval, malformed replies reach the caller, and
 * RunGameActionAsync turns a timeout into a TimeoutException and drops a result of an old session.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class PortalGamesTests
{
    sealed class Portal : HttpMessageHandler
    {
        public Dictionary<string, (HttpStatusCode Status, string Json)> Replies { get; } = [];
        public List<(string Route, string Body, string? Bearer)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var route = request.Method + " " + request.RequestUri!.PathAndQuery.Replace("/api/portal/", "");
            Requests.Add((route, request.Content is null ? "" : await request.Content.ReadAsStringAsync(token), request.Headers.Authorization?.Parameter));
            var (status, json) = Replies.TryGetValue(route, out var reply) ? reply : (HttpStatusCode.NotFound, "{\"error\":\"no route\"}");
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// The store is shared with the client, so a test can change the session underneath it.
    /// </summary>
    readonly MemorySessionStore _store = new("session-1");
    readonly Portal _portal = new();
    PortalClient Client() => new(_store, new Uri("https://portal.example"), _portal);

    [Theory]
    [InlineData("game", "GET games/zhajinhua?round=42")]
    [InlineData("lobby-official", "GET games/lobby?kind=leaderboard&activities=official")]
    [InlineData("leaderboards", "GET games/leaderboards")]
    [InlineData("leaderboard-page", "GET games/leaderboards/showhand?limit=100")]
    [InlineData("texas-leaderboards", "GET games/texas/leaderboards")]
    public async Task ReadsGetTheirPathAndReturnTheReply(string call, string route)
    {
        // Every read gets the same reply, so the roundId check confirms that each call returns the
        // reply root unchanged.
        _portal.Replies[route] = (HttpStatusCode.OK, "{\"game\":{\"roundId\":42}}");
        using var client = Client();
        // The leaderboard page passes no limit, yet its route expects limit=100. It runs through
        // RunGameActionAsync, which hands it the token t.
        var reply = await (call switch
        {
            "game" => client.GameAsync("zhajinhua", 42),
            "lobby-official" => client.ListGamesAsync("leaderboard", GameActivities.Official, default),
            "leaderboards" => client.LeaderboardsAsync(default),
            "leaderboard-page" => client.RunGameActionAsync(t => client.GameLeaderboardPageAsync("showhand", token: t)),
            _ => client.TexasLeaderboardsAsync(default),
        });
        Assert.Equal(42, JsonData.Number(JsonData.Get(reply, "game"), "roundId"));
        Assert.Equal((route, "", "session-1"), Assert.Single(_portal.Requests));
    }

    [Theory]
    [InlineData("card", "POST games/zhajinhua/action", "{\"action\":\"join\",\"amount\":500,\"round\":9,\"requestKey\":\"k1\",\"exactRound\":true}")]
    [InlineData("horse", "POST games/horse/action", "{\"action\":\"adopt\",\"value\":\"Nova\",\"race\":false,\"amount\":0,\"requestKey\":\"k1\"}")]
    [InlineData("lucky", "POST games/lucky/spin", "{\"count\":3,\"requestKey\":\"k1\"}")]
    [InlineData("dice-bet", "POST games/dice/bet", "{\"type\":\"big\",\"amount\":100,\"requestKey\":\"k1\"}")]
    [InlineData("dice-verify", "POST games/dice/bet?verify=1&retry=1", "{\"type\":\"big\",\"amount\":100,\"requestKey\":\"k1\"}")]
    [InlineData("dice-auto", "POST games/dice/automation", "{\"action\":\"start\",\"bets\":[{\"type\":\"small\",\"amount\":100},{\"type\":\"triple\",\"amount\":50}],\"rounds\":5,\"pauseOn\":[\"triple\"]}")]
    [InlineData("auto-start", "POST games/tenhalf/automation", "{\"mode\":\"start\",\"enabled\":true,\"minAmount\":300,\"maxAmount\":300,\"rounds\":4,\"requestKey\":\"k1\"}")]
    [InlineData("auto-signup", "POST games/showhand/automation", "{\"mode\":\"signup\",\"enabled\":false,\"minAmount\":100,\"maxAmount\":900,\"rounds\":10,\"requestKey\":\"k1\"}")]
    [InlineData("emote", "POST games/emote", "{\"emote\":\"cheer\",\"round\":9}")]
    public async Task ActionsPostTheirFields(string call, string route, string body)
    {
        _portal.Replies[route] = (HttpStatusCode.OK, "{\"ok\":true}");
        using var client = Client();
        var reply = await (call switch
        {
            "card" => client.CardActionAsync("zhajinhua", "join", 500, 9, "k1", default, true),
            "horse" => client.HorseActionAsync("adopt", "Nova", false, 0, "k1", default),
            "lucky" => client.LuckySpinAsync(3, "k1", default),
            "dice-bet" => client.DiceBetAsync("big", 100, "k1", default),
            "dice-verify" => client.DiceBetVerifyAsync("big", 100, true, "k1", default),
            "dice-auto" => client.DiceAutomationAsync("start", [("small", 100), ("triple", 50)], 5, ["triple"], default),
            "auto-start" => client.AutomaticGameActionAsync("tenhalf", true, true, 300, 0, 4, "k1", default),
            "auto-signup" => client.GameAutomationAsync("showhand", false, false, 100, 900, 10, "k1", default),
            _ => client.SendGameEmoteAsync("cheer", 9, default),
        });
        Assert.True(JsonData.Flag(reply, "ok"));
        Assert.Equal((route, body, "session-1"), Assert.Single(_portal.Requests));
    }

    [Fact]
    public async Task DropsAreReadAfterTheCursorWithTheNextPollHeldTo10Seconds()
    {
        _portal.Replies["GET games/drops?after=7"] = (HttpStatusCode.OK,
            "{\"drops\":[{\"id\":9,\"amount\":88,\"createdAtMs\":1700000000000,\"message\":\"刮刮卡结算\"},{\"id\":0,\"amount\":5}],\"minimumPollMs\":30000}");
        using var client = Client();
        var (drops, next) = await client.GameDropsAsync(7, default);
        Assert.Equal(new GameDropEvent(9, 88, 1700000000000, "刮刮卡结算"), Assert.Single(drops));
        Assert.Equal(TimeSpan.FromSeconds(10), next);
    }

    [Fact]
    public async Task SendingAndSubscribingPostTheRoom()
    {
        _portal.Replies["POST games/chat"] = (HttpStatusCode.OK, "{\"lastMessageId\":50,\"messages\":[]}");
        _portal.Replies["POST games/chat/subscription"] = (HttpStatusCode.OK, "{}");
        using var client = Client();
        var room = await client.SendGameChatAsync("horse", 0, "gl hf", 44, "windows_abc", default);
        await client.SetGameChatSubscriptionAsync("horse", 0, true);
        Assert.Equal(50, room.LastMessageId);
        Assert.Equal([
            ("POST games/chat", "{\"kind\":\"horse\",\"round\":0,\"text\":\"gl hf\",\"replyId\":44,\"requestKey\":\"windows_abc\"}", (string?)"session-1"),
            ("POST games/chat/subscription", "{\"kind\":\"horse\",\"round\":0,\"subscribed\":true}", "session-1")], _portal.Requests);
    }

    [Theory]
    [InlineData("GET games/dice", "[1,2]")]
    [InlineData("GET games/chat?kind=dice&round=0&after=0", "{\"items\":[]}")]
    [InlineData("GET games/drops", "{\"drops\":{}}")]
    public async Task MalformedRepliesAreRejected(string route, string json)
    {
        _portal.Replies[route] = (HttpStatusCode.OK, json);
        using var client = Client();
        Task call = route.Contains("chat") ? client.GameChatSnapshotAsync("dice", 0, default)
            : route.Contains("drops") ? client.GameDropsAsync(null, default) : client.GameAsync("dice");
        await Assert.ThrowsAsync<InvalidDataException>(() => call);
    }

    [Fact]
    public async Task GameATurnsAClientTimeoutIntoATimeoutException()
    {
        using var client = Client();
        // A TaskCanceledException wrapping a TimeoutException is the shape HttpClient uses for its
        // own timeout. It must surface as a TimeoutException that keeps the original as
        // InnerException.
        var failure = await Assert.ThrowsAsync<TimeoutException>(() =>
            client.RunGameActionAsync(_ => Task.FromException(new TaskCanceledException("timeout", new TimeoutException()))));
        Assert.IsType<TaskCanceledException>(failure.InnerException);
    }

    [Fact]
    public async Task GameADropsTheResultOfAnEarlierSession()
    {
        _portal.Replies["GET games/leaderboards"] = (HttpStatusCode.OK, "{}");
        using var client = Client();
        // The session changes and Drop is called while the action is still running, so its reply
        // must be discarded. ThrowsAsync demands exactly OperationCanceledException, not a
        // subclass such as TaskCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => client.RunGameActionAsync(async t =>
        {
            var reply = await client.LeaderboardsAsync(t);
            _store.Value = "session-2";
            client.Drop();
            return reply;
        }));
    }
}
