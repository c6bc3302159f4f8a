/*
 * The member's Emby data kept on the portal and the portal's other services: the Emby cloud
 * config (account, token and routes), the backup of external Emby accounts, resume dates exchanged
 * per server scope, the library order with its revision (a stale revision comes back as 409
 * Conflict), watch-drop claims, the shared metadata supplement, the site resource relay, the
 * backed-up site cookie and the member's cloud downloaders.
 * Records travel in the portal's camelCase JSON; replies that lack the fields a record needs are
 * rejected or left out rather than handed on half empty.
 */
using System.IO;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient : ILibraryOrderApi
{
    /// <summary>
    /// The stored config under reply.config; null when the member has none. Missing fields read as
    /// empty and routes without an address are dropped; a config without a server is rejected.
    /// </summary>
    public async Task<EmbyCloudConfig?> GetEmbyCloudAsync(CancellationToken token = default)
    {
        var value = JsonData.Get(await GetAsync("emby/cloud", token), "config");
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        var config = value.ValueKind == JsonValueKind.Object ? value.Deserialize<EmbyCloudConfig>(JsonOptions) : null;
        if (config is null || string.IsNullOrWhiteSpace(config.ServerUrl)) throw new InvalidDataException("云端 Emby 配置不完整。");
        return config with
        {
            LoginName = config.LoginName ?? "", Password = config.Password ?? "", AccessToken = config.AccessToken ?? "",
            UserId = config.UserId ?? "", DisplayName = config.DisplayName ?? "",
            Routes = (config.Routes ?? []).Where(r => r is { Url.Length: > 0 }).Select(r => r with { Id = r.Id ?? "", Name = r.Name ?? "" }).ToArray()
        };
    }

    public Task BackupEmbyCloudAsync(EmbyCloudConfig config, CancellationToken token = default) =>
        PostAsync("emby/cloud", new { config }, token);

    /// <summary>
    /// The external accounts backed up for owner, as the portal holds them.
    /// </summary>
    public async Task<EmbyServerAccount[]> RestoreExternalEmbyAsync(long owner, CancellationToken token = default) =>
        Accounts(await GetAsync($"emby/external?owner={owner}", token));

    /// <summary>
    /// Replaces owner's backup with accounts and returns the list the portal kept.
    /// </summary>
    public async Task<EmbyServerAccount[]> BackupExternalEmbyAsync(long owner, EmbyServerAccount[] accounts, CancellationToken token = default) =>
        Accounts(await PostAsync("emby/external", new { owner, accounts }, token));

    /// <summary>
    /// Entries of reply.accounts without an id or a usable session are left out.
    /// </summary>
    private static EmbyServerAccount[] Accounts(JsonElement reply) =>
        JsonData.Array(reply, "accounts").Where(a => a.ValueKind == JsonValueKind.Object)
            .Select(a => a.Deserialize<EmbyServerAccount>(JsonOptions))
            .Where(a => a is { Id.Length: > 0, Session: { ServerUrl.Length: > 0, AccessToken.Length: > 0, UserId.Length: > 0 } })
            .Select(a => a! with { Label = a.Label ?? "", ServerId = a.ServerId ?? "", Session = a.Session with { UserName = a.Session.UserName ?? "", DeviceId = a.Session.DeviceId ?? "" } })
            .ToArray();

    /// <summary>
    /// Sends the queued local play dates of one server scope and returns the portal's dates for
    /// that scope by item id, the latest date winning when an id repeats.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, EmbyResumeDate>> EmbyResumeAsync(long owner, string scope, EmbyResumeDate[] dates, CancellationToken token = default)
    {
        var reply = await PostAsync("emby/resume", new { owner, scope, dates }, token);
        var result = new Dictionary<string, EmbyResumeDate>(StringComparer.Ordinal);
        foreach (var row in JsonData.Array(reply, "dates"))
        {
            var date = new EmbyResumeDate(row.Text("id"), row.Number("position"), row.Number("playedAt"));
            if (date.Id.Length > 0 && date.Position >= 0 && date.PlayedAt > 0 && (!result.TryGetValue(date.Id, out var known) || known.PlayedAt < date.PlayedAt))
                result[date.Id] = date;
        }
        return result;
    }

    /// <summary>
    /// Revision 0 and no entries when the portal holds no layout.
    /// </summary>
    public async Task<LibraryOrderRemote> GetLibraryOrderAsync(CancellationToken token)
    {
        var reply = await GetAsync("emby/library-order", token);
        var revision = reply.Number("revision", -1);
        var entries = JsonData.Array(reply, "entries").Select(e => new LibraryOrderEntry(e.Text("id"), e.Flag("visible", true))).ToArray();
        if (revision < 0 || entries.Any(e => e.Id.Length == 0)) throw new InvalidDataException("媒体库布局数据无效。");
        return new LibraryOrderRemote(revision, entries);
    }

    /// <summary>
    /// Saves entries over the layout read at revision; the portal answers 409 when another client
    /// saved since, which reaches the caller as HttpRequestException with StatusCode Conflict.
    /// </summary>
    public Task SaveLibraryOrderAsync(long revision, LibraryOrderEntry[] entries, CancellationToken token) =>
        PostAsync("emby/library-order", new { revision, entries }, token);

    /// <summary>
    /// Claims the silver drop dropId shown at index of the watch session sessionId while itemId
    /// played. The drop id doubles as the request key, so a repeated claim is not paid twice.
    /// </summary>
    public async Task<WatchDropClaim> ClaimWatchDropDetailedAsync(string dropId, string sessionId, int index, string itemId, CancellationToken token = default)
    {
        var reply = await PostAsync("watch/drops/claim", new { dropId, sessionId, index, itemId, requestKey = dropId }, token);
        return new WatchDropClaim(reply.Flag("claimed"), Math.Max(0, reply.Number("amount")), reply.Flag("dailyLimitReached"), reply.Text("day"));
    }

    /// <summary>
    /// The shared poster, backdrop and overview for a title, under reply.supplement; null when the
    /// portal has none. expires is an ISO 8601 time.
    /// </summary>
    public async Task<MetadataSupplement?> GetMetadataSupplementAsync(MetadataQuery query, CancellationToken token = default)
    {
        var reply = await GetAsync("metadata/supplement?kind=" + Uri.EscapeDataString(query.Kind) + "&title=" + Uri.EscapeDataString(query.Title)
            + "&year=" + query.Year + "&tmdb=" + Uri.EscapeDataString(query.Tmdb) + "&imdb=" + Uri.EscapeDataString(query.Imdb), token);
        var value = JsonData.Get(reply, "supplement");
        if (value.ValueKind != JsonValueKind.Object) return null;
        var supplement = value.Deserialize<MetadataSupplement>(JsonOptions);
        return supplement is null ? null : supplement with
        {
            Poster = supplement.Poster ?? "", Backdrop = supplement.Backdrop ?? "", Overview = supplement.Overview ?? "",
            Title = supplement.Title ?? "", Source = supplement.Source ?? ""
        };
    }

    /// <summary>
    /// Whether the portal holds the TMDB credentials the metadata supplement needs.
    /// </summary>
    public async Task<bool> MetadataServiceConfiguredAsync(CancellationToken token = default) =>
        (await GetAsync("metadata/status", token)).Flag("configured");

    /// <summary>
    /// Has the portal run one site request (action with its query string) with the member's site
    /// access and returns the reply, for a list {html}. Sent as a POST because an action may change
    /// state on the site.
    /// </summary>
    public Task<JsonElement> ResourceRelayAsync(string action, string query, CancellationToken token = default) =>
        PostAsync("resources/relay", new { action, query }, token);

    /// <summary>
    /// The member's site cookie as backed up on the portal; Cookie is null when there is none.
    /// </summary>
    public async Task<SiteCookieCloud> SiteCookieAsync(CancellationToken token = default)
    {
        var reply = await GetAsync("resources/cookie", token);
        return new SiteCookieCloud(reply.Flag("hasCookie"), reply.Text("cookie") is { Length: > 0 } cookie ? cookie : null, reply.Number("updatedAtMs"));
    }

    public Task BackupSiteCookieAsync(string cookie, CancellationToken token = default) =>
        PostAsync("resources/cookie", new { cookie }, token);

    public Task ClearSiteCookieAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Delete, "resources/cookie", null, token);

    /// <summary>
    /// The downloaders the member keeps on the portal, passwords included; entries without an
    /// address are left out.
    /// </summary>
    public async Task<CloudDownloaderConfig[]> CloudDownloadersAsync(CancellationToken token = default) =>
        JsonData.Array(await GetAsync("downloaders", token), "downloaders")
            .Select(d => new CloudDownloaderConfig(d.Number("id"), d.Text("kind"), d.Text("name"), d.Text("url"), d.Text("username"),
                d.Text("password"), d.Text("group", "default"), d.Flag("hideUrl"), d.Flag("isDefault")))
            .Where(d => d.Url.Length > 0).ToArray();
}
