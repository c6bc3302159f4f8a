/*
 * Puts a stand-in portal behind PortalClient and checks the chat area: each call sends the request
 * the portal expects (method, path, body, bearer token) and its reply lands in the chat models.
 * Then the rules the chat rests on: an upload id that can't form a media marker is refused, bad
 * catalog entries and message rows are dropped, and a red-packet failure reaches the caller with
 * its status while RedPacketRequests forgets the claim key only on a final answer.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class PortalChatTests
{
    /// <summary>
    /// In-memory IRedPacketRequestStore. Read casts the stored object to T, so a key must be read
    /// back as the type it was saved with. A key that was never saved returns the fallback.
    /// </summary>
    private sealed class RequestStore : IRedPacketRequestStore
    {
        public readonly Dictionary<string, object?> Values = [];
        public T Read<T>(string key, T fallback) => Values.TryGetValue(key, out var value) ? (T)value! : fallback;
        public void Save<T>(string key, T value) => Values[key] = value;
    }

    private sealed class FakePortal : HttpMessageHandler
    {
        public readonly Dictionary<string, (HttpStatusCode Status, string Body)> Replies = [];
        public readonly List<(string Route, string Body, string? Auth)> Requests = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var route = request.Method.Method + " " + request.RequestUri!.PathAndQuery["/api/portal/".Length..];
            // Auth keeps the whole header text, scheme included, so the tests compare against
            // "Bearer tok".
            Requests.Add((route, request.Content is null ? "" : await request.Content.ReadAsStringAsync(token), request.Headers.Authorization?.ToString()));
            var (status, body) = Replies.TryGetValue(route, out var reply) ? reply : (HttpStatusCode.NotFound, "{\"error\":\"no route\"}");
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private readonly FakePortal _portal = new();
    /// <summary>
    /// Each test builds one client over the shared _portal with session token "tok". Requests
    /// therefore holds exactly that test's calls, in order.
    /// </summary>
    private PortalClient Client() => new(new MemorySessionStore("tok"), new Uri("https://portal.example"), _portal);
    private void Answer(string route, string body, HttpStatusCode status = HttpStatusCode.OK) => _portal.Replies[route] = (status, body);
    /// <summary>
    /// Single() throws unless exactly one request was made, so reading SentBody also checks that
    /// the call did not retry or send extra requests.
    /// </summary>
    private JsonElement SentBody => JsonDocument.Parse(_portal.Requests.Single().Body).RootElement;

    [Fact]
    public async Task ChatPollReadsMessagesRepliesCardsAndDrop()
    {
        // The row with id 0 must be dropped. The reply has no lastMessageId field, so the
        // snapshot's LastMessageId is expected to come out as 122, the last kept row, and
        // RefreshedAtMs must come from serverTimeMs.
        Answer("GET chat?after=120&latest=1", """
            {"selfNickname":"Me","serverTimeMs":1700000000000,
             "randomDrop":{"eventKey":"d1","amount":50,"bonusAmount":5,"message":"抢"},
             "messages":[{"id":0,"text":"no id"},
               {"id":121,"nickname":"Ann","text":"hello","createdAtMs":1700000000000,"likeCount":3,"likedByMe":true,
                "reply":{"id":120,"nickname":"Me","text":"ping","isSelf":true}},
               {"id":122,"kind":"lottery_notice","lottery":{"id":7,"posterUrl":"https://p.example/7.png"},
                "roomType":"game","gameKind":"texas","roundId":9}]}
            """);
        using var client = Client();
        var snapshot = await client.GetChatAsync(120, CancellationToken.None, true);

        Assert.Equal("Bearer tok", _portal.Requests.Single().Auth);
        Assert.Equal([121L, 122L], snapshot.Messages.Select(m => m.Id));
        Assert.Equal(("Me", 122L, 1700000000000L), (snapshot.SelfNickname, snapshot.LastMessageId, snapshot.RefreshedAtMs));
        Assert.Equal(new ChatRandomDrop("d1", 50, 5, "抢"), snapshot.RandomDrop);
        var ann = snapshot.Messages[0];
        // ReplyText joins the quoted nickname and text with a full-width colon ("Me：ping"), while
        // ReplyBody keeps the text alone.
        Assert.Equal(("Me：ping", "ping", 120L, (bool?)true), (ann.ReplyText, ann.ReplyBody, ann.ReplyId, ann.ReplyIsSelf));
        Assert.Equal((3L, true, DateTimeOffset.FromUnixTimeMilliseconds(1700000000000)), (ann.LikeCount, ann.LikedByMe, ann.CreatedAt));
        var lottery = snapshot.Messages[1];
        // The lottery row has no reply object, so ReplyIsSelf must be null rather than false.
        Assert.Equal((7L, "game", "texas", 9L, (bool?)null), (lottery.DisplayLottery?.Id, lottery.RoomType, lottery.GameKind, lottery.RoundId, lottery.ReplyIsSelf));
    }

    [Fact]
    public async Task SendingPostsRouteReplyAndRequestKey()
    {
        Answer("POST chat/messages", """{"lastMessageId":130,"messages":[{"id":130,"text":"hi","isSelf":true,"roomType":"game","gameKind":"texas","roundId":9,"reply":{"id":121}}]}""");
        using var client = Client();
        // GameChatRoute("texas", 9, true) must be sent as roomType "game" with gameKind and
        // roundId. The reply id 121 and request key "windows_k" must pass through unchanged.
        var snapshot = await client.SendChatAsync("hi", new GameChatRoute("texas", 9, true), 121, "windows_k", CancellationToken.None);

        var body = SentBody;
        Assert.Equal(("hi", "game", "texas", 9L, 121L, "windows_k"),
            (body.Text("text"), body.Text("roomType"), body.Text("gameKind"), body.Number("roundId"), body.Number("replyId"), body.Text("requestKey")));
        Assert.Equal((130L, 121L, true), (snapshot.LastMessageId, snapshot.Messages.Single().ReplyId, snapshot.Messages.Single().IsSelf));
    }

    [Fact]
    public async Task LikeReturnsTheNewCountAndState()
    {
        Answer("POST chat/messages/121/like", """{"likeCount":2,"likedByMe":false}""");
        using var client = Client();
        var reaction = await client.LikeChatAsync(121, false, CancellationToken.None);

        // Flag's fallback here is true, so this assertion passes only if the body explicitly
        // carries liked:false. A missing field would read as true and fail.
        Assert.False(SentBody.Flag("liked", true));
        Assert.Equal(new ChatReaction(2, false), reaction);
    }

    [Fact]
    public async Task CommandsKeepOnlySlashCommands()
    {
        // The empty command and "red" (no leading slash, no description) are both expected to be
        // filtered out, leaving only "/lottery".
        Answer("GET chat/commands", """{"commands":[{"command":"/lottery","description":"抽奖"},{"command":"","description":"x"},{"command":"red"}]}""");
        using var client = Client();
        Assert.Equal([new ChatCommand("/lottery", "抽奖")], await client.ChatCommandsAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("""{"id":"abc_1"}""", "[media:image:abc_1]")]
    [InlineData("""{"id":"../etc"}""", null)]
    [InlineData("{}", null)]
    public async Task UploadedPictureComesBackAsAMarker(string reply, string? marker)
    {
        Answer("POST chat/images", reply);
        using var client = Client();
        // The four bytes are the start of the PNG signature. The task is started before any
        // assertion, so the upload is sent in every case, including the failing ones.
        var upload = client.UploadChatImageAsync([0x89, 0x50, 0x4e, 0x47], CancellationToken.None);

        if (marker is null) await Assert.ThrowsAsync<InvalidDataException>(() => upload);
        else Assert.Equal(marker, await upload);
        // Even when the reply is refused there is exactly one request, and its multipart body must
        // name the part "file" with type image/png.
        var sent = _portal.Requests.Single().Body;
        Assert.Contains("name=file", sent);
        Assert.Contains("image/png", sent);
    }

    [Fact]
    public async Task CatalogDropsEntriesThatAreNotMedia()
    {
        // "video" is not an accepted type and "a b" contains a space. Only the sticker entry
        // survives.
        Answer("GET chat/media", """{"items":[{"id":"cat","type":"sticker"},{"id":"x","type":"video"},{"id":"a b","type":"gif"}]}""");
        using var client = Client();
        Assert.Equal([new ChatMedia("cat", "sticker")], await client.ChatMediaCatalogAsync());
    }

    [Theory]
    [InlineData(0, "GET chat/red-packets")]
    [InlineData(5, "GET chat/red-packets/5")]
    public async Task RedPacketsListOrReadOne(long id, string route)
    {
        Answer(route, """
            {"serverTimeMs":1000,"packets":[{"id":5,"title":"恭喜","totalAmount":100,"remainingCount":2,"active":true,"expiresAtMs":2000}],
             "packet":{"id":5,"myAmount":30,"claims":[{"label":"Ann","amount":30}]}}
            """);
        using var client = Client();
        var response = await client.RedPacketsAsync(id);

        Assert.Equal(1000L, response.ServerTimeMs);
        // serverTimeMs is 1000, the packet is active with 2 remaining and expires at 2000, so at
        // time 1500 it must count as visible.
        Assert.True(response.Packets.Single().Visible(1500));
        Assert.Equal((30L, new RedPacketClaim("Ann", 30)), (response.Packet?.MyAmount, response.Packet?.Claims.Single()));
    }

    [Fact]
    public async Task CreatingARedPacketSendsTheCommand()
    {
        Answer("POST chat/red-packets", """{"code":"processing","message":"处理中"}""");
        using var client = Client();
        // Parse splits "/red 1000 5 恭喜发财" into amount 1000, count 5 and the title, and carries
        // "k1" as the request key. A "processing" code comes back as a normal response, not as an
        // exception.
        var response = await client.CreateRedPacketAsync(RedPacketCommand.Parse("/red 1000 5 恭喜发财", "k1"));

        var body = SentBody;
        Assert.Equal((1000L, 5L, "恭喜发财", "k1"), (body.Number("amount"), body.Number("count"), body.Text("title"), body.Text("requestKey")));
        Assert.Equal(("processing", "处理中"), (response.Code, response.Message));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true)]
    [InlineData(HttpStatusCode.BadRequest, true)]
    [InlineData(HttpStatusCode.Forbidden, true)]
    [InlineData(HttpStatusCode.NotFound, true)]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.Conflict, false)]
    public async Task ClaimKeyIsForgottenOnlyOnAFinalAnswer(HttpStatusCode status, bool forgotten)
    {
        Answer("POST chat/red-packets/5/claim", status == HttpStatusCode.OK ? """{"code":"ok","amount":30}""" : """{"error":"不可领取"}""", status);
        using var client = Client();
        var store = new RequestStore();
        // The store key is built from the portal host, the constructor's 7 and packet id 5:
        // "red.portal.example.7.claim.5".
        var claim = new RedPacketRequests(client, 7, store).ClaimAsync(5);

        if (status == HttpStatusCode.OK) Assert.Equal(("ok", 30L), ((await claim).Code, (await claim).Amount));
        else Assert.Equal(status, (await Assert.ThrowsAsync<HttpRequestException>(() => claim)).StatusCode);
        var key = SentBody.Text("requestKey");
        Assert.Equal(32, key.Length);
        // The fallback "?" tells "never saved" apart from "saved empty". A forgotten key reads as
        // "" because it was overwritten with an empty string, while a kept key still equals the
        // one that was sent.
        Assert.Equal(forgotten ? "" : key, store.Read("red.portal.example.7.claim.5", "?"));
    }

    [Fact]
    public async Task SecretaryCallsReachTheirEndpoints()
    {
        Answer("GET secretary?revision=3", """{"revision":4}""");
        Answer("POST secretary/operations", """{"ok":true}""");
        // The archive id "life 1" must be escaped into the path as life%201.
        Answer("GET secretary/archive/life%201", """{"lifeId":"life 1","totalCount":2}""");
        using var client = Client();
        // These calls go through the ISecretaryService interface that PortalClient implements.
        ISecretaryService secretary = client;

        Assert.Equal(4, (await secretary.SecretarySnapshotAsync(3, CancellationToken.None)).Number("revision"));
        Assert.True((await secretary.SecretarySubmitAsync(new SecretaryOperation("vote", "a1", "s1", "c2", "k9"), CancellationToken.None)).Flag("ok"));
        Assert.Equal("life 1", (await secretary.SecretaryArchiveAsync("life 1", CancellationToken.None)).Text("lifeId"));
        // Requests[1] is the submit, because the calls run in the order snapshot, submit, archive.
        var vote = JsonDocument.Parse(_portal.Requests[1].Body).RootElement;
        Assert.Equal(("vote", "a1", "s1", "c2", "k9"),
            (vote.Text("kind"), vote.Text("activityId"), vote.Text("sessionId"), vote.Text("choiceId"), vote.Text("requestKey")));
    }
}
