/*
 * Checks the Emby media jobs against a fake server and a temp folder: EmbyService lists a library
 * page by page and parses items and their version labels (Pure first once sorted), finds a movie's
 * versions by any of its provider ids, and turns error answers into HttpRequestException;
 * EmbyGrouping merges copies of one work only when kind, provider ids, catalog keys and years allow
 * it, and turns episode files listed as movies into one virtual series; EmbyVersions matches
 * episodes across groups, marks missing ones unavailable and offers Pure sources first;
 * EmbyCatalogStore keeps a synced catalog across restarts, refetches stale works, and rejects or
 * ignores unsafe and corrupt data.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// Every test builds its own inputs from small helpers. FakeEmby takes the place of the HTTP
/// transport under EmbyService: it answers each request from a per-test function and records the
/// request, so assertions can read query strings and headers afterwards. Work creates bare EmbyItem
/// records that tests reshape with `with` expressions, and Playback wraps one stream variant for
/// EmbyVersions.Choices. The store tests share one call order, set out in Synced: Bootstrap,
/// Reconcile, SavePage, Finish. That order runs against a TempDir root, and the tests then reopen
/// the store or change its files on disk.
/// </summary>
public sealed class EmbyCatalogTests
{
    /// <summary>
    /// Poster and stream URLs are built on this base address, and FakeEmby asserts its host on
    /// every request. The token "tok" must come back both as api_key and as the X-Emby-Token
    /// header.
    /// </summary>
    static readonly EmbySession Session = new("https://emby.example/emby", "tok", "u1", "user", "dev");
    /// <summary>
    /// Each key is 64 copies of one hex digit, so the store accepts it. Digest2 differs from
    /// Digest1, so a manifest that carries Digest2 makes the stored work stale.
    /// </summary>
    static readonly string ServerKey = new('f', 64), WorkKey = new('a', 64), Digest1 = new('1', 64), Digest2 = new('2', 64);

    [Fact]
    public async Task ProviderVersionsAskForMoviesWithAnyOfTheIds()
    {
        var server = new FakeEmby(_ => (HttpStatusCode.OK, """{"TotalRecordCount":1,"Items":[{"Id":"m2","Name":"沙丘","Type":"Movie"}]}"""));
        using var emby = new EmbyService(new MemorySessionStore(), server);

        // The provider names are lowercased and joined with their values, Imdb before Tmdb, into
        // the single query value checked below.
        var item = Assert.Single((await emby.GetProviderVersionsAsync(Session, new Dictionary<string, string> { ["Imdb"] = "tt1160419", ["Tmdb"] = "438631" }))!);

        var query = System.Web.HttpUtility.ParseQueryString(Assert.Single(server.Requests).RequestUri!.Query);
        Assert.Equal(("m2", "imdb.tt1160419,tmdb.438631", "Movie"), (item.Id, query["AnyProviderIdEquals"], query["IncludeItemTypes"]));
    }

    [Fact]
    public async Task LibraryListingIsParsedFromTheServer()
    {
        // The second row has no Id, so the listing must drop it. Assert.Single then proves that
        // only m1 survived parsing.
        var server = new FakeEmby(_ => (HttpStatusCode.OK, """
            {"TotalRecordCount":2,"Items":[
              {"Id":"m1","Name":"Dune","Type":"Movie","ProductionYear":2021,"CatalogLabel":"REMUX",
               "ImageTags":{"Primary":"abc"},"RunTimeTicks":93600000000,
               "UserData":{"IsFavorite":true,"PlaybackPositionTicks":12345670000},
               "MediaStreams":[{"Type":"Video","Width":3840,"Height":1600,"ColorTransfer":"smpte2084"}]},
              {"Name":"row without id"}]}
            """));
        using var emby = new EmbyService(new MemorySessionStore(), server);

        var item = Assert.Single((await emby.GetLibraryItemsAsync(Session, "lib1"))!);

        Assert.Equal(("m1", "Dune", "Movie", 2021), (item.Id, item.Name, item.Type, item.Year));
        Assert.True(item.IsFavorite);
        // PlaybackPositionTicks counts 100-nanosecond ticks: 12345670000 / 10,000,000 = 1234.567
        // seconds, compared to six decimal places.
        Assert.Equal(1234.567, item.ResumeSeconds, 6);
        // Both flags come only from the video stream here: a width of 3840 with a height of 1600
        // must count as 4K, and the smpte2084 transfer must count as HDR.
        Assert.True(item.HasHdr && item.Is4K);
        // The URL is assembled from the session base, the item id, the Primary image tag, a fixed
        // maxHeight of 540 and the session token.
        Assert.Equal("https://emby.example/emby/Items/m1/Images/Primary?tag=abc&maxHeight=540&api_key=tok", item.PosterUrl);
        // A total of 2 fits in one page, so exactly one request is expected, and it carries the
        // token as a header.
        Assert.Equal("tok", Assert.Single(server.Requests).Headers.GetValues("X-Emby-Token").Single());
    }

    /// <summary>
    /// A normal library is read in pages of 200 sorted by SortName. With a total of 250, the second
    /// page starts at 200, gets 50 rows and ends the loop. The recently-added id sends no ParentId,
    /// sorts by DateCreated and stops after one page of 60, even though 250 are reported.
    /// </summary>
    [Theory]
    [InlineData("lib1", "lib1|SortName|0/200,200/200", 250)]
    [InlineData("obvirel.virtual.recently-added", "|DateCreated|0/60", 60)]
    public async Task LibraryIsPagedUntilTheTotalOrTheCap(string libraryId, string expectedRequests, int expectedCount)
    {
        var server = new FakeEmby(request =>
        {
            var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
            int start = int.Parse(query["StartIndex"]!), limit = int.Parse(query["Limit"]!);
            // The server returns rows from start up to the smaller of limit and 250 - start; for
            // start 200 and limit 200 that is 50 rows. Math.Max keeps the count at zero if start
            // ever passes 250.
            var rows = Enumerable.Range(start, Math.Max(0, Math.Min(limit, 250 - start)))
                .Select(i => $$"""{"Id":"m{{i}}","Name":"Film {{i}}","Type":"Movie"}""");
            return (HttpStatusCode.OK, $$"""{"TotalRecordCount":250,"Items":[{{string.Join(",", rows)}}]}""");
        });
        using var emby = new EmbyService(new MemorySessionStore(), server);

        var items = (await emby.GetLibraryItemsAsync(Session, libraryId))!;

        var sent = server.Requests.Select(r => System.Web.HttpUtility.ParseQueryString(r.RequestUri!.Query)).ToArray();
        Assert.Equal(expectedRequests, $"{sent[0]["ParentId"]}|{sent[0]["SortBy"]}|" + string.Join(",", sent.Select(q => q["StartIndex"] + "/" + q["Limit"])));
        // Counting distinct ids catches pages that overlap or repeat rows, which a plain count
        // would miss.
        Assert.Equal(expectedCount, items.Select(i => i.Id).Distinct().Count());
    }

    /// <summary>
    /// The message is taken from a JSON Message field or from an Error field. A body that is not
    /// JSON yields a generic text that carries the status code.
    /// </summary>
    [Theory]
    [InlineData(401, """{"Message":"Access token is invalid or expired."}""", "Access token is invalid or expired.")]
    [InlineData(500, """{"Error":"Library scan in progress"}""", "Library scan in progress")]
    [InlineData(502, "<html>Bad Gateway</html>", "Emby 请求失败（HTTP 502）。")]
    public async Task ServerErrorsBecomeHttpRequestExceptionsWithoutRetry(int status, string body, string message)
    {
        var server = new FakeEmby(_ => ((HttpStatusCode)status, body));
        using var emby = new EmbyService(new MemorySessionStore(), server);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => emby.GetLibraryItemsAsync(Session, "lib1"));

        Assert.Equal(message, error.Message);
        Assert.Equal((HttpStatusCode)status, error.StatusCode);
        // One recorded request shows that a failed call is not sent again.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task VersionLabelsAreReadFromTheServerAndPureComesFirst()
    {
        var server = new FakeEmby(_ => (HttpStatusCode.OK, """
            {"TotalRecordCount":3,"Items":[
              {"Id":"v1","Name":"Dune","Type":"Movie","CatalogLabel":"2160p HDR"},
              {"Id":"v2","Name":"Dune","Type":"Movie","CatalogLabel":"1080p Pure"},
              {"Id":"v3","Name":"Dune","Type":"Movie","CatalogLabel":"1080p"}]}
            """));
        using var emby = new EmbyService(new MemorySessionStore(), server);

        // Pure-labelled sources sort first, and the remaining two follow as v1 then v3.
        var sorted = EmbySourceOrdering.Sort((await emby.GetLibraryItemsAsync(Session, "lib1"))!);

        Assert.Equal([("v2", "1080p Pure"), ("v1", "2160p HDR"), ("v3", "1080p")], sorted.Select(v => (v.Id, v.SourceLabel)));
    }

    [Fact]
    public void TwoSourcesOfOneMovieBecomeOneWorkWithPureChoiceFirst()
    {
        // Only this copy carries a Tmdb id. Its `with` copy is the one whose id the merged work
        // must take, even though it is passed to Group second.
        var uhd = Work("Movie", "Dune", 2021, "438631") with { Id = "a1", SourceLabel = "4K HDR", PosterUrl = "https://emby.example/a1.jpg" };
        var hd = Work("Movie", "Dune (1080p WEB-DL)", 2021, "") with { Id = "b7", SourceLabel = "1080p", PosterUrl = "https://emby.example/b7.jpg" };
        // Source metadata replaces the item's own label, so this copy is offered as "1080p Pure"
        // rather than "1080p".
        hd.Sources = [new EmbySourceMetadata("src-b7", "1080p Pure")];

        var work = Assert.Single(EmbyGrouping.Group([hd, uhd]));
        // The playback holds a variant only for a1; b7's choice must still appear, built from its
        // source metadata.
        var choices = EmbyVersions.Choices(work, Playback(work.Id, ("src-a1", "4K HDR")));

        Assert.Equal("a1", work.Id);
        Assert.Equal(["a1", "b7"], work.RelatedVersions.Select(v => v.Id));
        // Pure outranks resolution, so the 1080p Pure source is offered before the 4K one.
        Assert.Equal([("b7", "src-b7", "1080p Pure"), ("a1", "src-a1", "4K HDR")], choices.Select(c => (c.Item.Id, c.MediaSourceId, c.Name)));
    }

    [Theory]
    [InlineData("Movie", "Dune", 2021, "", "Movie", "Dune", 1984, "", false)]              // years disagree
    [InlineData("Movie", "Dune", 2021, "", "Movie", "Dune", 0, "", true)]                  // an unknown year never vetoes
    [InlineData("Series", "Foo", 2019, "", "Series", "Foo 第二季", 2021, "", true)]         // a season marker excuses the year
    [InlineData("Series", "Foo", 2019, "", "Series", "Foo", 2021, "", false)]              // ...but only with a marker
    [InlineData("Movie", "Dune", 2021, "438631", "Movie", "Dune", 2021, "841", false)]     // a different provider id vetoes a title match
    [InlineData("Movie", "沙丘", 2021, "438631", "Movie", "Dune", 2021, "438631", true)]   // a shared provider id joins other titles
    [InlineData("Movie", "沙丘 Dune", 2021, "", "Movie", "沙丘", 2021, "", true)]            // the Chinese part of a mixed title matches
    [InlineData("Movie", "Dune", 2021, "", "Series", "Dune", 2021, "", false)]             // a movie never joins a series
    public void SameWorkFollowsKindProviderTitleAndYearRules(string leftType, string leftName, int leftYear, string leftTmdb,
        string rightType, string rightName, int rightYear, string rightTmdb, bool expected)
    {
        // Work sets a Tmdb provider id only for a non-empty value, so "" cases compare on title
        // and year alone.
        Assert.Equal(expected, EmbyGrouping.SameWork(Work(leftType, leftName, leftYear, leftTmdb) with { Id = "left" },
            Work(rightType, rightName, rightYear, rightTmdb) with { Id = "right" }));
    }

    [Theory]
    [InlineData("movie", "w1", "movie", "w1", true)]
    [InlineData("movie", "w1", "movie", "w2", false)]       // same title and year, but catalog keys differ
    [InlineData("", "", "movie", "w1", false)]              // one side without a directory kind cannot join on title
    [InlineData("movie", "w1", "unresolved", "w1", false)]  // an unresolved entry never joins
    public void DirectoryEntriesJoinOnlyOnEqualCatalogKeys(string leftKind, string leftKey, string rightKind, string rightKey, bool expected)
    {
        // The title and year are identical on both sides, so each verdict depends only on
        // DirectoryKind and CatalogWorkKey.
        var left = Work("Movie", "Dune", 2021, "") with { Id = "left", DirectoryKind = leftKind, CatalogWorkKey = leftKey };
        var right = Work("Movie", "Dune", 2021, "") with { Id = "right", DirectoryKind = rightKind, CatalogWorkKey = rightKey };
        Assert.Equal(expected, EmbyGrouping.SameWork(left, right));
    }

    [Theory]
    [InlineData("Movie", "狂怒", "/media/狂怒/狂怒.S01E03.1080p.mkv", 0, "", "狂怒", 1, 3)]   // marker only in the file name
    [InlineData("Video", "某剧 第二季 第十五集", "", 0, "", "某剧", 2, 15)]                   // Chinese numerals
    [InlineData("Episode", "Show 2023 E05", "", 2023, "Show", "Show", 1, 5)]                // a year before the episode is not a season
    [InlineData("Episode", "Show 2023 E05", "", 2023, "Show Season 2023", "Show", 2023, 5)] // unless the text calls it a season
    [InlineData("Movie", "Dune", "/media/Dune (2021)/Dune.mkv", 0, "", "", 0, 0)]           // a plain movie stays a movie
    public void EpisodeIdentityIsReadFromNamesAndFiles(string type, string name, string path, int season, string seriesName,
        string expectedSeries, int expectedSeason, int expectedEpisode)
    {
        // SeriesId is set to "s1" only when a series name is supplied; otherwise the item looks
        // like a loose file.
        var item = Work(type, name, 0, "") with { SeriesName = seriesName, SeriesId = seriesName.Length > 0 ? "s1" : "", MediaPath = path, SeasonNumber = season };

        var episode = EmbyEpisodeIdentity.PlaybackEpisode(item);

        // A plain movie must come back as the very same instance, not as a copy.
        if (expectedSeason == 0) { Assert.Same(item, episode); return; }
        Assert.Equal(("Episode", expectedSeries, expectedSeason, expectedEpisode),
            (episode.Type, episode.SeriesName, episode.SeasonNumber, episode.IndexNumber));
    }

    [Fact]
    public async Task EpisodeFilesListedAsMoviesFormOneVirtualSeriesThatIsNeverRequested()
    {
        // This file and the film share Tmdb 228150, yet it must not join the film because its name
        // marks it as an episode.
        var first = Work("Movie", "狂怒.S01E01", 0, "228150") with { Id = "e1" };
        // This file has no provider id and a mixed title; it must still land in the same series
        // through the Chinese part of its name.
        var second = Work("Movie", "狂怒 Fury S01E02", 0, "") with { Id = "e2" };
        var film = Work("Movie", "狂怒", 2014, "228150") with { Id = "fury" };

        var groups = EmbyGrouping.Group([first, second, film]);

        var series = Assert.Single(groups, g => g.Type == "Series");
        Assert.Equal("fury", Assert.Single(groups, g => g.Type == "Movie").Id);
        Assert.True(EmbyEpisodeIdentity.IsVirtual(series.Id));
        Assert.Equal("狂怒", series.Name);
        Assert.Equal([1], series.AvailableSeasons);
        Assert.Equal(["e1", "e2"], series.RelatedVersions.Select(v => v.Id).Order());
        // Episodes in a virtual series point at its id and have their provider ids emptied, so
        // they can no longer merge with the film through 228150.
        Assert.All(series.RelatedVersions, v => Assert.Equal((series.Id, 0), (v.SeriesId, v.ProviderIds.Count)));
        // An episode of a differently titled show gets a different virtual series id.
        Assert.NotEqual(series.Id, EmbyEpisodeIdentity.PlaybackEpisode(Work("Movie", "怒火.S01E01", 0, "")).SeriesId);

        var server = new FakeEmby(_ => (HttpStatusCode.OK, """{"Items":[]}"""));
        using var emby = new EmbyService(new MemorySessionStore(), server);
        // A virtual series id is refused with InvalidOperationException before any HTTP request is
        // made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => emby.GetEpisodesAsync(Session, series.Id));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void EpisodeVersionsComeFromTheSameSeasonAndNumberAndMissingOnesAreUnavailable()
    {
        EmbyItem Ep(string id, int season, int number, string label) =>
            Work("Episode", $"E{number}", 0, "") with { Id = id, SeasonNumber = season, IndexNumber = number, SourceLabel = label };
        // Episode S1E3 of group A is playing. Group B has season 1 without episode 3, group C has
        // episode 3 only in season 2, and group D has S1E3.
        var current = Ep("a3", 1, 3, "A组");
        var groups = new IReadOnlyList<EmbyItem>[]
        {
            [Ep("a1", 1, 1, "A组"), Ep("a2", 1, 2, "A组"), current],
            [Ep("b1", 1, 1, "B组"), Ep("b2", 1, 2, "B组")],
            [Ep("c3", 2, 3, "C组")],
            [Ep("d3", 1, 3, "D组")],
        };

        var matched = EmbyVersions.MatchEpisode(current, groups);
        var choices = EmbyVersions.Choices(matched, Playback("a3", ("src-a3", "1080p")));

        // Only a3 and d3 match both season and number, so C's E3 is excluded. C also does not
        // appear among the unavailable labels, while B does.
        Assert.Equal(["a3", "d3"], matched.RelatedVersions.Select(v => v.Id));
        Assert.Equal(["B组"], matched.UnavailableVersionLabels);
        var missing = Assert.Single(choices, c => !c.IsAvailable);
        // The unavailable choice has no media source id, and its name joins B's label with a fixed
        // notice.
        Assert.Equal(("", "B组 · 当前季集暂无片源"), (missing.MediaSourceId, missing.Name));
    }

    [Fact]
    public void CatalogStoreKeepsASyncedWorkAcrossRestartWithoutSecrets()
    {
        using var dir = new TempDir();
        Synced(dir.Root);

        // The reopened store must rebuild everything from the files written by Synced, since no
        // state is shared in memory.
        var reopened = new EmbyCatalogStore(Session, 7, dir.Root);
        var (libraries, cached, complete) = reopened.Home();
        // m2 belongs to the same work as m1, so looking up m2 yields the whole catalog, whose
        // first related item is m1.
        var catalog = reopened.Catalog("m2")!.Value;
        var dune = catalog.GetProperty("relatedItems")[0];

        Assert.True(complete);
        Assert.Equal([new EmbyLibrary("lib1", "电影", "movies")], libraries);
        Assert.Equal(WorkKey, cached["m1"].Work);
        Assert.True(cached["m1"].Entry.GetProperty("UserData").GetProperty("IsFavorite").GetBoolean());
        Assert.Equal("lib1", reopened.LibraryMap()["m1"]);
        // The stored Path keeps only the file name, so the D:\Films folder and the ?x=1 query are
        // gone.
        Assert.Equal("Dune.2021.mkv", dune.GetProperty("Path").GetString());
        // The favorite flag comes from the manifest's parentUserData for m1, merged into the
        // catalog entry.
        Assert.True(dune.GetProperty("UserData").GetProperty("IsFavorite").GetBoolean());
        // The page carried "secret-token" as AccessToken and inside an image URL, and no file on
        // disk may contain it.
        Assert.DoesNotContain(Directory.GetFiles(dir.Root, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("secret-token"));
        // The digest is unchanged, so reconciling the same manifest again asks for nothing.
        Assert.Empty(reopened.Reconcile(Manifest(Digest1)));
    }

    [Theory]
    [InlineData(true)]   // the manifest names a new digest
    [InlineData(false)]  // the stored work file was deleted
    public void ReconcileAsksAgainForAStaleWorkAndFinishDropsOldFiles(bool digestChanged)
    {
        using var dir = new TempDir();
        var store = Synced(dir.Root);
        var digest = digestChanged ? Digest2 : Digest1;
        // Deleting the only key-digest file leaves the manifest unchanged, but the work must still
        // be requested again.
        if (!digestChanged) File.Delete(WorkFiles(dir.Root).Single());

        Assert.Equal([WorkKey], store.Reconcile(Manifest(digest)));
        store.SavePage(Page(digest));
        store.Finish();

        // After Finish, exactly one work file remains, named after the key and the new digest.
        Assert.Equal([$"{WorkKey}-{digest}.json"], WorkFiles(dir.Root).Select(Path.GetFileName));
        Assert.NotNull(store.Catalog("m1"));
    }

    [Theory]
    [InlineData("bootstrap")]  // a server key that is not 64 hex digits would pick a folder
    [InlineData("reconcile")]  // a manifest without its permission list
    [InlineData("page")]       // a work key that walks out of the folder
    public void StoreRejectsUnsafeInputBeforeChangingAnything(string step)
    {
        using var dir = new TempDir();
        var store = Synced(dir.Root);
        // The snapshot covers the parent of Root, so any file written by a path that escapes Root
        // would also show up as a change.
        var before = Snapshot(dir.Path);
        Action act = step switch
        {
            "bootstrap" => () => store.Bootstrap(Json("""{"serverKey":"../../outside","libraries":[]}""")),
            "reconcile" => () => store.Reconcile(Json("""{"works":[],"libraries":[]}""")),
            _ => () => store.SavePage(Json($$"""{"works":[{"key":"../../escape","digest":"{{Digest1}}","catalog":{} } ]}""")),
        };

        // All three inputs must be rejected with InvalidDataException. The checks that follow show
        // that the files on disk and the store's served state stayed as Synced left them.
        Assert.Throws<InvalidDataException>(act);

        Assert.Equal(before, Snapshot(dir.Path));
        Assert.True(store.Home().Complete);
        Assert.NotNull(store.Catalog("m1"));
    }

    [Theory]
    [InlineData("state.json")]
    [InlineData("work")]
    public void CorruptFilesReadAsMissingInsteadOfThrowing(string target)
    {
        using var dir = new TempDir();
        Synced(dir.Root);
        var file = target == "work" ? WorkFiles(dir.Root).Single()
            : Directory.GetFiles(dir.Root, "state.json", SearchOption.AllDirectories).Single();
        // The text starts like JSON but is cut off, so parsing either file fails.
        File.WriteAllText(file, "{ \"Digests\": [ not json");

        var reopened = new EmbyCatalogStore(Session, 7, dir.Root);

        Assert.Null(reopened.Catalog("m1"));
        // A corrupt state.json makes the reopened store incomplete. A corrupt work file leaves
        // Home complete, but that work's catalog reads as null.
        Assert.Equal(target == "work", reopened.Home().Complete);
    }

    static EmbyItem Work(string type, string name, int year, string tmdb) =>
        new("", name, type, "", "mkv", "", "", year, 0, 0, 0, false, false, false, false, null)
        { ProviderIds = tmdb.Length > 0 ? new() { ["Tmdb"] = tmdb } : new() };

    static EmbyPlayback Playback(string itemId, (string Id, string Name) variant)
    {
        // There is one DirectPlay variant whose URL sits on the fake host, and it is offered both
        // as the chosen variant and as the only entry in the list.
        var only = new EmbyPlaybackVariant(variant.Id, new Uri($"https://emby.example/emby/Videos/{itemId}/stream.mkv"), null, "DirectPlay", variant.Name, 0);
        return new EmbyPlayback(itemId, "play", only, 0, [only]);
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so it stays readable after the document is
    /// gone.
    /// </summary>
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    const string Libraries = """[{"id":"lib1","name":"电影","collectionType":"movies"}]""";

    /// <summary>
    /// The manifest allows m1 and m2 as parents, names the single work with the given digest, and
    /// gives m1 a favorite flag.
    /// </summary>
    static JsonElement Manifest(string digest) => Json($$"""
        {"allowedParentIDs":["m1","m2"],"works":[{"key":"{{WorkKey}}","digest":"{{digest}}"}],
         "parentUserData":{"m1":{"IsFavorite":true} },"libraries":{{Libraries}} }
        """);

    /// <summary>
    /// The page holds the full catalog for WorkKey. Its Path and its AccessToken and api_key values
    /// let the store tests check what is stripped before saving.
    /// </summary>
    static JsonElement Page(string digest) => Json($$"""
        {"works":[{"key":"{{WorkKey}}","digest":"{{digest}}","catalog":{
          "relatedItems":[
            {"Id":"m1","Name":"Dune","Path":"D:\\Films\\Dune.2021.mkv?x=1","AccessToken":"secret-token",
             "ImageUrl":"https://emby.example/emby/Items/m1/Images/Primary?api_key=secret-token"},
            {"Id":"m2","Name":"Dune (1080p)"}],
          "libraryIDs":{"m1":"lib1","m2":"lib1"} } } ]}
        """);

    /// <summary>
    /// A fresh store knows no works, so Reconcile must ask for WorkKey. Finish comes last, after
    /// the page is saved.
    /// </summary>
    static EmbyCatalogStore Synced(string root)
    {
        var store = new EmbyCatalogStore(Session, 7, root);
        store.Bootstrap(Json($$"""{"serverKey":"{{ServerKey}}","libraries":{{Libraries}},"entries":[]}"""));
        Assert.Equal([WorkKey], store.Reconcile(Manifest(Digest1)));
        store.SavePage(Page(Digest1));
        store.Finish();
        return store;
    }

    /// <summary>
    /// Only work files contain a hyphen in their names; state.json does not match the pattern.
    /// </summary>
    static string[] WorkFiles(string root) => Directory.GetFiles(root, "*-*.json", SearchOption.AllDirectories);

    /// <summary>
    /// Relative path mapped to content, so two snapshots compare equal only if no file was added,
    /// removed or rewritten.
    /// </summary>
    static Dictionary<string, string> Snapshot(string path) => Directory.GetFiles(path, "*", SearchOption.AllDirectories)
        .ToDictionary(f => Path.GetRelativePath(path, f), File.ReadAllText);

    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A GUID gives each test its own folder, so tests running in parallel never share files.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "emby-catalog-tests-" + Guid.NewGuid().ToString("N"));
        // The store's root sits one level down, so a path that escaped it would still land here.
        public string Root => System.IO.Path.Combine(Path, "root");
        /// <summary>
        /// The delete is recursive and runs only if the folder was created.
        /// </summary>
        public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
    }

    sealed class FakeEmby(Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request to any host other than emby.example fails the test at once.
            Assert.Equal("emby.example", request.RequestUri!.Host);
            Requests.Add(request);
            var (status, body) = answer(request);
            // Every answer is labelled application/json, even the HTML body used by the error
            // test.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
