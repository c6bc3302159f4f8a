/*
 * Checks SiteResourceService against a stand-in site and portal: with the cookie the site is asked
 * directly (list, detail, torrent file) and its pages parsed; without one the portal relays the
 * list and a torrent file is refused; an imported cookie is checked against the site first; the
 * cloud copy restores and clears; and a page read earlier stands in only while the network is down.
 */
using System.Net;
using System.Text;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// A stand-in for any server: answer decides each reply (or throws, as a dead network does), and
/// every request is kept with its cookie and body.
/// </summary>
public sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// One record per request: the method, the path and query without the host, the Cookie header
    /// values joined with "; " (or "" when there is none), and the body text (or "" when there is
    /// no content).
    /// </summary>
    public sealed record Seen(string Method, string Url, string Cookie, string Body);
    /// <summary>
    /// Requests are added in the order they arrive, so a test can read Requests[0] as the first
    /// call and Requests[1] as the second.
    /// </summary>
    public List<Seen> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The body is read before answer runs, so the answer function and the recorded Seen both
        // get the same text.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        // PathAndQuery drops the scheme and host, which lets the tests compare plain strings such
        // as "/download.php?id=9".
        Requests.Add(new(request.Method.Method, request.RequestUri!.PathAndQuery, request.Headers.TryGetValues("Cookie", out var c) ? string.Join("; ", c) : "", body));
        // If answer throws, the exception leaves SendAsync and reaches the service the way a
        // network failure would.
        return answer(request, body);
    }

    public static HttpResponseMessage Reply(string text, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(text, Encoding.UTF8) };
}

public sealed class SiteResourceServiceTests
{
    /// <summary>
    /// The tests expect this row to parse as Id 7, Title "Show.S01E02.1080p", Category "电视剧",
    /// CategoryId 401, Size "1.5 GB" and Seeders 12. The href uses &amp;amp;, which must come back
    /// as a plain &amp; in the detail request. The page=2 link is the only link on the page that
    /// points to a further page.
    /// </summary>
    const string ListPage = """
        <table><tr><td><a href="torrents.php?cat=401"><img alt="电视剧"></a></td>
        <td><a href="details.php?id=7&amp;hit=1"><b>Show.S01E02.1080p</b></a></td><td></td>
        <td><span title="2024-05-01 10:00">1天</span></td><td>1.5 GB</td><td>12</td><td>3</td><td>40</td><td>u</td></tr></table>
        <a href="torrents.php?page=2">下一页</a>
        """;

    /// <summary>
    /// By default the site answers ListPage and the portal answers portalReply to every request. A
    /// null cookie leaves the site cookie store empty. The portal client has its own session store
    /// ("tok"), kept apart from the site cookie store the service reads and writes.
    /// </summary>
    static (SiteResourceService Service, FakeServer Site, FakeServer Portal, MemorySessionStore Cookie) Create(string? cookie, Func<HttpRequestMessage, string, HttpResponseMessage>? site = null, string portalReply = "{}")
    {
        var siteServer = new FakeServer(site ?? ((_, _) => FakeServer.Reply(ListPage)));
        var portalServer = new FakeServer((_, _) => FakeServer.Reply(portalReply));
        var store = new MemorySessionStore(cookie);
        return (new SiteResourceService(new PortalClient(new MemorySessionStore("tok"), new Uri("https://portal.example"), portalServer), store, siteServer), siteServer, portalServer, store);
    }

    [Fact]
    public async Task WithTheCookieTheSiteIsAskedAndItsPagesParsed()
    {
        // The site answers details.php with a title and a 副标题 row, and every other path with
        // ListPage.
        var (service, site, portal, _) = Create("uid=1; pass=x", (request, _) => FakeServer.Reply(
            request.RequestUri!.AbsolutePath == "/details.php" ? "<h1>Show.S01E02.1080p [免费]</h1><table><tr><td>副标题</td><td>第二集</td></tr></table>" : ListPage));
        var page = await service.ListAsync("show " + Guid.NewGuid(), 401, 2, false, default);
        var detail = await service.DetailAsync(7, default);
        // The space in the query is sent as %20.
        Assert.StartsWith("/torrents.php?search=show%20", site.Requests[0].Url);
        Assert.EndsWith("&cat=401&page=1", site.Requests[0].Url);
        // Both the list request and the detail request carry the stored cookie exactly as it was
        // stored.
        Assert.Equal(["uid=1; pass=x", "uid=1; pass=x"], site.Requests.Select(r => r.Cookie));
        Assert.Equal((7L, "Show.S01E02.1080p", "电视剧", 401, "1.5 GB", 12), (page.Items[0].Id, page.Items[0].Title, page.Items[0].Category, page.Items[0].CategoryId, page.Items[0].Size, page.Items[0].Seeders));
        Assert.Equal((2, true, false), (page.Page, page.HasNext, service.UsedCachedPage));
        // An apostrophe inside a double-quoted attribute belongs to the value.
        Assert.Equal("Kids' TV", SiteResourceParser.List(ListPage.Replace("电视剧", "Kids' TV"), 1).Items[0].Category);
        // The &amp; from the list page's link reaches the site as "&hit=1". The subtitle is read
        // from the cell after 副标题.
        Assert.Equal(("/details.php?id=7&hit=1", "Show.S01E02.1080p", "第二集"), (site.Requests[1].Url, detail.Torrent.Title, detail.Torrent.Subtitle));
        // When a cookie is present, the portal is never contacted.
        Assert.Empty(portal.Requests);
    }

