/*
 * Checks DownloaderClient against a stand-in qBittorrent Web API and Transmission RPC: sign-in with
 * its SID cookie (again after a 403), the snapshot, adding a torrent file, pause and resume under
 * qBittorrent 5's names with the old ones as fallback, category edits, Transmission's session id,
 * and the task policy behind the status groups and deletion.
 */
using System.Net;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// Each test builds its own FakeServer, so its request list holds only that test's traffic.
/// </summary>
public sealed class DownloaderClientTests
{
    /// <summary>
    /// Qb's base URL ends with a slash and Tr's does not; the assertions show requests landing on
    /// /api/v2/... and /transmission/rpc either way.
    /// </summary>
    static readonly DownloaderConfig Qb = new("q1", "qbittorrent", "Home", "http://qb.example:8080/", "admin");
    static readonly DownloaderConfig Tr = new("t1", "transmission", "Box", "http://tr.example:9091", "admin");

    /// <summary>
    /// A qBittorrent that signs in with "Ok." and a SID cookie; replies maps a path to the replies
    /// it gives in turn (the last repeating), other paths answer "Ok.".
    /// </summary>
    static (DownloaderClient Client, FakeServer Server) QbServer(Dictionary<string, Queue<HttpResponseMessage>>? replies = null, string login = "Ok.")
    {
        // Sign-in always answers HTTP 200 with a SID cookie, so a wrong password can only be
        // detected from the body.
        var server = new FakeServer((request, _) =>
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path == "/api/v2/auth/login")
            {
                var signIn = FakeServer.Reply(login);
                signIn.Headers.Add("Set-Cookie", "SID=abc; HttpOnly; path=/");
                return signIn;
            }
            // The last reply is peeked rather than dequeued, so every later request to that path
            // receives the same response object.
            return replies?.GetValueOrDefault(path) is { } queue ? queue.Count > 1 ? queue.Dequeue() : queue.Peek() : FakeServer.Reply("Ok.");
        });
        return (new DownloaderClient(server), server);
    }

    static Queue<HttpResponseMessage> Replies(params HttpResponseMessage[] replies) => new(replies);
    /// <summary>
    /// Parses one qBittorrent torrent object into a task, so policy tests can start from raw JSON.
    /// </summary>
    static DownloadTaskItem Item(string json) => DownloaderTaskParser.Qb(JsonDocument.Parse(json).RootElement);

    [Fact]
    public async Task QbSignsInOnceAndReadsTheSnapshot()
    {
        var (client, server) = QbServer(new()
        {
            ["/api/v2/torrents/info"] = Replies(FakeServer.Reply("""[{"hash":"h1","name":"A","state":"downloading","progress":0.5,"size":100,"num_seeds":4}]""")),
            ["/api/v2/transfer/info"] = Replies(FakeServer.Reply("""{"dl_info_speed":10,"up_info_speed":2}""")),
            ["/api/v2/sync/maindata"] = Replies(FakeServer.Reply("""{"server_state":{"free_space_on_disk":500}}""")),
            ["/api/v2/app/preferences"] = Replies(FakeServer.Reply("""{"save_path":"/dl"}""")),
            ["/api/v2/app/version"] = Replies(FakeServer.Reply("v5.0.0"))
        });
        // Builds the snapshot from five reads after sign-in: torrents, transfer speeds, main data,
        // preferences and version.
        var snapshot = await client.RefreshAsync(Qb, "pw");
        // The sign-in is a form-encoded POST and carries no cookie yet.
        Assert.Equal(new FakeServer.Seen("POST", "/api/v2/auth/login", "", "username=admin&password=pw"), server.Requests[0]);
        // Six requests are one sign-in plus the five reads, so the client signs in only once per
        // refresh.
        Assert.Equal(6, server.Requests.Count);
        Assert.All(server.Requests.Skip(1), r => Assert.Equal(("GET", "SID=abc"), (r.Method, r.Cookie)));
        Assert.Equal(("v5.0.0", 10L, 500L, "/dl"), (snapshot.Version, snapshot.DownloadSpeed, snapshot.FreeSpace, snapshot.DefaultSavePath));
        // A progress of 0.5 on size 100 gives Completed 50, and the state "downloading" is shown
        // as 下载中.
        Assert.Equal(("h1", "下载中", 50L, 4L), (snapshot.Tasks[0].Id, snapshot.Tasks[0].Status, snapshot.Tasks[0].Completed, snapshot.Tasks[0].Seeds));
    }

    [Fact]
    public async Task QbRefusesASignInWhoseBodyIsNotOk()
    {
        // An HTTP 200 whose body is not "Ok." still counts as a failed sign-in and throws.
        var (client, _) = QbServer(login: "Fails.");
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ControlAsync(Qb, "bad", ["h1"], "recheck", false));
    }

    [Fact]
    public async Task QbSignsInAgainAfterA403()
    {
        // The first export gets 403, so the client signs in again and retries, receiving the byte
        // 7.
        var (client, server) = QbServer(new() { ["/api/v2/torrents/export"] = Replies(FakeServer.Reply("", HttpStatusCode.Forbidden), new HttpResponseMessage { Content = new ByteArrayContent([7]) }) });
        Assert.Equal([7], await client.QbExportAsync(Qb, "pw", "h1"));
        Assert.Equal(2, server.Requests.Count(r => r.Url == "/api/v2/auth/login"));
    }

    [Fact]
    public async Task QbAddSendsTheTorrentFileWithItsOptionsAndChecksTheReply()
    {
        // The first add answers "Ok." and every later add answers "Fails.".
        var (client, server) = QbServer(new() { ["/api/v2/torrents/add"] = Replies(FakeServer.Reply("Ok."), FakeServer.Reply("Fails.")) });
        // The quote in the file name becomes an underscore. A download limit of 100 is sent as
        // 102400 (multiplied by 1024), and an upload limit of 0 is sent as -1.
        await client.AddAsync(Qb, "pw", "", [1, 2, 3], "a\"b.torrent", "/dl", true, "tv", "x,y", default, 100, 0);
        var body = server.Requests[^1].Body;
        foreach (var part in new[] { "name=torrents; filename=a_b.torrent", "name=paused\r\n\r\ntrue", "name=dlLimit\r\n\r\n102400", "name=upLimit\r\n\r\n-1", "name=category\r\n\r\ntv" })
            Assert.Contains(part, body);
        // An empty link with a file sends no urls part.
        Assert.DoesNotContain("name=urls", body);
        // The magnet add receives "Fails." and throws; text that is not a link also throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.AddAsync(Qb, "pw", "magnet:?xt=urn:btih:1", null, "", "", false));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.AddAsync(Qb, "pw", "not a link", null, "", "", false));
    }

    [Theory]
    [InlineData("pause", "stop", "pause")]
    [InlineData("resume", "start", "resume")]
    public async Task PauseAndResumeUseQb5NamesAndFallBackOnA404(string action, string current, string older)
    {
        // The current endpoint answers 404, so the client repeats the call under the older name.
        var (client, server) = QbServer(new() { ["/api/v2/torrents/" + current] = Replies(FakeServer.Reply("", HttpStatusCode.NotFound)) });
        await client.ControlAsync(Qb, "pw", ["h1", "h2"], action, false);
        Assert.Equal(["/api/v2/torrents/" + current, "/api/v2/torrents/" + older], server.Requests.Skip(1).Select(r => r.Url));
        // Several hashes are joined with "|", which is form-encoded as %7C.
        Assert.Equal("hashes=h1%7Ch2", server.Requests[^1].Body);
    }

    [Fact]
    public async Task ACategoryEditCreatesTheCategoryEvenWhenItExists()
    {
        // A 409 from createCategory is tolerated, and setCategory is still sent with the hash and
        // the category.
        var (client, server) = QbServer(new() { ["/api/v2/torrents/createCategory"] = Replies(FakeServer.Reply("", HttpStatusCode.Conflict)) });
        await client.EditTaskAsync(Qb, "pw", "h1", "category", "tv");
        Assert.Equal([("/api/v2/torrents/createCategory", "category=tv"), ("/api/v2/torrents/setCategory", "hashes=h1&category=tv")],
            server.Requests.Skip(1).Select(r => (r.Url, r.Body)));
    }

    [Fact]
    public async Task TransmissionTakesTheSessionIdFromA409AndChecksTheResult()
    {
        // The reply closure captures result, so changing it later changes what the RPC reports.
        var result = "success";
        var server = new FakeServer((request, _) =>
        {
            // A request without session id s1 gets a 409 that carries s1. The client retries with
            // it, so Requests[1] is that retry.
            if (request.Headers.TryGetValues("X-Transmission-Session-Id", out var id) && id.Single() == "s1")
                return FakeServer.Reply(JsonSerializer.Serialize(new { result, arguments = new { } }));
            var conflict = FakeServer.Reply("", HttpStatusCode.Conflict);
            conflict.Headers.Add("X-Transmission-Session-Id", "s1");
            return conflict;
        });
        using var client = new DownloaderClient(server);
        await client.ControlAsync(Tr, "pw", ["3", "4"], "delete", true);
        Assert.Equal("/transmission/rpc", server.Requests[1].Url);
        // The string ids "3" and "4" are sent as JSON numbers, and deleting with files maps to
        // delete-local-data true.
        Assert.Equal("""{"method":"torrent-remove","arguments":{"ids":[3,4],"delete-local-data":true}}""", server.Requests[1].Body);
        result = "permission denied";
        // Any result other than "success" makes the call throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ControlAsync(Tr, "pw", ["3"], "pause", false));
    }

    /// <summary>
    /// Each row pairs a qBittorrent state and progress with its group. "moving" falls into group 9,
    /// which has its own entry in StatusNames.
    /// </summary>
    [Theory]
    [InlineData("missingFiles", 0.5, DownloaderTaskPolicy.Error)]
    [InlineData("checkingUP", 1.0, DownloaderTaskPolicy.Checking)]
    [InlineData("queuedDL", 0.0, DownloaderTaskPolicy.Queued)]
    [InlineData("stoppedUP", 1.0, DownloaderTaskPolicy.Completed)]
    [InlineData("pausedDL", 0.5, DownloaderTaskPolicy.Paused)]
    [InlineData("stalledUP", 1.0, DownloaderTaskPolicy.Seeding)]
    [InlineData("forcedUP", 1.0, DownloaderTaskPolicy.Uploading)]
    [InlineData("metaDL", 0.0, DownloaderTaskPolicy.Downloading)]
    [InlineData("moving", 0.5, 9)]
    public void QbStatesFallIntoTheirStatusGroups(string state, double progress, int group)
    {
        var task = Item($$"""{"hash":"h","state":"{{state}}","progress":{{progress}}}""");
        Assert.Equal(group, DownloaderTaskPolicy.Status(task));
        // A task's label is always the name of its group.
        Assert.Equal(DownloaderTaskPolicy.StatusNames[group], task.StatusLabel);
    }

    [Fact]
    public async Task DeletionKeepsSeedersAndDeletesFilesOfTasksNobodySeeds()
    {
        // Without replies, every path answers "Ok.", so only the order and bodies of the requests
        // are checked.
        var (client, server) = QbServer();
        // Three tasks: a stalled seeder s, a download d0 with no seeds and a download d5 with five
        // seeds.
        var tasks = new[] { """{"hash":"s","state":"stalledUP","progress":1}""", """{"hash":"d0","state":"downloading","num_seeds":0}""", """{"hash":"d5","state":"downloading","num_seeds":5}""" }.Select(Item).ToArray();
        await client.DeleteSelectedAsync(Qb, "pw", tasks, new DownloaderDeleteOptions(NoSeedsFiles: true));
        // The seeder gets no request at all. Both downloads are first reannounced together, then
        // d5 is deleted keeping its files, and d0, which nobody seeds, is deleted with its files
        // because NoSeedsFiles is set.
        Assert.Equal([("/api/v2/torrents/reannounce", "hashes=d5%7Cd0"), ("/api/v2/torrents/delete", "hashes=d5&deleteFiles=false"), ("/api/v2/torrents/delete", "hashes=d0&deleteFiles=true")],
            server.Requests.Skip(1).Select(r => (r.Url, r.Body)));
        // Selecting only the seeder throws before any request, so the count stays at four: the
        // sign-in plus the three calls above.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DeleteSelectedAsync(Qb, "pw", tasks[..1], new DownloaderDeleteOptions()));
        Assert.Equal(4, server.Requests.Count);
    }
}
