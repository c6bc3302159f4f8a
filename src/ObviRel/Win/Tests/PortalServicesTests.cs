/*
 * Checks the portal's draw, Emby cloud and service calls against a stand-in portal: each sends its
 * method, path, fields and bearer token and reads the reply into the records its callers use; a
 * draw submission keeps its request key until the portal confirms or refuses it; a stale library
 * order save surfaces as 409; and replies lacking what a record needs are rejected.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// Each test builds its own Portal and client, so queued replies and recorded requests never carry
/// over from one test to the next.
/// </summary>
public sealed class PortalServicesTests
{
    /// <summary>
    /// Record equality compares all four fields, so one Assert.Equal checks method, path with
    /// query, body and bearer token at once. Body is empty when the request has no content, and
    /// Bearer is null without an Authorization header.
    /// </summary>
    sealed record Request(string Method, string Path, string Body, string? Bearer);

    /// <summary>
    /// Answers "METHOD /api/portal/path" (query left out) with the queued replies, the last one
    /// repeating; anything else is a 404.
    /// </summary>
    sealed class Portal : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by method plus absolute path, such as "GET /api/portal/lottery/list"; each queue
        /// holds its replies in the order On added them.
        /// </summary>
        readonly Dictionary<string, Queue<(HttpStatusCode, string)>> _replies = [];
        public List<Request> Requests { get; } = [];
        /// <summary>
        /// Parses the body of one recorded request. A negative index counts from the end, so the
        /// default -1 reads the latest request and Body(0) the first. A request with no content has
        /// an empty body, which is not JSON, so parsing it throws.
        /// </summary>
        public JsonElement Body(int index = -1) => JsonDocument.Parse(Requests[index < 0 ? Requests.Count + index : index].Body).RootElement;

        /// <summary>
        /// Appends to the route's queue instead of replacing it, so two On calls for one route
        /// script a first reply and then a repeating second one. It returns the same Portal, so
        /// calls can be chained.
        /// </summary>
        public Portal On(string route, string json, HttpStatusCode status = HttpStatusCode.OK)
        {
            if (!_replies.TryGetValue(route, out var queue)) _replies[route] = queue = new();
            queue.Enqueue((status, json));
            return this;
        }

        /// <summary>
        /// Records each request before answering it, using PathAndQuery so tests can check the
        /// encoded query string. The reply is then chosen by method and AbsolutePath, so the query
        /// never affects matching.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(new(request.Method.Method, request.RequestUri!.PathAndQuery,
                request.Content is null ? "" : await request.Content.ReadAsStringAsync(token), request.Headers.Authorization?.Parameter));
            // Dequeues only while more than one reply remains, so the last queued reply is peeked
            // and served on every later call. For example, two On calls give reply one first and
            // then reply two for good. A route with no queue gets 404 with a JSON error.
            var (status, json) = _replies.TryGetValue($"{request.Method.Method} {request.RequestUri.AbsolutePath}", out var queue)
                ? queue.Count > 1 ? queue.Dequeue() : queue.Peek() : (HttpStatusCode.NotFound, """{"error":"missing"}""");
            // Every reply, error replies included, is labelled application/json in UTF-8.
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// The store starts with the token "tok", which the Bearer assertions expect. The handler
    /// answers every request itself, so the portal host is never contacted.
    /// </summary>
    static PortalClient Client(Portal portal) => new(new MemorySessionStore("tok"), new Uri("https://portal.example"), portal);

    [Fact]
    public async Task LotteryListSendsTheReceiptKeyAndReadsThePage()
    {
        var portal = new Portal().On("GET /api/portal/lottery/list",
            """{"items":[{"id":4,"title":"A","status":"published"},{"id":0}],"nextCursor":9,"serverTime":100,"receipt":{"done":true}}""");
        // The key "k 1" must reach the query percent-encoded as k%201, after kind and cursor.
        var page = await Client(portal).LotteryListAsync("visible", 3, "k 1");
        Assert.Equal(new Request("GET", "/api/portal/lottery/list?kind=visible&cursor=3&requestKey=k%201", "", "tok"), portal.Requests.Single());
        // The item with id 0 is left out of the page, so only id 4 remains.
        Assert.Equal([4L], page.Items.Select(i => i.Id));
        Assert.Equal((9L, 100L, true), (page.NextCursor, page.ServerTime, page.Receipt.Flag("done")));
    }

    [Fact]
    public async Task PosterUploadReturnsTheIdAndRejectsAReplyWithoutOne()
    {
        // The first upload is answered with posterId p7, and the second and any later one with an
        // empty object, which must raise InvalidDataException.
        var portal = new Portal().On("POST /api/portal/lottery/posters", """{"posterId":"p7"}""").On("POST /api/portal/lottery/posters", "{}");
        var client = Client(portal);
        Assert.Equal("p7", await client.LotteryPosterAsync([1, 2, 3]));
        // The request body is checked only for the text filename=poster.jpg.
        Assert.Contains("filename=poster.jpg", portal.Requests[0].Body);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.LotteryPosterAsync([1]));
    }

    /// <summary>
    /// Each row gives the route, the call, one top-level body field and that field's expected raw
    /// JSON. GetRawText is compared as text, so property order and formatting must match exactly,
    /// as in the full Emby cloud config row.
    /// </summary>
    public static TheoryData<string, Func<PortalClient, Task>, string, string> Actions() => new()
    {
        { "POST /api/portal/lottery/claim-code", c => c.LotteryClaimCodeAsync(3, 8, "key"), "requestKey", "\"key\"" },
        { "POST /api/portal/resources/relay", c => c.ResourceRelayAsync("list", "page=1", default), "query", "\"page=1\"" },
        { "POST /api/portal/emby/cloud", c => c.BackupEmbyCloudAsync(new(1, "https://emby.example", "me", "pw", "at", "u1", "Me", [new("main", "Main", "https://emby.example")])), "config", """{"schemaVersion":1,"serverUrl":"https://emby.example","loginName":"me","password":"pw","accessToken":"at","userId":"u1","displayName":"Me","routes":[{"id":"main","name":"Main","url":"https://emby.example"}]}""" },
        { "POST /api/portal/emby/library-order", c => c.SaveLibraryOrderAsync(5, [new("a", false)], default), "entries", """[{"id":"a","visible":false}]""" },
    };

    [Theory]
    [MemberData(nameof(Actions))]
    public async Task ActionsPostTheirFieldsWithTheSession(string route, Func<PortalClient, Task> call, string field, string json)
    {
        // Every row is answered with {}; only what the call sent is checked, not what it returns.
        var portal = new Portal().On(route, "{}");
        await call(Client(portal));
        Assert.Equal((route, "tok"), ($"{portal.Requests[0].Method} {portal.Requests[0].Path}", portal.Requests[0].Bearer));
        // Body() reads the latest request, which here is also the only one.
        Assert.Equal(json, portal.Body().GetProperty(field).GetRawText());
    }

    [Fact]
    public async Task SubmitKeepsItsKeyUntilTheDrawIsConfirmed()
    {
        // The first reply carries id 0 and the second id 7 with held 100. The session must keep
        // its pending key after the first reply and clear it after the second.
        var portal = new Portal().On("POST /api/portal/lottery/submit", """{"id":0}""").On("POST /api/portal/lottery/submit", """{"id":7,"held":100}""");
        var store = new MemorySessionStore();
        var session = new LotterySession(Client(portal), 1, () => true, store);
        var spec = JsonSerializer.SerializeToElement(new { title = "T" });
        Assert.Equal(0, (await session.SubmitAsync(0, "create", spec)).Number("id"));
        // The pending action must be "create", and its key must equal the requestKey the client
        // just sent.
        Assert.Equal(("create", portal.Body().Text("requestKey")), (session.Pending?.Action, session.Pending?.Key));
        // The key is also written to the store, so it outlives this session object.
        Assert.Contains(session.Pending!.Key, store.Value);
        Assert.Equal(7, (await session.SubmitAsync(0, "create", spec)).Number("id"));
        // The second attempt reuses the requestKey of the first instead of making a new one.
        Assert.Equal(portal.Body(0).Text("requestKey"), portal.Body(1).Text("requestKey"));
        // The spec object is sent nested under "spec" with its fields intact.
        Assert.Equal("T", portal.Body().GetProperty("spec").Text("title"));
        // Once the reply with id 7 comes back, both the pending entry and the stored value are
        // cleared to null.
        Assert.Equal((null, (string?)null), (session.Pending, store.Value));
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, false)]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    public async Task ASubmissionRefusedByThePortalDropsItsKey(HttpStatusCode status, bool kept)
    {
        // A 400 reply must drop the pending key while a 429 keeps it. In both cases the
        // HttpRequestException carries the status and Busy ends false.
        var portal = new Portal().On("POST /api/portal/lottery/submit", """{"error":"no"}""", status);
        var session = new LotterySession(Client(portal), 1, () => true, new MemorySessionStore());
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => session.SubmitAsync(0, "create", JsonSerializer.SerializeToElement(new { })));
        Assert.Equal((status, kept, false), (error.StatusCode, session.Pending is not null, session.Busy));
    }

    [Fact]
    public async Task CloudConfigIsReadWithItsRoutes()
    {
        var portal = new Portal().On("GET /api/portal/emby/cloud",
            """{"config":{"schemaVersion":1,"serverUrl":"https://emby.example","loginName":"me","accessToken":"at","userId":"u1","routes":[{"id":"b","name":"备","url":"https://b.example"},{"id":"x"}]}}""");
        // The reply has no password, and the second route has only an id.
        var config = await Client(portal).GetEmbyCloudAsync();
        // A missing password reads as an empty string, not null.
        Assert.Equal(("https://emby.example", "me", "", "u1"), (config?.ServerUrl, config?.LoginName, config?.Password, config?.UserId));
        // The route with only an id is left out, leaving just route b.
        Assert.Equal([new EmbyRoute("b", "备", "https://b.example")], config!.Routes);
    }

    [Theory]
    [InlineData("""{"config":null}""", false)]
    [InlineData("""{"config":{"loginName":"me"}}""", true)]
    public async Task CloudConfigIsAbsentOrRejected(string reply, bool rejected)
    {
        // A null config yields null, while a config holding only loginName is rejected with
        // InvalidDataException.
        var client = Client(new Portal().On("GET /api/portal/emby/cloud", reply));
        if (rejected) await Assert.ThrowsAsync<InvalidDataException>(() => client.GetEmbyCloudAsync());
        else Assert.Null(await client.GetEmbyCloudAsync());
    }

    [Fact]
    public async Task ExternalAccountsLeaveOutEntriesWithoutASession()
    {
        var portal = new Portal().On("GET /api/portal/emby/external",
            """{"accounts":[{"id":"A","label":"L","serverId":"s","session":{"serverUrl":"https://e.example","accessToken":"t","userId":"u","userName":"n","deviceId":"d"}},{"id":"B","session":{"serverUrl":"https://e.example"}}]}""");
        // Account B's session has only serverUrl, so B is left out; A's full session is kept.
        var accounts = await Client(portal).RestoreExternalEmbyAsync(5);
        // The owner id 5 travels as a query parameter, not in the body.
        Assert.Equal("/api/portal/emby/external?owner=5", portal.Requests[0].Path);
        Assert.Equal([new EmbyServerAccount("A", "L", "s", new EmbySession("https://e.example", "t", "u", "n", "d"))], accounts);
    }

    [Fact]
    public async Task ResumeDatesComeBackByIdWithTheLatestWinning()
    {
        // Id a appears twice, at playedAt 10 and 20, and a third entry has an empty id.
        var portal = new Portal().On("POST /api/portal/emby/resume",
            """{"dates":[{"id":"a","position":5,"playedAt":10},{"id":"a","position":6,"playedAt":20},{"id":"","playedAt":30}]}""");
        var dates = await Client(portal).EmbyResumeAsync(5, "scope", [new("a", 6, 20)], CancellationToken.None);
        // The request body carries the scope and each date with its playedAt as a number.
        Assert.Equal(("scope", 20L), (portal.Body().Text("scope"), portal.Body().GetProperty("dates")[0].Number("playedAt")));
        // The later entry for a (20 over 10) wins, and the entry with an empty id is dropped, so
        // exactly one date remains, keyed by id.
        Assert.Equal(new EmbyResumeDate("a", 6, 20), Assert.Single(dates).Value);
    }

    [Fact]
    public async Task LibraryOrderIsReadAndAStaleSaveIsAConflict()
    {
        // The GET reply carries revision 4, and its entry b has no visible field. Every save is
        // answered 409.
        var portal = new Portal().On("GET /api/portal/emby/library-order", """{"revision":4,"entries":[{"id":"a","visible":false},{"id":"b"}]}""")
            .On("POST /api/portal/emby/library-order", """{"error":"stale"}""", HttpStatusCode.Conflict);
        var client = Client(portal);
        var remote = await client.GetLibraryOrderAsync(default);
        Assert.Equal(4, remote.Revision);
        // Entry b's missing visible field reads as true.
        Assert.Equal([new LibraryOrderEntry("a", false), new LibraryOrderEntry("b", true)], remote.Entries);
        // Saving with revision 3 must surface as an HttpRequestException with status 409, not as a
        // returned result.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.SaveLibraryOrderAsync(3, [], default));
        // The failed save still sent revision 3 in its body.
        Assert.Equal((HttpStatusCode.Conflict, 3L), (error.StatusCode, portal.Body().Number("revision")));
    }

    [Theory]
    [InlineData("""{"revision":4,"entries":[{"visible":true}]}""")]
    [InlineData("""{"entries":[]}""")]
    public async Task AMalformedLibraryOrderIsRejected(string reply) => await Assert.ThrowsAsync<InvalidDataException>(
        () => Client(new Portal().On("GET /api/portal/emby/library-order", reply)).GetLibraryOrderAsync(default));

    [Fact]
    public async Task WatchDropClaimIsRead()
    {
        var portal = new Portal().On("POST /api/portal/watch/drops/claim", """{"claimed":true,"amount":25,"dailyLimitReached":true,"day":"2025-01-02"}""");
        var claim = await Client(portal).ClaimWatchDropDetailedAsync("d1", "s1", 2, "i1");
        Assert.Equal(new WatchDropClaim(true, 25, true, "2025-01-02"), claim);
        // The first argument is sent as requestKey and the second as sessionId; index 2 goes as a
        // number.
        Assert.Equal(("d1", "s1", 2L, "i1"), (portal.Body().Text("requestKey"), portal.Body().Text("sessionId"), portal.Body().Number("index"), portal.Body().Text("itemId")));
    }

    [Fact]
    public async Task MetadataSupplementIsLookedUpByQuery()
    {
        var portal = new Portal().On("GET /api/portal/metadata/supplement",
            """{"supplement":{"poster":"https://img.example/p.jpg","overview":"O","expires":"2030-01-01T00:00:00Z"}}""")
            .On("GET /api/portal/metadata/status", """{"configured":true}""");
        var client = Client(portal);
        // The title's space and ampersand are escaped as %20 and %26, and the empty imdb is still
        // sent as an empty parameter.
        var found = await client.GetMetadataSupplementAsync(new MetadataQuery("movie", "Heat & Dust", 1995, "949", ""));
        Assert.Equal("/api/portal/metadata/supplement?kind=movie&title=Heat%20%26%20Dust&year=1995&tmdb=949&imdb=", portal.Requests[0].Path);
        // The reply lacks the second field, which comes back empty; expires is parsed as a UTC
        // DateTimeOffset.
        Assert.Equal(new MetadataSupplement("https://img.example/p.jpg", "", "O", new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero)), found);
        // The status route answers configured:true on the same client.
        Assert.True(await client.MetadataServiceConfiguredAsync());
    }
}
