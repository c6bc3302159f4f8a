/*
 * The rules the Watch page rests on, apart from the catalog and schedule rules other tests hold:
 * the cloud import signs in on whichever route answers and tells a refused account from dead
 * routes; saved resume dates override the server's only for the same position; the multi-server
 * resume row keeps one entry per work and its furthest copy; the episodes of several sources merge
 * into one row per episode and the playback queue keeps the chosen source; the watch-drop limit
 * follows the portal's day; a copied route follows its source; and a remote .iso is recognised
 * by its volume descriptor.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class WatchTests
{
    /// <summary>
    /// Route a shares its address with ServerUrl, which makes it the primary. Route b has a
    /// different host, so the fake server can answer each route differently.
    /// </summary>
    static readonly EmbyCloudConfig Cloud = new(1, "https://a.media-one.example", "viewer", "secret", "", "u1", "viewer",
        [new EmbyRoute("a", "主线路", "https://a.media-one.example"), new EmbyRoute("b", "备用", "https://b.media-two.example")]);

    /// <summary>
    /// Only id, type, resume and runtime vary; every other field is fixed.
    /// </summary>
    static EmbyItem Item(string id, string type = "Movie", double resume = 0, double runtime = 0) =>
        new(id, "名称", type, "", "", "", "", 2020, 0, resume, runtime, false, false, false, false, null);

    [Fact]
    public async Task CloudImportSignsInOnTheRouteThatAnswersAndKeepsThePrimaryAddress()
    {
        var store = new MemorySessionStore();
        // Only b's host answers OK, so sign-in can only succeed through the second route.
        using var emby = new EmbyService(store, new Routes(host => host == "b.media-two.example" ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable));

        var session = await emby.ImportCloudAsync(Cloud, Cloud.ServerUrl);

        // The session uses b's address with "/emby" appended and the token from the fake
        // AuthenticateByName reply, while the primary address stays a's.
        Assert.Equal(("https://b.media-two.example/emby", "https://a.media-one.example", "tok"), (session.ServerUrl, session.PrimaryServerUrl, session.AccessToken));
        Assert.Contains("b.media-two.example", store.Value);
    }

    [Fact]
    public void CopiedRouteFollowsItsSourceUnderANewIdAndCopyName()
    {
        // The copy is placed right after its source, named with " 副本", with the same URL and an id
        // none of the existing routes use.
        var copied = EmbyRouteEditor.Copy(Cloud.Routes, "a");

        Assert.Equal(["主线路", "主线路 副本", "备用"], copied.Select(route => route.Name));
        Assert.Equal(Cloud.Routes[0].Url, copied[1].Url);
        Assert.DoesNotContain(copied[1].Id, Cloud.Routes.Select(route => route.Id));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, typeof(UnauthorizedAccessException))]
    [InlineData(HttpStatusCode.Unauthorized, HttpStatusCode.ServiceUnavailable, typeof(HttpRequestException))]
    public async Task CloudImportFailsAsRefusedOnlyWhenEveryRouteRefuses(HttpStatusCode first, HttpStatusCode second, Type expected)
    {
        var store = new MemorySessionStore();
        using var emby = new EmbyService(store, new Routes(host => host == "a.media-one.example" ? first : second));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => emby.ImportCloudAsync(Cloud, Cloud.ServerUrl));

        Assert.IsType(expected, error);
        Assert.Null(store.Value);
    }

    [Theory]
    [InlineData(600_000, 2_000, "2024-01-01T00:00:00Z", true)]
    [InlineData(600_500, 2_000, "2024-01-01T00:00:00Z", false)]
    [InlineData(600_000, 1_000, "2024-01-01T00:00:02Z", false)]
    public void SavedResumeDateWinsOnlyForTheSamePositionAndALaterPlay(long savedPosition, long savedAt, string serverDate, bool applied)
    {
        var item = Item("e1", "Episode", 600) with { LastPlayedDate = serverDate };
        // The saved position is in milliseconds and the saved time is midnight plus savedAt
        // milliseconds. Case 1: 600,000 ms equals the item's 600 and +2 s is after the server's
        // midnight, so it applies. Case 2: 600,500 ms is a different position. Case 3: +1 s is
        // before the server's +2 s.
        var saved = new Dictionary<string, EmbyResumeDate> { ["e1"] = new("e1", savedPosition, DateTimeOffset.Parse("2024-01-01T00:00:00Z").ToUnixTimeMilliseconds() + savedAt) };

        var result = EmbyResumeDates.Apply(item, saved);

        // The saved date is detected as applied by the date no longer matching the server's.
        Assert.Equal(applied, result.LastPlayedDate != serverDate);
    }

    [Fact]
    public void MultiServerResumeKeepsOneRowPerWorkWithItsFurthestCopy()
    {
        // Every row shares Tmdb id 7, so all four are copies of one work. The server name is
        // passed as both tag arguments.
        EmbyItem Row(string id, string server, double resume, double runtime, string played) =>
            EmbyMultiServer.Tag(Item(id, "Movie", resume, runtime) with { ProviderIds = new() { ["Tmdb"] = "7" }, LastPlayedDate = played }, server, server);
        var rows = new[]
        {
            Row("a", "home", 600, 2400, "2024-05-02T00:00:00Z"),
            Row("b", "home", 1200, 2410, "2024-05-01T00:00:00Z"),
            Row("c", "away", 2350, 2400, "2024-05-03T00:00:00Z"),
            Row("d", "home", 5, 2400, "2024-05-04T00:00:00Z"),
        };

        var resume = Assert.Single(EmbyMultiServer.Resume(rows));

        // From four copies one row remains: b, whose 1200 beats a's 600. It carries a's later
        // date, 2024-05-02, not its own, and two alternatives. c at 2350 of 2400 and d at 5 do not
        // win, even though c is further and d is the most recent.
        Assert.Equal(("b", "2024-05-02T00:00:00Z", 2), (resume.Id, resume.LastPlayedDate, resume.ResumeAlternatives.Count));
    }

    [Fact]
    public void EpisodesOfSeveralSourcesMergeAndTheQueueKeepsTheChosenSource()
    {
        // Each source label gets its own series id, so only season and episode number can match
        // episodes across sources.
        EmbyItem Episode(string id, int number, string label) =>
            Item(id, "Episode") with { SeasonNumber = 1, IndexNumber = number, SeriesId = "s-" + label, SourceLabel = label };
        var episodes = new[] { Episode("w2", 2, "WEB 1080p"), Episode("p1", 1, "REMUX 4K Pure"), Episode("w1", 1, "WEB 1080p"), Episode("x", 0, "特别篇") };

        var merged = EmbyCatalog.MergeEpisodes(episodes);
        var queue = EmbyCatalog.PlaybackQueue(episodes, episodes[2]);

        // Merged rows come one per episode number, with episode 0 (特别篇) after the numbered ones.
        Assert.Equal(["p1", "w2", "x"], merged.Select(e => e.Id));
        // The two episode-1 copies are kept as related versions on one row.
        Assert.Equal(["p1", "w1"], merged[0].RelatedVersions.Select(e => e.Id));
        // A queue started from w1 stays on the WEB 1080p source for episode 2, then goes on to x.
        Assert.Equal(["w1", "w2", "x"], queue.Select(e => e.Id));
    }

    [Theory]
    [InlineData("2024-03-01", "2024-03-01T15:59:00Z", true)]
    [InlineData("2024-03-01", "2024-03-01T16:01:00Z", false)]
    [InlineData("", "2024-03-01T15:59:00Z", true)]
    [InlineData("2024-02-29", "2024-03-01T10:00:00Z", false)]
    public void WatchDropLimitHoldsForThePortalDayOnly(string day, string later, bool reached)
    {
        // The clock is mutable, so the limit can be marked at 10:00Z and read at a later time.
        var now = DateTimeOffset.Parse("2024-03-01T10:00:00Z");
        var limit = new WatchDropDailyLimit(() => now, null);
        limit.MarkReached(7, day);
        now = DateTimeOffset.Parse(later);

        // 15:59Z still counts as 2024-03-01 and 16:01Z does not, so the portal's day ends at 16:00
        // UTC. An empty day counts as the current one, and a mark for 02-29 no longer holds on
        // 03-01.
        Assert.Equal(reached, limit.IsReached(7));
        // Account 8 was never marked, so its limit is never reached.
        Assert.False(limit.IsReached(8));
    }

    [Theory]
    [InlineData("CD001", MediaContainerKind.Iso)]
    [InlineData("BEA01", MediaContainerKind.Iso)]
    [InlineData("XX001", MediaContainerKind.Unknown)]
    public async Task RemoteDiscImageIsRecognisedByItsVolumeDescriptor(string identifier, MediaContainerKind expected)
    {
        var image = new byte[40_000];
        // ISO 9660 volume descriptors start at sector 16 (16 × 2048 = 32768), and the identifier
        // follows the one type byte, at 32769. CD001 is the ISO 9660 marker and BEA01 is the UDF
        // one.
        Encoding.ASCII.GetBytes(identifier).CopyTo(image, 32_769);
        using var server = new RangeServer(image);

        Assert.Equal(expected, await MediaContainerProbe.ReadAsync(server.Url));
    }

    /// <summary>
    /// Stands in for Emby servers by host: a route with status OK signs the viewer in and passes the
    /// scope check; any other status answers every request with it.
    /// </summary>
    sealed class Routes(Func<string, HttpStatusCode> status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The status is chosen by host, so each route can answer differently.
            var code = status(request.RequestUri!.Host);
            var path = request.RequestUri.AbsolutePath;
            // A route that is not OK answers "{}" with its status. An OK route answers sign-in,
            // public info and views, and any other path gets a user with a policy.
            var body = code != HttpStatusCode.OK ? "{}"
                : path.EndsWith("/Users/AuthenticateByName") ? """{"AccessToken":"tok","User":{"Id":"u1","Name":"viewer"}}"""
                : path.EndsWith("/System/Info/Public") ? """{"Id":"server"}"""
                : path.EndsWith("/Views") ? """{"Items":[]}""" : """{"Id":"u1","Policy":{}}""";
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// A loopback HTTP server that answers single byte ranges of one file.
    /// </summary>
    sealed class RangeServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Uri Url { get; }

        public RangeServer(byte[] file)
        {
            // Binding port 0 lets the system pick a free loopback port. That port is then reused
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = new Uri($"http://127.0.0.1:{port}/disc.iso");
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Once the listener is stopped, GetContextAsync throws and the loop ends.
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    // Only a "bytes=first-last" header is handled. For example, bytes=32768-34815
                    // returns 2048 bytes with Content-Range "bytes 32768-34815/40000".
                    var range = context.Request.Headers["Range"]!["bytes=".Length..].Split('-');
                    // The last byte is clamped to the file's end, so a range past 39999 returns
                    // only what exists.
                    long first = long.Parse(range[0]), last = Math.Min(long.Parse(range[1]), file.Length - 1);
                    context.Response.StatusCode = 206;
                    context.Response.ContentLength64 = last - first + 1;
                    context.Response.AddHeader("Content-Range", $"bytes {first}-{last}/{file.Length}");
                    await context.Response.OutputStream.WriteAsync(file.AsMemory((int)first, (int)(last - first + 1)));
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Stopping the listener also ends the accept loop in the background task.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
