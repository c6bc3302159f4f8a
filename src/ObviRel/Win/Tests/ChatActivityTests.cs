/*
 * The rules under the chat's secretary, lottery and red-packet windows. The secretary session
 * merges snapshots on the server's clock, offers a claim or vote only on the running round or
 * chapter, and keeps an unsettled operation on disk until the portal settles it under the same
 * key. The create form's validation refuses what the portal would; a lottery receipt settles the
 * pending join; a pending red-packet command blocks other commands until it is answered.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets a fresh Secretary and its own
/// temporary folder, and Dispose deletes that folder with whatever pending operation the sessions
/// saved in it.
/// </summary>
public sealed class ChatActivityTests : IDisposable
{
    /// <summary>
    /// Records the revision of each snapshot request and each submitted operation, and answers from
    /// the Snapshot, Submit and Archive delegates that a test may swap. The methods are not async,
    /// so a throwing delegate throws at the call itself rather than returning a faulted task.
    /// </summary>
    sealed class Secretary : ISecretaryService
    {
        public readonly List<long?> Revisions = [];
        public readonly List<SecretaryOperation> Sent = [];
        public Func<JsonElement> Snapshot = () => J("{}");
        public Func<JsonElement> Submit = () => J("{}");
        /// <summary>
        /// By default the archive echoes the life id it was asked for, so it matches the life it
        /// was loaded for.
        /// </summary>
        public Func<string, Task<JsonElement>> Archive = id => Task.FromResult(J($$"""{"lifeId":"{{id}}"}"""));
        public Task<JsonElement> SecretarySnapshotAsync(long? revision, CancellationToken token) { Revisions.Add(revision); return Task.FromResult(Snapshot()); }
        public Task<JsonElement> SecretarySubmitAsync(SecretaryOperation operation, CancellationToken token) { Sent.Add(operation); return Task.FromResult(Submit()); }
        public Task<JsonElement> SecretaryArchiveAsync(string lifeId, CancellationToken token) => Archive(lifeId);
    }

    /// <summary>
    /// Now is fixed at 1,000,000 ms after the Unix epoch. An expiresAtMs of 1060000 is therefore 60
    /// seconds ahead, while 1000000 is already due.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => DateTimeOffset.FromUnixTimeMilliseconds(1_000_000);
    }

    /// <summary>
    /// Each request is keyed as its method plus the path and query after "/api/portal/", for
    /// example "GET lottery/list?kind=visible&amp;cursor=0&amp;requestKey=k1". The answer delegate
    /// picks the status and JSON body from that key.
    /// </summary>
    sealed class Portal(Func<string, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        public readonly List<(string Route, string Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var route = request.Method.Method + " " + request.RequestUri!.PathAndQuery["/api/portal/".Length..];
            // A request without content is recorded with an empty body, so body assertions never
            // meet null.
            Requests.Add((route, request.Content is null ? "" : await request.Content.ReadAsStringAsync(token)));
            var (status, body) = answer(route);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    sealed class Store : IRedPacketRequestStore
    {
        readonly Dictionary<string, object?> _values = [];
        /// <summary>
        /// The stored object is cast straight back to T, so a key must be read with the type it was
        /// saved under. An absent key gives the fallback.
        /// </summary>
        public T Read<T>(string key, T fallback) => _values.TryGetValue(key, out var value) ? (T)value! : fallback;
        public void Save<T>(string key, T value) => _values[key] = value;
    }

    /// <summary>
    /// An active round r1 with two shares left, claimable, and expiring 60 seconds after the fixed
    /// clock. The claim theory changes one field at a time to close it.
    /// </summary>
    const string Running = """{"roundId":"r1","status":"active","remainingCount":2,"expiresAtMs":1060000,"canClaim":true}""";
    readonly Secretary _secretary = new();
    /// <summary>
    /// Every session a test builds uses this folder, so a second session reads the pending
    /// operation the first one saved, which is how a restart is simulated here.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "secretary-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();
    /// <summary>
    /// Each call builds a new session over the same secretary, folder and clock.
    /// </summary>
    SecretaryActivitySession Session() => new(_secretary, "portal.example", 5, _folder, new Clock());
    /// <summary>
    /// Every request of the PortalClient goes through the given Portal handler, under the token
    /// "tok".
    /// </summary>
    static PortalClient Client(Portal portal) => new(new MemorySessionStore("tok"), new Uri("https://portal.example"), portal);

    [Fact]
    public async Task SnapshotsMergeByRevisionOnTheServerClock()
    {
        // The snapshot carries serverTimeMs, so Now reads 1000500 from the server rather than
        // 1000000 from the local clock.
        _secretary.Snapshot = () => J("""{"serverTimeMs":1000500,"revision":4,"life":{"lifeId":"L1"},"cici":""" + Running + "}");
        var session = Session();
        await session.RefreshAsync();
        Assert.Equal(1000500, session.Now);
        // This snapshot names only cici. The life from the first snapshot must survive the merge,
        // and the previous drop r1 moves to LastDrop.
        _secretary.Snapshot = () => J("""{"revision":5,"cici":{"roundId":"r2"}}""");
        await session.RefreshAsync();
        // The first refresh asks without a revision; the second passes revision 4 taken from the
        // first answer.
        Assert.Equal(new long?[] { null, 4 }, _secretary.Revisions);
        Assert.Equal(("r2", "r1", "L1"), (session.Drop.Text("roundId"), session.LastDrop.Text("roundId"), session.Life.Text("lifeId")));
    }

    [Fact]
    public async Task ARefreshFailureShowsUntilTheNextSuccess()
    {
        var session = Session();
        // The session keeps the exception text after its own prefix, and the next successful
        // refresh clears Message to "".
        _secretary.Snapshot = () => throw new HttpRequestException("断线");
        await session.RefreshAsync();
        Assert.Equal("小秘状态刷新失败：断线", session.Message);
        _secretary.Snapshot = () => J("{}");
        await session.RefreshAsync();
        Assert.Equal("", session.Message);
    }

    [Fact]
    public async Task AnUnsettledClaimSurvivesARestartAndIsConfirmedUnderItsKey()
    {
        var session = Session();
        // Accept takes a snapshot directly, without asking the secretary.
        session.Accept(J("""{"cici":""" + Running + "}"));
        var choice = J("""{"id":"3"}""");
        // A 504 leaves it unknown whether the claim happened, so the operation stays pending and
        // the message asks the member to check.
        _secretary.Submit = () => throw new HttpRequestException("网关超时", null, HttpStatusCode.GatewayTimeout);
        await session.ClaimAsync(session.Drop, choice);
        Assert.Equal("结果未确认，请查询：网关超时", session.Message);

        // The new session over the same folder reloads the pending claim: kind claim, round r1,
        // choice 3.
        var restarted = Session();
        restarted.Accept(J("""{"cici":""" + Running + "}"));
        Assert.Equal(("claim", "r1", "3"), (restarted.Pending?.Kind, restarted.Pending?.ActivityId, restarted.Pending?.ChoiceId));
        // While the claim is unsettled, the same share cannot be claimed a second time.
        Assert.False(restarted.CanClaim(restarted.Drop, choice));
        var wallet = 0;
        restarted.WalletChanged += () => wallet++;
        _secretary.Submit = () => J("""{"message":"领到 5 银元"}""");
        // Confirming resends the saved operation, and the next assertion checks that it kept the
        // first request key, so the portal can match it to the first attempt.
        await restarted.ConfirmAsync();
        Assert.Equal(_secretary.Sent[0].RequestKey, _secretary.Sent[1].RequestKey);
        // A plain answer settles the claim: Pending is cleared, the portal's message is shown, and
        // WalletChanged fires exactly once.
        Assert.Equal((null, "领到 5 银元", 1), (restarted.Pending, restarted.Message, wallet));
        Assert.True(restarted.CanClaim(restarted.Drop, choice));
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, false)]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.OK, true)]
    public async Task OnlyARefusalOrAnAnswerSettlesTheOperation(HttpStatusCode status, bool kept)
    {
        var session = Session();
        session.Accept(J("""{"cici":""" + Running + "}"));
        // A 400 refusal drops the operation. A 429, or a 200 whose code is "processing", keeps it
        // pending. Busy is false afterwards in every case.
        _secretary.Submit = () => status == HttpStatusCode.OK ? J("""{"code":"processing"}""") : throw new HttpRequestException("拒绝", null, status);
        await session.ClaimAsync(session.Drop, J("""{"id":"1"}"""));
        Assert.Equal((kept, false), (session.Pending is not null, session.Busy));
        // A fresh session over the same folder sees the same outcome, which proves a kept
        // operation was written to disk.
        Assert.Equal(kept, Session().Pending is not null);
    }

    /// <summary>
    /// Apart from the first row, each row breaks one condition: the status is ended, no shares
    /// remain, expiry equals the clock's now, canClaim is false, the shown round is r0 instead of
    /// the running r1, or the choice is already claimed.
    /// </summary>
    [Theory]
    [InlineData(Running, "r1", false, true)]
    [InlineData("""{"roundId":"r1","status":"ended","remainingCount":2,"expiresAtMs":1060000,"canClaim":true}""", "r1", false, false)]
    [InlineData("""{"roundId":"r1","status":"active","remainingCount":0,"expiresAtMs":1060000,"canClaim":true}""", "r1", false, false)]
    [InlineData("""{"roundId":"r1","status":"active","remainingCount":2,"expiresAtMs":1000000,"canClaim":true}""", "r1", false, false)]
    [InlineData("""{"roundId":"r1","status":"active","remainingCount":2,"expiresAtMs":1060000,"canClaim":false}""", "r1", false, false)]
    [InlineData(Running, "r0", false, false)]
    [InlineData(Running, "r1", true, false)]
    public void AShareIsClaimableOnlyFromTheRunningRound(string drop, string shown, bool claimed, bool open)
    {
        var session = Session();
        session.Accept(J("""{"cici":""" + drop + "}"));
        // The shown drop carries only its roundId, so every other condition is read from the
        // accepted running drop.
        Assert.Equal(open, session.CanClaim(J($$"""{"roundId":"{{shown}}"}"""), J($$"""{"id":"1","claimed":{{(claimed ? "true" : "false")}}}""")));
    }

    /// <summary>
    /// The rows are, in order: an open, unvoted chapter s1; a running session s2 that differs from
    /// the shown s1; a chapter that already has myVote; and one whose expiry of 999999 lies before
    /// now (1000000).
    /// </summary>
    [Theory]
    [InlineData("""{"lifeId":"L1","sessionId":"s1","status":"voting","canVote":true,"expiresAtMs":1060000}""", true)]
    [InlineData("""{"lifeId":"L1","sessionId":"s2","status":"voting","canVote":true,"expiresAtMs":1060000}""", false)]
    [InlineData("""{"lifeId":"L1","sessionId":"s1","status":"voting","canVote":true,"expiresAtMs":1060000,"myVote":"career"}""", false)]
    [InlineData("""{"lifeId":"L1","sessionId":"s1","status":"voting","canVote":true,"expiresAtMs":999999}""", false)]
    public async Task AVoteGoesOnlyToTheOpenChapterNotYetVoted(string current, bool open)
    {
        var session = Session();
        session.Accept(J("""{"life":""" + current + "}"));
        var shown = J("""{"lifeId":"L1","sessionId":"s1"}""");
        // A closed chapter sends nothing. An open one sends a vote operation for life L1, session
        // s1 and choice family, under a key the session generated.
        await session.VoteAsync(shown, J("""{"id":"family"}"""));
        Assert.Equal(open ? 1 : 0, _secretary.Sent.Count);
        if (open) Assert.Equal(new SecretaryOperation("vote", "L1", "s1", "family", _secretary.Sent[0].RequestKey), _secretary.Sent[0]);
    }

    [Fact]
    public async Task OnlyTheCurrentLifesArchiveIsKept()
    {
        var session = Session();
        session.Accept(J("""{"life":{"lifeId":"L1"}}"""));
        _secretary.Archive = _ => Task.FromResult(J("""{"lifeId":"L1","totalCount":9}"""));
        // The archive is kept because its lifeId matches the current life L1.
        await session.LoadArchiveAsync(session.Life);
        Assert.Equal(9, session.Archive.Number("totalCount"));
        // The second load is held open while the current life changes to L2. Its late L1 result
        // must be dropped, and no archive remains afterwards.
        var late = new TaskCompletionSource<JsonElement>();
        _secretary.Archive = _ => late.Task;
        var load = session.LoadArchiveAsync(session.Life);
        session.Accept(J("""{"life":{"lifeId":"L2"}}"""));
        late.SetResult(J("""{"lifeId":"L1","totalCount":9}"""));
        await load;
        Assert.Equal(JsonValueKind.Undefined, session.Archive.ValueKind);
    }

    /// <summary>
    /// Builds a valid create form, then replaces each top-level key named in change. A nested
    /// object such as conditions is replaced whole rather than merged. DeepClone is needed because
    /// a JsonNode can belong to only one parent.
    /// </summary>
    static JsonElement Form(string change)
    {
        var form = JsonNode.Parse("""
            {"title":"周末抽奖","prizes":[{"type":"silver","name":"银元","count":"2","amount":"100"}],"keyword":"","mode":"conditions",
             "byCount":true,"target":"10","byTime":false,"deadline":"","schedule":false,"publishAt":"","minimum":"1","claimDays":"7",
             "funding":"personal","conditions":{"activeDays":"0","messages":"","memberDays":"0","allow":""}}
            """)!.AsObject();
        foreach (var (key, value) in JsonNode.Parse(change)!.AsObject().ToArray()) form[key] = value?.DeepClone();
        return JsonSerializer.SerializeToElement(form);
    }

    /// <summary>
    /// In manual mode an unreadable target is not checked. A deadline two minutes after the read
    /// time passes, while one equal to it fails. Keywords starting with a full-width slash are
    /// refused as "/". Code lists count as duplicates once blank lines are skipped and spaces are
    /// trimmed ("A" twice). 30 plus 21 prizes exceeds 50.
    /// </summary>
    [Theory]
    [InlineData("{}", null)]
    [InlineData("""{"mode":"manual","target":"x","byCount":false}""", null)]
    [InlineData("""{"byTime":true,"deadline":"2023-11-15T14:15","byCount":false}""", null)]
    [InlineData("""{"byTime":true,"deadline":"2023-11-15T14:13","byCount":false}""", "报名时间至少 1 分钟，最长 30 天。")]
    [InlineData("""{"byCount":false}""", "条件开奖至少启用人数或时间条件。")]
    [InlineData("""{"target":"5","minimum":"8"}""", "达标人数不能低于最低有效人数。")]
    [InlineData("""{"keyword":"／抽奖"}""", "关键词不能以 / 开头。")]
    [InlineData("""{"funding":"treasury"}""", "仅管理员可使用国库资金。")]
    [InlineData("""{"prizes":[{"type":"code","name":"券","count":"2","instructions":"私信","codes":"A\n\n A"}]}""", "同场抽奖的兑换码不能重复。")]
    [InlineData("""{"prizes":[{"type":"silver","name":"银元","count":"30","amount":"1"},{"type":"physical","name":"杯","count":"21","instructions":"邮寄"}]}""", "奖品总数最多 50 份。")]
    [InlineData("""{"conditions":{"activeDays":"3","messages":""}}""", "有效发言条数须为 1–365 的整数。")]
    [InlineData("""{"conditions":{"allow":"telegram:12，obvirel:0"}}""", "名单使用 telegram:编号 或 obvirel:编号，最多 200 个。")]
    public void TheCreateFormIsCheckedBeforeItIsSent(string change, string? failure)
    {
        // 1700028780000 ms is 2023-11-15T14:13 in Beijing time (UTC+8), the time the form is read in.
        var error = Record.Exception(() => LotteryFormValidation.Validate(Form(change), false, 1_700_028_780_000));
        // A valid form throws nothing, so error is null and matches the null row.
        Assert.Equal(failure, error?.Message);
    }

    [Fact]
    public async Task AReceiptSettlesThePendingJoin()
    {
        // The list answer carries a settled receipt (done, with an error) next to the items.
        var portal = new Portal(_ => (HttpStatusCode.OK, """{"items":[{"id":3,"status":"published"}],"receipt":{"done":true,"error":"名额已满"}}"""));
        // The store starts holding a saved pending join on lottery 3 under key k1.
        var store = new MemorySessionStore(JsonSerializer.Serialize(new LotteryPending(3, "join", "k1")));
        var session = new LotterySession(Client(portal), 5, () => true, store);
        await session.RefreshAsync();
        // The refresh makes exactly one request, and it carries the pending key so the portal can
        // return that join's receipt.
        Assert.Equal("GET lottery/list?kind=visible&cursor=0&requestKey=k1", portal.Requests.Single().Route);
        // The receipt clears Pending and the stored value, shows its error as the message, and the
        // list still loads item 3.
        Assert.Equal((null, (string?)null, "名额已满", 3L), (session.Pending, store.Value, session.Message, session.Items.Single().Id));
    }

    /// <summary>
    /// Refused: a missing count, a zero amount, a zero count and an oversized amount. The command
    /// word matches in any case, and the lines after the first become the title with their line
    /// break kept.
    /// </summary>
    [Theory]
    [InlineData("/red 10", false)]
    [InlineData("/red 0 5", false)]
    [InlineData("/red 10 0", false)]
    [InlineData("/red 9007199254740992 1", false)]
    [InlineData("/RED 10 2\n新年\n快乐", true)]
    public void ARedPacketCommandNeedsAnAmountAndACount(string text, bool valid)
    {
        Assert.True(RedPacketCommand.IsCommand(text));
        RedPacketCommand? command = null;
        // Parse throws on invalid text, so a null exception means the command was accepted.
        Assert.Equal(valid, Record.Exception(() => command = RedPacketCommand.Parse(text, "k")) is null);
        if (valid) Assert.Equal((10L, 2, "新年\n快乐"), (command!.Amount, command.Count, command.Title));
    }

    [Fact]
    public async Task APendingRedPacketBlocksOtherCommandsUntilAnswered()
    {
        // The portal answers in this order: processing, then ok with a message, then plain ok.
        var answers = new Queue<string>(["""{"code":"processing"}""", """{"code":"ok","message":"已发出"}""", """{"code":"ok"}"""]);
        var portal = new Portal(_ => (HttpStatusCode.OK, answers.Dequeue()));
        var requests = new RedPacketRequests(Client(portal), 11, new Store());
        Assert.Equal("processing", (await requests.CreateAsync("/red 100 2", "k1")).Code);
        // A different command is refused while k1 is pending. No request is sent, because the next
        // answer received is still the second one in the queue.
        await Assert.ThrowsAsync<InvalidOperationException>(() => requests.CreateAsync("/red 5 1", "k2"));
        // Resending the same command, even with surrounding spaces, goes out under the original
        // key k1 rather than k3, as the check over every request body confirms.
        Assert.Equal("已发出", (await requests.CreateAsync(" /red 100 2 ", "k3")).Message);
        Assert.All(portal.Requests, request => Assert.Equal("k1", JsonDocument.Parse(request.Body).RootElement.Text("requestKey")));
        // Once the pending command is answered, a new command is sent under its own key, k4.
        await requests.CreateAsync("/red 5 1", "k4");
        Assert.Equal("k4", JsonDocument.Parse(portal.Requests[^1].Body).RootElement.Text("requestKey"));
    }
}