    [Fact]
    public async Task WithoutACookieThePortalRelaysTheListAndATorrentFileIsRefused()
    {
        // The portal wraps the site HTML as a JSON string under "html", and the service parses it
        // the same way as HTML read from the site.
        var (service, site, portal, _) = Create(null, portalReply: """{"html":""" + System.Text.Json.JsonSerializer.Serialize(ListPage) + "}");
        var page = await service.ListAsync("", 0, 1, true, default);
        Assert.Equal(7L, page.Items.Single().Id);
        Assert.Contains("\"action\":\"list\"", portal.Requests[0].Body);
        Assert.Contains("\"query\":\"query=\\u0026categoryId=0\\u0026page=1\\u0026forceRefresh=1\"", portal.Requests[0].Body);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(7, default));
        Assert.Empty(site.Requests);
    }

    [Fact]
    public async Task TheTorrentFileComesFromTheSiteWithTheCookie()
    {
        // Every site request gets the raw bytes 100 and 101.
        var (service, site, _, _) = Create("uid=1", (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([100, 101]) });
        Assert.Equal([100, 101], await service.DownloadAsync(9, default));
        // Seen is a record, so this compares by value: a GET with the path, the cookie and an
        // empty body.
        Assert.Equal(new FakeServer.Seen("GET", "/download.php?id=9", "uid=1", ""), site.Requests.Single());
    }

    [Fact]
    public async Task AnImportedCookieIsCheckedFirstAndBackedUpOnRequest()
    {
        var valid = false;
        // While valid is false, the site answers 302 Found with no body, and the import counts
        // that as a rejected cookie.
        var (service, site, portal, store) = Create(null, (_, _) => valid ? FakeServer.Reply(ListPage) : FakeServer.Reply("", HttpStatusCode.Found));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportCookieAsync(" uid=2 ", true, default));
        // A cookie that fails the check is never stored.
        Assert.Null(store.Value);
        valid = true;
        await service.ImportCookieAsync(" uid=2 ", true, default);
        // The stored cookie is trimmed. Requests[1] is the second, passing check, and it already
        // used the trimmed value.
        Assert.Equal(("uid=2", "uid=2", true), (store.Value, site.Requests[1].Cookie, service.HasCookie));
        // Single() proves the failed import made no portal request; only the successful import
        // backs the cookie up.
        Assert.Equal(("POST", "/api/portal/resources/cookie", """{"cookie":"uid=2"}"""), (portal.Requests.Single().Method, portal.Requests[0].Url, portal.Requests[0].Body));
    }

    [Theory]
    [InlineData("""{"hasCookie":true,"cookie":" uid=3 ","updatedAtMs":5}""", true, "uid=3")]
    [InlineData("""{"hasCookie":false}""", false, "old")]
    public async Task TheCloudCookieRestoresOnlyWhenThePortalHasOne(string reply, bool restored, string kept)
    {
        // The store starts with "old", so the second case can show the cookie is kept when the
        // portal has none.
        var (service, _, _, store) = Create("old", portalReply: reply);
        // In the first case the cloud value " uid=3 " is trimmed to "uid=3" when it is restored.
        Assert.Equal(restored, await service.RestoreCloudCookieAsync(default));
        Assert.Equal(kept, store.Value);
    }

    [Fact]
    public async Task ClearingTouchesTheCloudCopyOnlyWhenAsked()
    {
        var (service, _, portal, store) = Create("uid=4");
        await service.ClearCookieAsync(false, default);
        // Clearing without the cloud flag empties the local store and sends nothing to the portal.
        Assert.Equal((null, false, 0), (store.Value, service.HasCookie, portal.Requests.Count));
        await service.ClearCookieAsync(true, default);
        // Single() counts every portal request so far, so only the second clear reached the
        // portal.
        Assert.Equal("DELETE /api/portal/resources/cookie", $"{portal.Requests.Single().Method} {portal.Requests[0].Url}");
    }

    [Fact]
    public async Task AReadPageStandsInOnlyWhileTheNetworkIsDown()
    {
        var state = "up";
        // "down" throws as an unreachable network would, and any other state returns a 500.
        var (service, _, _, _) = Create("uid=5", (_, _) => state switch
        {
            "up" => FakeServer.Reply(ListPage),
            "down" => throw new HttpRequestException("no route"),
            _ => FakeServer.Reply("", HttpStatusCode.InternalServerError)
        });
        var query = Guid.NewGuid().ToString();
        // This first read, made while the network is up, is what the later reads can fall back to.
        await service.ListAsync(query, 0, 1, false, default);
        state = "down";
        Assert.Equal(7L, (await service.ListAsync(query, 0, 1, false, default)).Items.Single().Id);
        Assert.True(service.UsedCachedPage);
        // A forced refresh never falls back to the saved page.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ListAsync(query, 0, 1, true, default));
        // Page 2 was never read, so there is nothing to stand in for it.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ListAsync(query, 0, 2, false, default));
        state = "error";
        // A 500 reply is a server error, not a dead network, so it surfaces instead of the saved
        // page.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ListAsync(query, 0, 1, false, default));
        state = "down";
        service.ClearCache();
        // After ClearCache the same failure has nothing to fall back on and throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ListAsync(query, 0, 1, false, default));
        Assert.False(service.UsedCachedPage);
    }
}
