/*
 * Checks the games' WPF-free logic as GamesView joins it, against a stand-in portal: a round's
 * settlement, the Texas session (answered, lost and refused actions, the board's fallback), the
 * scratch session, the lobby's channel order and refresh cycle, the dice rule, a signup for an
 * exact round, and the game drops queue.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// The tests drive TexasSession, ScratchSession, GameSignupSession and several static helpers
/// through a real PortalClient whose HTTP handler is Portal. Each test scripts replies for the
/// routes it expects with On. A route it did not script makes the Replies lookup throw
/// KeyNotFoundException. Portal records each route and body, and Body returns the last payload sent
/// on a route. MemoryStore keeps saved values as JSON strings. Because each TexasSession and
/// GameSignupSession is given the test's one MemoryStore, a session created later sees what an
/// earlier session saved.
/// </summary>
public sealed class GameSessionTests
{
    /// <summary>
    /// Each route answers its replies in turn, the last one repeating: a JSON text (200), a
    /// (status, JSON) pair, or an exception the transport throws.
    /// </summary>
    sealed class Portal : HttpMessageHandler
    {
        public Dictionary<string, Queue<object>> Replies { get; } = [];
        public List<(string Route, string Body)> Requests { get; } = [];
        public void On(string route, params object[] replies) => Replies[route] = new(replies);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The route drops the portal prefix and keeps the query; for example, GET
            // /api/portal/games/texas?round=42 becomes "GET games/texas?round=42".
            var route = request.Method + " " + request.RequestUri!.PathAndQuery.Replace("/api/portal/", "");
            Requests.Add((route, request.Content is null ? "" : await request.Content.ReadAsStringAsync(token)));
            var queue = Replies[route];
            // The reply is dequeued while more than one remains, otherwise peeked. With two
            // replies, the first call gets the first reply and every later call gets the second.
            var (status, json) = (queue.Count > 1 ? queue.Dequeue() : queue.Peek()) switch
            {
                Exception error => throw error,
                (HttpStatusCode code, string text) => (code, text),
                var text => (HttpStatusCode.OK, (string)text),
            };
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    sealed class MemoryStore : IRedPacketRequestStore
    {
        readonly Dictionary<string, string> _values = [];
        /// <summary>
        /// A missing key, or JSON that deserializes to null, returns the fallback.
        /// </summary>
        public T Read<T>(string key, T fallback) => _values.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) ?? fallback : fallback;
        public void Save<T>(string key, T value) => _values[key] = JsonSerializer.Serialize(value);
    }

    readonly Portal _portal = new();
    readonly MemoryStore _store = new();
    /// <summary>
    /// Each client gets its own session store but shares _portal, so requests from every client in
    /// a test land in one log.
    /// </summary>
    PortalClient Client() => new(new MemorySessionStore("session-1"), new Uri("https://portal.example"), _portal);
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
    string Body(string route) => _portal.Requests.Last(request => request.Route == route).Body;
    const string Table = "{\"game\":{\"roundId\":42,\"phase\":\"flop\"}}";
    /// <summary>
    /// Card 5 has only cell 1 opened, with prize 300 and net 200; the other eight cells carry only
    /// their position.
    /// </summary>
    const string Card = "{\"scratch\":{\"cost\":100,\"card\":{\"id\":5,\"status\":\"open\",\"expiresAt\":1,\"cells\":[" +
        "{\"position\":1,\"opened\":true,\"prize\":300,\"net\":200},{\"position\":2},{\"position\":3},{\"position\":4},{\"position\":5}," +
        "{\"position\":6},{\"position\":7},{\"position\":8},{\"position\":9}]}}}";

    /// <summary>
    /// Round 7 still listed among the tables gives no settlement, even though the history holds it.
    /// A selfDelta yields the net summary, and a missing one yields the spectator summary.
    /// </summary>
    [Theory]
    [InlineData("{\"tables\":[{\"roundId\":7,\"phase\":\"flop\"}],\"history\":[{\"roundId\":7,\"selfDelta\":80}]}", null)]
    [InlineData("{\"history\":[{\"roundId\":7,\"winner\":\"星海\",\"selfDelta\":80}]}", "我的净结算 +80 银元")]
    [InlineData("{\"history\":[{\"roundId\":7,\"winner\":\"星海\"}]}", "未参与本局 · 观战结算")]
    public void SettlementIsReadOnlyForAFinishedRound(string game, string? summary) =>
        Assert.Equal(summary, GameSettlement.Read(Json(game), 7, "zhajinhua")?.Summary);

    [Fact]
    public async Task AnsweredTexasActionLeavesNothingPending()
    {
        _portal.On("POST games/texas/action", Table);
        using var client = Client();
        var texas = new TexasSession(client, 7, _store);
        var (state, ok) = await texas.SubmitAsync("call", 100, 42, default);
        Assert.True(ok);
        Assert.Equal(42, state.GetProperty("game").GetProperty("roundId").GetInt32());
        // The request key begins with "windows_" and follows the action, amount and round in the
        // body.
        Assert.StartsWith("{\"action\":\"call\",\"amount\":100,\"round\":42,\"requestKey\":\"windows_", Body("POST games/texas/action"));
        Assert.Null(texas.Pending(false));
    }

    [Fact]
    public async Task LostTexasReplyIsResentUnderItsKeyAndBlocksOtherActions()
    {
        _portal.On("POST games/texas/action", new HttpRequestException("connection reset"), Table);
        // After the lost reply, the session reads round 42 with this GET; that is where the
        // snapshot's "flop" phase comes from.
        _portal.On("GET games/texas?round=42", Table);
        using var client = Client();
        var texas = new TexasSession(client, 7, _store);
        var lost = await texas.SubmitAsync("raise", 200, 42, default);
        Assert.False(lost.Ok);
        Assert.Equal("flop", lost.Snapshot.GetProperty("game").GetProperty("phase").GetString());
        var pending = texas.Pending(false)!;
        Assert.Equal(("raise", 200L, 42L), (pending.Action, pending.Amount, pending.RoundId));
        Assert.Null(texas.Pending(true));
        // While an action is pending, a different one is refused before it is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => texas.SubmitAsync("fold", 0, 42, default));
        // A later session of the same account (as after a restart) resends it at its round.
        Assert.True((await new TexasSession(client, 7, _store).SubmitAsync("raise", 200, 43, default)).Ok);
        Assert.Contains($"\"round\":42,\"requestKey\":\"{pending.RequestKey}\"", Body("POST games/texas/action"));
        // The resend through the second session also clears what the first session reports,
        // because both read the shared store.
        Assert.Null(texas.Pending(false));
    }

    [Fact]
    public async Task RefusedTexasActionIsNotPending()
    {
        // A 409 is an answer, not a lost reply, so it surfaces as HttpRequestException carrying
        // the server's error text and leaves nothing pending.
        _portal.On("POST games/texas/action", (HttpStatusCode.Conflict, "{\"error\":\"不是你的回合\"}"));
        using var client = Client();
        var texas = new TexasSession(client, 7, _store);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => texas.SubmitAsync("check", 0, 42, default));
        Assert.Equal("不是你的回合", error.Message);
        Assert.Null(texas.Pending(false));
    }

    [Fact]
    public async Task TexasBoardFallsBackToItsLastRowsWhenAReadFails()
    {
        // The first read succeeds. Every later read gets the 503, which repeats as the last reply.
        _portal.On("GET games/texas/leaderboards?period=today", "{\"board\":[{\"displayName\":\"星海\",\"netChips\":900}]}",
            (HttpStatusCode.ServiceUnavailable, "{\"error\":\"维护中\"}"));
        using var client = Client();
        var texas = new TexasSession(client, 7, _store);
        var first = await texas.BoardAsync("today", default);
        var second = await texas.BoardAsync("today", default);
        Assert.Equal((1, ""), (first.Board.GetArrayLength(), first.Error));
        // The failed read has no Board, but Fallback still holds the rows from the first read, and
        // Error holds the server's text.
        Assert.Equal((JsonValueKind.Undefined, "星海", "维护中"), (second.Board.ValueKind, second.Fallback[0].GetProperty("displayName").GetString(), second.Error));
    }

    [Fact]
    public async Task ScratchActionAppliesTheAnswer()
    {
        _portal.On("POST games/scratch/action", Card);
        using var client = Client();
        var scratch = new ScratchSession(client);
        var changes = 0;
        scratch.Changed += () => changes++;
        await scratch.ActAsync("reveal", 1);
        // After the reveal, the card comes from the answer: id 5, net 200, reconciled, no longer
        // busy and no error.
        Assert.Equal((5L, 200L, true, false, (string?)null), (scratch.Snapshot!.Card!.Id, scratch.Snapshot.Card.Net, scratch.Reconciled, scratch.Busy, scratch.Error));
        Assert.True(changes > 0);
        Assert.StartsWith("{\"action\":\"reveal\",\"position\":1,\"requestKey\":\"windows_", Body("POST games/scratch/action"));
    }

    [Fact]
    public async Task FailedScratchActionReadsTheCardAgainAndKeepsItsKey()
    {
        _portal.On("POST games/scratch/action", (HttpStatusCode.BadGateway, "{\"error\":\"网关超时\"}"));
        // RefreshAsync takes the Card reply. Every later GET, including the re-read after the
        // failed action, gets the 502.
        _portal.On("GET games/scratch", Card, (HttpStatusCode.BadGateway, "{\"error\":\"网关超时\"}"));
        using var client = Client();
        var scratch = new ScratchSession(client);
        await scratch.RefreshAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => scratch.ActAsync("all", 0));
        var first = Body("POST games/scratch/action");
        // The re-read also failed, so the state is not reconciled and the error text comes from
        // that reply.
        Assert.Equal((false, "网关超时"), (scratch.Reconciled, scratch.Error));
        await Assert.ThrowsAsync<HttpRequestException>(() => scratch.ActAsync("all", 0));
        // The retry sends a byte-identical body, so the request key from the failed attempt was
        // kept.
        Assert.Equal(first, Body("POST games/scratch/action"));
    }

    /// <summary>
    /// A null saved order gives the default order. For a saved list, "bogus" and the second "dice"
    /// are dropped, and the missing kinds are appended in default order.
    /// </summary>
    [Theory]
    [InlineData(null, "zhajinhua,showhand,tenhalf,texas,horse,lucky,dice,scratch")]
    [InlineData("dice,bogus,zhajinhua,dice", "dice,zhajinhua,showhand,tenhalf,texas,horse,lucky,scratch")]
    public void LobbyOrderKeepsKnownKindsOnceAndAppendsTheRest(string? saved, string order) =>
        Assert.Equal(order, string.Join(",", GameMenuOrder.Normalize(saved?.Split(','))));

    [Fact]
    public async Task LobbyRefreshReportsEachKindWhileCurrent()
    {
        var ready = new List<string>();
        var failed = new List<string>();
        var current = true;
        // "lucky" faults and is reported as failed. "horse" is canceled and lands in neither list.
        // Only "dice" is reported ready.
        await GameLobbyRefresh.RunAsync(["dice", "lucky", "horse"], kind => kind switch
        {
            "lucky" => Task.FromException<JsonElement>(new HttpRequestException("down")),
            "horse" => Task.FromCanceled<JsonElement>(new CancellationToken(true)),
            _ => Task.FromResult(Json("{}")),
        }, () => current, (kind, _) => ready.Add(kind), (kind, _) => failed.Add(kind));
        Assert.Equal(["dice"], ready);
        Assert.Equal(["lucky"], failed);
        current = false;
        // With the current check returning false, no callback runs, so ready keeps its single
        // entry.
        await GameLobbyRefresh.RunAsync(["dice"], _ => Task.FromResult(Json("{}")), () => current, (kind, _) => ready.Add(kind), (kind, _) => failed.Add(kind));
        Assert.Single(ready);
    }

    [Fact]
    public void LobbyPollFetchesTheTableKindsAndEveryKindAtMostOnceAMinute()
    {
        var last = default(DateTime);
        var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var kinds = GameMenuOrder.Default;
        // With last at its default, the first cycle is deep, covers every kind and moves last to
        // start.
        var first = GameLobbyRefresh.Cycle(kinds, ref last, start);
        Assert.Equal((kinds.Length, true, start), (first.Kinds.Length, first.Deep, last));
        // 45 seconds after the last deep cycle, only the four table kinds are fetched and last is
        // not moved.
        var quick = GameLobbyRefresh.Cycle(kinds, ref last, start.AddSeconds(45));
        Assert.Equal(("zhajinhua,showhand,tenhalf,texas", false), (string.Join(",", quick.Kinds), quick.Deep));
        // 61 seconds after the last deep cycle, the cycle is deep again and last moves to the new
        // time.
        Assert.True(GameLobbyRefresh.Cycle(kinds, ref last, start.AddSeconds(61)).Deep);
        Assert.Equal(start.AddSeconds(61), last);
    }

    [Fact]
    public void DiceSendsOutcomeCodesAtLeast30AndAtMost1000Rounds()
    {
        Assert.Equal("small,big,triple,straight", string.Join(",", new[] { "小", "大", "豹子", "顺子" }.Select(GameDice.Code)));
        // Leading whitespace is accepted, so " 30" reads as 30; 29 is below the minimum and
        // throws.
        Assert.Equal(30, GameDice.Amount(" 30"));
        Assert.Throws<InvalidOperationException>(() => GameDice.Amount("29"));
        Assert.Equal(1000, GameDice.Rounds("1000"));
        Assert.Throws<InvalidOperationException>(() => GameDice.Rounds("1001"));
    }

    [Fact]
    public async Task SignupJoinsTheExactRoundAndConfirmsIt()
    {
        const string open = "{\"game\":{\"roundId\":9,\"active\":true,\"ante\":200,\"actions\":[\"join\"]}}";
        // The first read offers a join with an ante of 200, and the second read confirms the join.
        _portal.On("GET games/zhajinhua?round=9", open, "{\"game\":{\"roundId\":9,\"active\":true,\"self\":{\"joined\":true}}}");
        _portal.On("POST games/zhajinhua/action", "{}");
        using var client = Client();
        var signup = new GameSignupSession(client, 7, new GameSignupNotice("zhajinhua", 9, long.MaxValue, 100), () => true, () => 0, _store);
        await signup.JoinAsync(default);
        // The join amount sent is the round's ante of 200.
        Assert.Contains("\"action\":\"join\",\"amount\":200,\"round\":9,", Body("POST games/zhajinhua/action"));
        Assert.EndsWith("\"exactRound\":true}", Body("POST games/zhajinhua/action"));
        Assert.True(signup.Target.Joined(signup.Root));
    }

    [Theory]
    [InlineData("texas", 0L, "报名结果待确认，请重试原操作。")]
    [InlineData("tenhalf", 600L, "报名金额须为正整数，且不得超过本局下注上限。")]
    public async Task SignupThatCannotBeConfirmedFails(string kind, long stake, string message)
    {
        // Both rounds offer a join with an amount of 500, and every POST fails in transport.
        var open = "{\"game\":{\"roundId\":5,\"active\":true,\"amount\":500,\"actions\":[\"join\"]}}";
        _portal.On($"GET games/{kind}", open);
        _portal.On($"GET games/{kind}?round=5", open);
        _portal.On($"POST games/{kind}/action", new HttpRequestException("connection reset"));
        using var client = Client();
        var signup = new GameSignupSession(client, 7, new GameSignupNotice(kind, 5, long.MaxValue, 0), () => true, () => 0, _store);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => signup.JoinAsync(default, stake));
        Assert.Equal(message, error.Message);
        // Texas with stake 0 sends the join, loses the reply and cannot confirm it. Tenhalf with a
        // stake of 600, above the round's 500, is refused before any POST.
        Assert.Equal(kind == "texas", _portal.Requests.Any(request => request.Route.StartsWith("POST")));
    }

    [Fact]
    public void DropQueueStartsAtTheFirstBatchAndOffersEachRecentDropOnce()
    {
        var drops = new GameDropQueue();
        drops.Reset(7);
        // The first batch only sets the starting point, so drop 3 is never offered.
        drops.Receive([new(3, 50, 1_000, "旧")], 1_000);
        // Drop 3 repeats from the first batch, and drops 4 and 5 carry a zero in their second or
        // third field; of this batch, only drop 6 comes out.
        drops.Receive([new(3, 50, 60_000, "旧"), new(4, 0, 60_000, "零"), new(5, 80, 0, "过期"), new(6, 88, 60_000, "刮刮卡")], 60_000);
        var next = drops.Next(60_000)!;
        Assert.Equal((6L, "刮刮卡"), (next.Id, next.Message));
        // Each drop is offered once, so a second Next at the same time yields null.
        Assert.Null(drops.Next(60_000));
    }
}
