/*
 * Checks the portal's Emby catalogue against a fake portal (and a fake media server for the scope
 * check) in temp folders: a catalog sync runs begin, status, page and close with its sync token and
 * starts over once after a 410; a single catalog is read by item id; a summary refresh fetches the
 * manifest and its pages and keeps the merged snapshot, signs in again after a 401, and keeps no
 * snapshot from a refused or malformed summary; the directory sync installs a gzip chunk, later
 * only the changed work, restarts once after a 410, and rejects a tampered chunk.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class PortalEmbyCatalogTests : IDisposable
{
    /// <summary>
    /// Records each request line (method plus full path and query, prefix kept), the bearer
    /// parameter without its scheme, and the body. The list is locked on each add so overlapping
    /// sends don't corrupt it.
    /// </summary>
    sealed class Fake(Func<string, string, (HttpStatusCode, object)> answer) : HttpMessageHandler
    {
        public List<(string Line, string? Bearer, string Body)> Requests { get; } = [];
        public string[] Lines => Requests.Select(r => r.Line).ToArray();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            var line = $"{request.Method} {request.RequestUri!.PathAndQuery}";
            lock (Requests) Requests.Add((line, request.Headers.Authorization?.Parameter, body));
            var (status, json) = answer(line, body);
            // A string answer is sent as-is. Any other object is serialized with default options,
            // so anonymous member names keep their exact casing: camelCase portal fields, and
            // PascalCase Id/Name as an Emby server would send them.
            return new HttpResponseMessage(status) { Content = new StringContent(json as string ?? JsonSerializer.Serialize(json), Encoding.UTF8, "application/json") };
        }
    }

    static readonly EmbySession Session = new("https://emby.example/emby", "emby-tok", "u1", "viewer", "dev");
    /// <summary>
    /// ServerKey is the store's hash of "srv", the id the fake Emby server reports from
    /// System/Info/Public, so the scope check matches. The other three are 64-character strings
    /// shaped like hex SHA-256 digests.
    /// </summary>
    static readonly string ServerKey = EmbyCatalogStore.Hash("srv"), Version = new('a', 64), WorkKey = new('b', 64), Digest = new('d', 64);
    static readonly (HttpStatusCode, object) Gone = (HttpStatusCode.Gone, "{}");
    /// <summary>
    /// A fresh folder for each test instance. xUnit builds a new instance per test and calls
    /// Dispose afterwards, so nothing leaks between tests.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "portal-emby-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The session starts as "s-1". The refresh tests check whether a sign-in replaces it with
    /// "s-2".
    /// </summary>
    readonly MemorySessionStore _store = new() { Value = "s-1" };

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    PortalClient Client(Fake portal) => new(_store, new Uri("https://portal.example"), portal);

    static readonly object[] Libraries = [new { id = "lib1", name = "Movies", collectionType = "movies" }];
    static readonly object Dune = new { Id = "m1", Name = "Dune", Type = "Movie" };

    /// <summary>
    /// Routes by the last path segment. Begin returns the given sync token; status reports ready
    /// with one work; page returns that work's catalog, with Dune mapped to lib1. Any other
    /// segment, such as close, gets an empty object.
    /// </summary>
    static (HttpStatusCode, object) CatalogPortal(string line, string syncToken) => line.Split('/')[^1] switch
    {
        "sync" => (HttpStatusCode.OK, new { syncToken, serverKey = ServerKey, libraries = Libraries, entries = Array.Empty<object>() }),
        "status" => (HttpStatusCode.OK, new { ready = true, version = "v1", allowedParentIDs = new[] { "m1" }, libraries = Libraries, works = new[] { new { key = WorkKey, digest = Digest } } }),
        "page" => (HttpStatusCode.OK, new { version = "v1", works = new[] { new { key = WorkKey, digest = Digest, catalog = new { relatedItems = new[] { Dune }, libraryIDs = new { m1 = "lib1" } } } } }),
        _ => (HttpStatusCode.OK, new { }),
    };

    [Fact]
    public async Task PersonalStateReadFromTheServerIsMergedIntoSharedDetails()
    {
        // Gives this test its own user id, separate from the shared Session.
        var session = Session with { UserId = "user-" + Guid.NewGuid().ToString("N") };
        // 18,000,000,000 ticks at 100 ns each is 1800 seconds, which is the ResumeSeconds the
        // merge must produce.
        var server = new Fake((_, _) => (HttpStatusCode.OK, new { Items = new[] { new { Id = "m1", UserData = new { IsFavorite = true, Played = false, PlaybackPositionTicks = 18_000_000_000L } } } }));
        using var emby = new EmbyService(new MemorySessionStore(), server);
        await emby.GetHybridUserDataAsync(session, ["m1"]);
        // This hybrid's portal answers 410 to everything, so the merged state can only come from
        // what the Emby service already read above.
        var hybrid = new EmbyHybridCatalog(emby, Client(new Fake((_, _) => Gone)), session, 7, _root);
        var shared = new EmbyItem("m1", "Dune", "Movie", "", "", "", "", 2021, 0, 0, 7200, false, false, false, false, null) { PersonalStateKnown = false };

        // m2 gets no user data from the server, so it must stay PersonalStateKnown = false instead
        // of taking defaults.
        var merged = (await hybrid.HydratePersonalAsync(new EmbyCatalog([shared, shared with { Id = "m2" }], []), ["m1", "m2"], default)).Related;

        Assert.Equal((true, true, 1800.0), (merged[0].PersonalStateKnown, merged[0].IsFavorite, merged[0].ResumeSeconds));
        Assert.False(merged[1].PersonalStateKnown);
    }

    [Fact]
    public async Task CatalogSyncBeginsPollsFetchesPagesAndCloses()
    {
        var portal = new Fake((line, _) => CatalogPortal(line, "st-1"));
        using var client = Client(portal);
        var store = new EmbyCatalogStore(Session, 7, _root);

        await new EmbyCatalogSync(client, Session, store).RunAsync(CancellationToken.None);

        Assert.Equal(["POST /api/portal/emby/catalog/sync", "POST /api/portal/emby/catalog/sync/status", "POST /api/portal/emby/catalog/sync/page", "POST /api/portal/emby/catalog/sync/close"], portal.Lines);
        Assert.All(portal.Requests, r => Assert.Equal("s-1", r.Bearer));
        // Begin must send the Emby server URL and user id. The page request must send the sync
        // token together with the work keys listed by status.
        Assert.Equal("""{"serverUrl":"https://emby.example/emby","userId":"u1"}""", portal.Requests[0].Body);
        Assert.Equal($$"""{"syncToken":"st-1","keys":["{{WorkKey}}"]}""", portal.Requests[2].Body);
        Assert.NotNull(store.Catalog("m1"));
        Assert.True(store.Home().Complete);
    }

    [Fact]
    public async Task CatalogSyncClosesAndStartsOverOnceAfterGone()
    {
        // Counts begin calls, so the first round gets token "st-1" and the restart gets "st-2".
        var rounds = 0;
        var portal = new Fake((line, body) =>
        {
            if (line.EndsWith("/sync")) rounds++;
            return CatalogPortal(line, "st-" + rounds);
        });
        using var client = Client(portal);
        var store = new EmbyCatalogStore(Session, 7, _root);
        // The 410 comes before the first round's first poll, without RetryAsync's back-off, which a
        // 410 from the portal itself would wait through (about 16 s) before reaching the same restart.
        var hooks = 0;
        // Only the second hook call throws. Every later call, including those in the restarted
        // round, passes straight through.
        Task Gone410(CancellationToken _) => ++hooks == 2 ? throw new HttpRequestException("gone", null, HttpStatusCode.Gone) : Task.CompletedTask;

        await new EmbyCatalogSync(client, Session, store).RunAsync(CancellationToken.None, beforeRequest: Gone410);

        // A single status line shows the failed round never polled and the restarted round polled
        // exactly once.
        Assert.Equal(1, portal.Lines.Count(l => l.EndsWith("/status")));
        // The abandoned round must be closed with its own token, and the new round must page with
        // the new one.
        Assert.Contains(portal.Requests, r => r.Line.EndsWith("/close") && r.Body.Contains("\"st-1\""));
        Assert.Contains(portal.Requests, r => r.Line.EndsWith("/page") && r.Body.Contains("\"st-2\""));
        Assert.NotNull(store.Catalog("m1"));
    }

    [Fact]
    public async Task SingleCatalogIsReadByItemId()
    {
        var portal = new Fake((_, _) => (HttpStatusCode.OK, new { relatedItems = new[] { Dune } }));
        using var client = Client(portal);

        // The item id "m 1" is escaped in the path as m%201. The server URL and user id go in the
        // query.
        var catalog = await client.EmbyCatalogAsync(Session, "m 1");

        Assert.Equal("Dune", catalog.GetProperty("relatedItems")[0].GetProperty("Name").GetString());
        Assert.Equal(("GET /api/portal/emby/catalog/items/m%201?serverUrl=https%3A%2F%2Femby.example%2Femby&userId=u1", "s-1"), (portal.Requests[0].Line, portal.Requests[0].Bearer));
    }

    /// <summary>
    /// Fake Emby server, matched on the path without its query. The user may see all folders, the
    /// server id is "srv", and any other call lists library lib1.
    /// </summary>
    static Fake Emby() => new((line, _) => (HttpStatusCode.OK, line.Split('?')[0] switch
    {
        var path when path.EndsWith("/Users/u1") => new { Id = "u1", Policy = new { EnableAllFolders = true } },
        var path when path.EndsWith("/System/Info/Public") => new { Id = "srv" },
        _ => (object)new { Items = new[] { new { Id = "lib1" } } },
    }));

    /// <summary>
    /// The summary names one entry, m1, in a single page batch under token "sum-1", with an expiry
    /// far in the future. The page returns Dune. Anything else, such as keepalive, returns the new
    /// session token "s-2".
    /// </summary>
    static (HttpStatusCode, object) SummaryPortal(string line) => line.Split('/')[^1] switch
    {
        "summary" => (HttpStatusCode.OK, new { available = true, summaryToken = "sum-1", expiresAt = "2099-01-01T00:00:00Z", schemaVersion = 1, serverKey = ServerKey, version = Version, rootIDs = new[] { "lib1" }, libraries = Libraries, updatedAt = 1700000000, entries = new[] { new { id = "m1", digest = Digest } }, pageBatches = new[] { new[] { "m1" } } }),
        "page" => (HttpStatusCode.OK, new { version = Version, entries = new[] { new { id = "m1", digest = Digest, libraryID = "lib1", workKey = WorkKey, item = Dune } } }),
        _ => (HttpStatusCode.OK, new { token = "s-2" }),
    };

    [Fact]
    public async Task SummaryRefreshMergesItsPagesIntoTheSnapshot()
    {
        var portal = new Fake((line, _) => SummaryPortal(line));
        using var client = Client(portal);
        using var emby = new EmbyService(new MemorySessionStore(), Emby());
        var hybrid = new EmbyHybridCatalog(emby, client, Session, 7, _root);

        Assert.True(await hybrid.RefreshAsync(CancellationToken.None));

        Assert.Equal(("Dune", Version), (Assert.Single(hybrid.Snapshot!.Items).Name, hybrid.Snapshot.Version));
        Assert.Equal(["POST /api/portal/emby/summary", "POST /api/portal/emby/summary/page"], portal.Lines);
        // The first summary call sends an empty summaryToken under the session bearer. The page
        // call sends the issued token and the batch ids, with no Authorization header at all.
        Assert.Equal(("""{"summaryToken":""}""", "s-1"), (portal.Requests[0].Body, portal.Requests[0].Bearer));
        Assert.Equal(("""{"summaryToken":"sum-1","ids":["m1"]}""", null), (portal.Requests[1].Body, portal.Requests[1].Bearer));
    }

    [Fact]
    public async Task SummaryRefreshSignsInAgainAfterUnauthorized()
    {
        var summaries = 0;
        // Only summary lines are counted, thanks to &&'s short-circuit. The first one answers 401
        // and every later call uses SummaryPortal.
        var portal = new Fake((line, _) => line.EndsWith("/summary") && ++summaries == 1 ? (HttpStatusCode.Unauthorized, "{}") : SummaryPortal(line));
        using var client = Client(portal);
        using var emby = new EmbyService(new MemorySessionStore(), Emby());

        Assert.True(await new EmbyHybridCatalog(emby, client, Session, 7, _root).RefreshAsync(CancellationToken.None));

        Assert.Equal(["POST /api/portal/emby/summary", "POST /api/portal/session/keepalive", "POST /api/portal/emby/summary", "POST /api/portal/emby/summary/page"], portal.Lines);
        // The keepalive itself goes out with the old token "s-1". The retried summary uses "s-2",
        // which is also saved to the session store.
        Assert.Equal(("s-1", "s-2", "s-2"), (portal.Requests[1].Bearer, portal.Requests[2].Bearer, _store.Value));
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{}")]
    [InlineData(HttpStatusCode.OK, """{"available":true,"expiresAt":"2099-01-01T00:00:00Z","entries":[]}""")]
    public async Task RefusedOrTokenlessSummaryLeavesNoSnapshot(HttpStatusCode status, string body)
    {
        using var client = Client(new Fake((_, _) => (status, body)));
        using var emby = new EmbyService(new MemorySessionStore(), Emby());
        var hybrid = new EmbyHybridCatalog(emby, client, Session, 7, _root);

        Assert.False(await hybrid.RefreshAsync(CancellationToken.None));
        Assert.Null(hybrid.Snapshot);
        Assert.Equal("s-1", _store.Value);
    }

    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
    /// <summary>
    /// Lowercase hex SHA-256, matching the manifest's digest and sha256 fields.
    /// </summary>
    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A directory of two works (m1; m2 and m3) in one gzip chunk, and the portal serving it.
    /// </summary>
    static (object Manifest, string Chunk) Published(string version, byte[] first, byte[] second)
    {
        using var packed = new MemoryStream();
        // Disposing the GZipStream writes the gzip trailer before ToArray. MemoryStream.ToArray
        // still works after the stream is closed.
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal)) gzip.Write([.. first, .. second]);
        var chunk = packed.ToArray();
        return (new
        {
            schemaVersion = 1, codec = "gzip", serverKey = ServerKey, version, revision = "r1", rootIDs = new[] { "lib1" }, allowedParentIDs = new[] { "m1", "m2", "m3" },
            works = new object[] { new { id = "w1", digest = Sha(first), itemIDs = new[] { "m1" }, bytes = first.Length }, new { id = "w2", digest = Sha(second), itemIDs = new[] { "m2", "m3" }, bytes = second.Length } },
            chunks = new[] { new { id = "c1", sha256 = Sha(chunk), bytes = chunk.Length, rawBytes = first.Length + second.Length, workIDs = new[] { "w1", "w2" } } },
            fallbackWorkIDs = Array.Empty<string>(), resourceCount = 3,
        }, Convert.ToBase64String(chunk));
    }

    /// <summary>
    /// Fixes summary token "sum-1" and passes through the phase ("manifest", "chunk", "works"),
    /// version, chunk id and ids.
    /// </summary>
    static Func<string, string, string, string[], CancellationToken, Task<JsonElement>> Fetch(PortalClient client) =>
        (phase, version, chunk, ids, token) => client.EmbyDirectoryAsync(phase, "sum-1", version, chunk, ids, token, true);

    static readonly EmbyHybridScope Scope = new(ServerKey, ["lib1"], true);

    [Fact]
    public async Task DirectorySyncInstallsTheChunkThenOnlyTheChangedWork()
    {
        byte[] first = Utf8("""{"id":"w1"}"""), second = Utf8("""{"id":"w2"}"""), changed = Utf8("""{"id":"w2","v":2}""");
        var current = Published(new string('e', 64), first, second);
        var portal = new Fake((line, _) => (HttpStatusCode.OK, line.Split('/')[^1] switch
        {
            "manifest" => current.Manifest,
            "chunk" => new { payload = current.Chunk },
            _ => new { parts = new[] { new { id = "w2", payload = Convert.ToBase64String(changed) } } },
        }));
        using var client = Client(portal);
        var directory = new EmbyDirectoryCoordinator(new EmbyDirectoryDatabase(Session, 7, _root));

        // The first sync has nothing installed, so it reads the manifest and fetches the whole
        // chunk.
        await directory.SyncAsync(Version, Fetch(client), _ => Task.CompletedTask, CancellationToken.None);
        // Only w2's digest changes, so the second sync must fetch just that work through "works"
        // and skip the chunk.
        current = Published(new string('f', 64), first, changed);
        await directory.SyncAsync(Version, Fetch(client), _ => Task.CompletedTask, CancellationToken.None);

        Assert.Equal(["manifest", "chunk", "manifest", "works"], portal.Lines.Select(l => l.Split('/')[^1]));
        // The version in the chunk request is the one passed to SyncAsync, not the manifest's own
        // 'e' version.
        Assert.Equal(($$"""{"summaryToken":"sum-1","version":"{{Version}}","chunk":"c1","ids":["w1","w2"]}""", "s-1"), (portal.Requests[1].Body, portal.Requests[1].Bearer));
        // PayloadRequests is 2: one chunk and one works call. m3 belongs to w2, so it must read
        // back the changed bytes.
        Assert.Equal((new string('f', 64), true, 2), (directory.Version, directory.Progress!.Complete, directory.PayloadRequests));
        Assert.Equal(changed, directory.Database.Read("m3", Scope)!.Value.body);
        Assert.False(directory.Due(false, Version));
    }

    [Fact]
    public async Task DirectorySyncStartsOverOnceAfterGone()
    {
        var current = Published(new string('e', 64), Utf8("1"), Utf8("22"));
        var chunks = 0;
        // The first chunk request answers 410. The sync must then restart, reading the manifest
        // again, and succeed on the second chunk request, so chunks ends at 2.
        using var client = Client(new Fake((line, _) => line.EndsWith("/manifest") ? (HttpStatusCode.OK, current.Manifest) : ++chunks == 1 ? Gone : (HttpStatusCode.OK, new { payload = current.Chunk })));
        var directory = new EmbyDirectoryCoordinator(new EmbyDirectoryDatabase(Session, 7, _root));

        await directory.SyncAsync(Version, Fetch(client), _ => Task.CompletedTask, CancellationToken.None);

        Assert.Equal((new string('e', 64), 2), (directory.Version, chunks));
        Assert.NotNull(directory.Database.Read("m1", Scope));
    }

    [Fact]
    public async Task TamperedChunkIsRejectedAndTheFailureDeferred()
    {
        var current = Published(new string('e', 64), Utf8("1"), Utf8("22"));
        var tampered = Convert.FromBase64String(current.Chunk);
        // Flips one bit in the byte just before the 8-byte gzip trailer, so the served bytes no
        // longer match the manifest's sha256.
        tampered[^9] ^= 1;
        using var client = Client(new Fake((line, _) => (HttpStatusCode.OK, line.EndsWith("/manifest") ? current.Manifest : new { payload = Convert.ToBase64String(tampered) })));
        var directory = new EmbyDirectoryCoordinator(new EmbyDirectoryDatabase(Session, 7, _root));

        await directory.SyncAsync(Version, Fetch(client), _ => Task.CompletedTask, CancellationToken.None);

        // Nothing is installed, so Version stays "". The failure is recorded with the asserted
        // message, and Due reports false even with true as its first argument.
        Assert.Equal(("", true), (directory.Version, directory.Progress!.Failed));
        Assert.Equal("目录分片校验失败", directory.LastError);
        Assert.False(directory.Due(true, Version));
    }
}
