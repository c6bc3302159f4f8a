/*
 * Reads the site's torrent list, detail pages and torrent files for the Resources page. With a
 * site cookie in the credential store it asks the site itself, sending the cookie; without one the
 * portal relays list and detail requests with the member's site access. A redirect from the site
 * (to its login page) means the cookie no longer works. Every list and detail page read is kept on
 * disk; when the network is down, a page read within seven days is shown instead and
 * UsedCachedPage says so. The cookie can be imported (checked against the site first), backed up
 * to and restored from the portal, and cleared.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class SiteResourceService : IDisposable
{
    private static readonly Uri Site = new("https://obvirel.me/");
    private static readonly TimeSpan CacheAge = TimeSpan.FromDays(7);
    private readonly PortalClient _portal;
    private readonly ISessionStore _cookie;
    private readonly HttpClient _http;
    private readonly string _cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "SiteCache");

    /// <summary>
    /// handler replaces the network to the site (tests); redirects are not followed, so the cookie
    /// never reaches another host and a login redirect shows as such.
    /// </summary>
    public SiteResourceService(PortalClient portal, ISessionStore cookie, HttpMessageHandler? handler)
    {
        _portal = portal;
        _cookie = cookie;
        _http = new HttpClient(handler ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PelleNor/0.7.2");
    }

    public bool HasCookie => !string.IsNullOrEmpty(_cookie.Read());

    /// <summary>
    /// True when the last ListAsync fell back to the disk copy because the network was down.
    /// </summary>
    public bool UsedCachedPage { get; private set; }

    /// <summary>
    /// page counts from 1 (the site's own page parameter counts from 0). refresh asks for a fresh
    /// page: the portal skips its cache and a network failure is not covered by the disk copy.
    /// </summary>
    public async Task<SitePage> ListAsync(string query, int category, int page, bool refresh, CancellationToken token)
    {
        UsedCachedPage = false;
        var (html, cached) = await ReadPageAsync($"list|{query}|{category}|{page}", refresh,
            $"torrents.php?search={Uri.EscapeDataString(query)}&cat={category}&page={page - 1}",
            "list", $"query={Uri.EscapeDataString(query)}&categoryId={category}&page={page}&forceRefresh={(refresh ? 1 : 0)}", token);
        UsedCachedPage = cached;
        return SiteResourceParser.List(html, page);
    }

    public async Task<SiteDetail> DetailAsync(long id, CancellationToken token) =>
        SiteResourceParser.Detail((await ReadPageAsync($"detail|{id}", false, $"details.php?id={id}&hit=1", "detail", $"id={id}", token)).Html, id);

    /// <summary>
    /// The torrent file; it is tied to the member's own site account, so it needs the cookie.
    /// </summary>
    public async Task<byte[]> DownloadAsync(long id, CancellationToken token)
    {
        var cookie = _cookie.Read();
        if (string.IsNullOrEmpty(cookie)) throw new InvalidOperationException("下载种子需要站点 Cookie，请先导入或从云端恢复。");
        using var response = await SiteAsync($"download.php?id={id}", cookie, token);
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// Checks the cookie against the site's list page before keeping it; backup also hands it to
    /// the portal.
    /// </summary>
    public async Task ImportCookieAsync(string cookie, bool backup, CancellationToken token)
    {
        cookie = cookie.Trim();
        if (cookie.Length == 0) throw new InvalidOperationException("请粘贴站点 Cookie。");
        using (await SiteAsync("torrents.php", cookie, token)) { }
        _cookie.Save(cookie);
        if (backup) await _portal.BackupSiteCookieAsync(cookie, token);
    }

    /// <summary>
    /// False when the portal holds no cookie; the local one is then left as it was.
    /// </summary>
    public async Task<bool> RestoreCloudCookieAsync(CancellationToken token)
    {
        var cloud = await _portal.SiteCookieAsync(token);
        if (!cloud.HasCookie || string.IsNullOrWhiteSpace(cloud.Cookie)) return false;
        _cookie.Save(cloud.Cookie.Trim());
        return true;
    }

    /// <summary>
    /// cloud also removes the portal's copy.
    /// </summary>
    public async Task ClearCookieAsync(bool cloud, CancellationToken token)
    {
        _cookie.Clear();
        if (cloud) await _portal.ClearSiteCookieAsync(token);
    }

    public void ClearCache()
    {
        if (Directory.Exists(_cache)) Directory.Delete(_cache, true);
    }

    /// <summary>
    /// One page's HTML, from the site with the cookie or through the portal relay, saved to the
    /// disk copy. Only a transport failure or a timeout (no HTTP status) falls back to a copy
    /// younger than seven days, and not when refresh asks for a fresh page.
    /// </summary>
    private async Task<(string Html, bool Cached)> ReadPageAsync(string key, bool refresh, string path, string action, string relay, CancellationToken token)
    {
        var file = Path.Combine(_cache, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".html");
        string html;
        try
        {
            var cookie = _cookie.Read();
            if (string.IsNullOrEmpty(cookie)) html = (await _portal.ResourceRelayAsync(action, relay, token)).Text("html");
            else
            {
                using var response = await SiteAsync(path, cookie, token);
                html = await response.Content.ReadAsStringAsync(token);
            }
        }
        catch (Exception error) when (!refresh && !token.IsCancellationRequested &&
            error is HttpRequestException { StatusCode: null } or TaskCanceledException &&
            File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < CacheAge)
        {
            return (await File.ReadAllTextAsync(file, token), true);
        }
        Directory.CreateDirectory(_cache);
        await File.WriteAllTextAsync(file, html, token);
        return (html, false);
    }

    /// <summary>
    /// A GET on the site with the cookie; a redirect (the site sends a signed-out visitor to its
    /// login page) and a failure status throw.
    /// </summary>
    private async Task<HttpResponseMessage> SiteAsync(string path, string cookie, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Site, path));
        request.Headers.TryAddWithoutValidation("Cookie", cookie);
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            response.Dispose();
            throw new InvalidOperationException("站点 Cookie 无效或已过期，请重新导入。");
        }
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            response.Dispose();
            throw new HttpRequestException($"站点请求失败（HTTP {(int)status}）。", null, status);
        }
        return response;
    }

    public void Dispose() => _http.Dispose();
}
