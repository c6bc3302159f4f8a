/*
 * Wraps the media server's HTTP API for the client: it signs in and stores the session, pages
 * through user-scoped item queries, turns raw JSON items into EmbyItem records with image URLs,
 * HDR/4K flags and source labels, negotiates playback to pick one stream URL per media source, and
 * reports playback state back. Every authenticated call is built by Endpoint and
 * AuthenticatedRequest, and every read passes through GetJsonAsync and ReadJsonAsync, which retry
 * one transport failure and turn error responses into HttpRequestException. The shared HttpClient
 * and the per-instance device id live as long as the service and are released by Dispose. A
 * session from AuthenticateAsync, RestoreSession or ImportCloudAsync is needed before any other
 * call, since every URL and token is taken from it. Cloud import races several candidate routes
 * and saves only one that both signs in and passes the scope check.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class EmbyService : IDisposable
{
    /// <summary>
    /// One ceiling used in three places: MaxStreamingBitrate and MaxStaticBitrate in the device
    /// profile, and MaxStreamingBitrate in the hand-built HLS fallback URL, so the three limits
    /// always agree.
    /// </summary>
    private const long MaxBitrate = 200_000_000;
    private const string DeviceName = "PelleNor mpv";
    private readonly HttpClient _http;
    private readonly ISessionStore _sessionStore;
    /// <summary>
    /// Random for each service instance and used only in the login authorization header; a
    /// signed-in session stores its own DeviceId, so a restored session keeps the id it was created
    /// with, even if this instance has a different one.
    /// </summary>
    private readonly string _deviceId;

    /// <summary>
    /// Added to every paged item query and to the multi-library page. ParseItem reads these keys,
    /// and any field left out here comes back from ParseItem as an empty string, zero, false or
    /// null.
    /// </summary>
    private const string ItemFields = "Overview,ProductionYear,ProviderIds,CatalogLabel,MediaSources,ImageTags,PrimaryImageTag,SeriesId,SeriesName,IndexNumber,ParentIndexNumber,ParentId,CollectionFolderId,Path,VideoType,Container,UserData,RunTimeTicks,BackdropImageTags,People,MediaStreams,DateCreated,ParentBackdropItemId,ParentBackdropImageTags,ParentThumbItemId,ParentThumbImageTag";
    /// <summary>
    /// Shared label cache: SourceLabel and RememberSeriesLabel both resolve through it, so a label
    /// computed while a list is parsed is reused when the same source is played.
    /// </summary>
    private readonly EmbySourceLabelCache _sourceLabels = new(null);

    /// <summary>
    /// Public access to the private ImageUrl for Primary images at the default 540 maximum height,
    /// with the session token in the query.
    /// </summary>
    public string DirectoryImageUrl(EmbySession session, string id, string tag) => ImageUrl(session, id, tag);

    /// <summary>
    /// Reads a catalog document with lower-case keys (relatedItems, seasons[].episodes, libraryIDs,
    /// libraryNames), not a server item response, but each entry goes through the same ParseItem,
    /// so entries without Id or Name are dropped.
    /// </summary>
    public EmbyCatalog ParseCatalog(JsonElement root, EmbySession session, string workKey = "")
    {
        // A non-empty workKey overrides every related item's CatalogWorkKey; an empty one keeps
        // whatever ParseItem produced.
        var related = Array(root, "relatedItems").Select(v => ParseItem(v, session)).OfType<EmbyItem>()
            .Select(i => i with { CatalogWorkKey = workKey.Length > 0 ? workKey : i.CatalogWorkKey }).ToArray();
        var episodes = new List<EmbyItem>();
        foreach (var season in Array(root, "seasons")) foreach (var episode in Array(season, "episodes"))
        {
            var item = ParseItem(episode, session);
            // A numeric season indexNumber wins over the episode's own ParentIndexNumber; for
            // example, season {indexNumber: 2} holding an episode with no ParentIndexNumber gives
            // SeasonNumber 2 instead of 0.
            if (item is not null) episodes.Add(item with { SeasonNumber = Property(season, "indexNumber").ValueKind == JsonValueKind.Number ? Number(season, "indexNumber") : item.SeasonNumber });
        }
        var map = PelleNor.Models.JsonData.Get(root, "libraryIDs");
        // libraryIDs maps item id to library id; the item's existing LibraryId is passed as the
        // fallback for ids that the map lacks.
        related = related.Select(i => i with { LibraryId = PelleNor.Models.JsonData.Text(map, i.Id, i.LibraryId) }).ToArray();
        var libraryNames = PelleNor.Models.JsonData.Get(root, "libraryNames");
        // Related items are ordered by EmbySourceOrdering.Sort. Episodes keep the first occurrence
        // of each Id and are sorted by season, then episode index, then ordinal Id, so equal
        // numbers (two specials both at index 0) still come out in a fixed order.
        return new EmbyCatalog(
            EmbySourceOrdering.Sort(related),
            episodes.DistinctBy(i => i.Id).OrderBy(i => i.SeasonNumber).ThenBy(i => i.IndexNumber).ThenBy(i => i.Id, StringComparer.Ordinal).ToArray()) {
                LibraryNames = libraryNames.ValueKind == JsonValueKind.Object
                    ? libraryNames.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString() ?? "")
                    : new Dictionary<string, string>()
            };
    }
    /// <summary>
    /// Single-entry form of ParseCatalog: null when ParseItem rejects the element, otherwise the
    /// same workKey override rule.
    /// </summary>
    public EmbyItem? ParseCatalogItem(JsonElement value, EmbySession session, string workKey = "")
    {
        var item = ParseItem(value, session);
        return item is null ? null : item with { CatalogWorkKey = workKey.Length > 0 ? workKey : item.CatalogWorkKey };
    }

    /// <summary>
    /// When no handler is passed, a SocketsHttpHandler is built here; the resulting HttpClient is
    /// owned by this instance and disposed with it.
    /// </summary>
    public EmbyService(ISessionStore sessionStore, HttpMessageHandler? handler = null)
    {
        _deviceId = Guid.NewGuid().ToString("N");
        // Cookies are off and redirects are not followed; pooled connections are recycled after
        // two minutes and dropped after 20 idle seconds. Connecting may take 15 seconds, and each
        // whole request is limited to 40 seconds.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(2), PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20), ConnectTimeout = TimeSpan.FromSeconds(15) }) { Timeout = TimeSpan.FromSeconds(40) };
        _sessionStore = sessionStore;
        // User agent and JSON Accept header are default headers, so every request from this client
        // carries them, including those from MediaRelay.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PelleNor/0.3.0");
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// MediaRelay gets the shared HttpClient, so relay traffic uses the same handler, timeouts and
    /// default headers.
    /// </summary>
    public MediaRelay CreateMediaRelay(EmbySession session, Uri source) => new(session, source, null, _http);
    /// <summary>
    /// Empty or whitespace storage means no session. Stored data that fails to parse is cleared, so
    /// the same bad data is not read again on the next start; other exceptions from the store
    /// propagate.
    /// </summary>
    public EmbySession? RestoreSession()
    {
        try
        {
            var data = _sessionStore.Read();
            return string.IsNullOrWhiteSpace(data) ? null : JsonSerializer.Deserialize<EmbySession>(data);
        }
        catch (JsonException)
        {
            _sessionStore.Clear();
            return null;
        }
    }

    /// <summary>
    /// external selects the HTTPS-only, any-host normalization; otherwise the server must be under
    /// one of the allowed domains. persist is false when the caller wants a session that is not
    /// saved yet.
    /// </summary>
    public async Task<EmbySession> AuthenticateAsync(string rawServer, string username, string password, CancellationToken cancellationToken = default, bool persist = true, bool external = false)
    {
        var server = external ? NormalizeExternalServer(rawServer) : NormalizeServerUrl(rawServer);
        // Only an empty password is rejected, so a whitespace password is sent as typed; the
        // username is trimmed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) throw new InvalidOperationException("请输入 Emby 用户名和密码。");
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(server, "Users/AuthenticateByName"));
        // Login carries the device id but no token, using the token-less Authorization overload.
        request.Headers.TryAddWithoutValidation("X-Emby-Authorization", Authorization(_deviceId));
        request.Content = JsonContent(new { Username = username.Trim(), Pw = password });
        using var response = await _http.SendAsync(request, cancellationToken);
        // ReadJsonAsync throws on any non-success status, with the server's Message or Error text
        // when the body is JSON.
        var root = await ReadJsonAsync(response, cancellationToken);
        var user = Property(root, "User");
        var token = Text(root, "AccessToken");
        var userId = Text(user, "Id");
        // Both the token and the user id are needed to build a session; a response missing either
        // is treated as a failed login.
        if (token.Length == 0 || userId.Length == 0) throw new HttpRequestException("Emby 没有返回访问令牌或用户信息。");
        var session = new EmbySession(server, token, userId, Text(user, "Name", username.Trim()), _deviceId);
        // Checked after the response and before saving, so a login the caller has cancelled never
        // replaces the stored session.
        cancellationToken.ThrowIfCancellationRequested();
        if (persist) SaveSession(session);
        return session;
    }

    /// <summary>
    /// Lists the user's top-level views. Views without an id are dropped, as are playlist views,
    /// matched by collection type or by the trimmed Chinese or English name. The rest is sorted by
    /// name in the current culture, ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<EmbyLibrary>> GetLibrariesAsync(EmbySession session, CancellationToken cancellationToken = default)
    {
        var root = await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Views", cancellationToken: cancellationToken);
        return Array(root, "Items")
            .Select(item => new EmbyLibrary(Text(item, "Id"), Text(item, "Name", "媒体库"), Text(item, "CollectionType")))
            .Where(item => item.Id.Length > 0
                && !item.CollectionType.Equals("playlists", StringComparison.OrdinalIgnoreCase)
                && item.Name.Trim() != "播放列表"
                && !item.Name.Trim().Equals("Playlists", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public Task<IReadOnlyList<EmbyItem>?> GetLibraryItemsAsync(EmbySession session, string libraryId, CancellationToken cancellationToken = default)
    {
        // The virtual recently-added id sends an empty ParentId, sorts newest first and stops at
        // 60 items; any real library is listed alphabetically, up to 10000 items in pages of 200.
        return GetPagedItemsAsync(session, new Dictionary<string, string>
        {
            ["ParentId"] = libraryId == "obvirel.virtual.recently-added" ? "" : libraryId,
            ["Recursive"] = "true",
            // Series are browsable catalog entries; their seasons and episodes
            // are loaded when the user opens the series detail page.
            ["IncludeItemTypes"] = "Movie,Series,Video,BoxSet",
            ["SortBy"] = libraryId == "obvirel.virtual.recently-added" ? "DateCreated" : "SortName",
            ["SortOrder"] = libraryId == "obvirel.virtual.recently-added" ? "Descending" : "Ascending"
        }, cancellationToken, libraryId == "obvirel.virtual.recently-added" ? 60 : 10000);
    }

    public Task<IReadOnlyList<EmbyItem>> GetLibraryPreviewAsync(EmbySession session, string libraryId, CancellationToken cancellationToken = default, int maxItems = 60)
    {
        // Same item types as the full listing, but always newest first and capped at maxItems
        // (default 60).
        return GetPagedItemsAsync(session, new Dictionary<string, string>
        {
            ["ParentId"] = libraryId == "obvirel.virtual.recently-added" ? "" : libraryId,
            ["Recursive"] = "true",
            ["IncludeItemTypes"] = "Movie,Series,Video,BoxSet",
            ["SortBy"] = "DateCreated",
            ["SortOrder"] = "Descending"
        }, cancellationToken, maxItems);
    }

    public Task<IReadOnlyList<EmbyItem>?> SearchAsync(EmbySession session, string term, CancellationToken cancellationToken = default)
    {
        // A blank term returns an empty list without any request; otherwise the trimmed term is
        // searched across all libraries, up to 20000 results.
        if (string.IsNullOrWhiteSpace(term)) return Task.FromResult<IReadOnlyList<EmbyItem>?>(System.Array.Empty<EmbyItem>());
        return GetPagedItemsAsync(session, new Dictionary<string, string>
        {
            ["Recursive"] = "true",
            ["SearchTerm"] = term.Trim(),
            ["IncludeItemTypes"] = "Movie,Series,Video,BoxSet",
            ["SortBy"] = "SortName",
            ["SortOrder"] = "Ascending"
        }, cancellationToken, 20000);
    }

    /// <summary>
    /// The movies sharing any of the given provider ids (AnyProviderIdEquals as "imdb.tt0123"), so
    /// a version filed under another title is found too.
    /// </summary>
    public Task<IReadOnlyList<EmbyItem>?> GetProviderVersionsAsync(EmbySession session, IReadOnlyDictionary<string, string> providerIds, CancellationToken cancellationToken = default) => GetPagedItemsAsync(session, new Dictionary<string, string>
    {
        ["Recursive"] = "true",
        ["IncludeItemTypes"] = "Movie",
        ["AnyProviderIdEquals"] = string.Join(",", providerIds.Select(pair => pair.Key.ToLowerInvariant() + "." + pair.Value))
    }, cancellationToken, 200);

    /// <summary>
    /// Resumable items across all libraries, most recently played first, capped at maxItems.
    /// Episodes are included here, unlike the library listings.
    /// </summary>
    public Task<IReadOnlyList<EmbyItem>?> GetContinueWatchingAsync(EmbySession session, CancellationToken cancellationToken = default, int maxItems = 200) => GetPagedItemsAsync(session, new Dictionary<string, string>
    {
        ["Recursive"] = "true",
        ["Filters"] = "IsResumable",
        // Exclude music: SourceType=Library does not apply to user-scoped Items.
        ["IncludeItemTypes"] = "Movie,Episode,Video",
        ["SortBy"] = "DatePlayed",
        ["SortOrder"] = "Descending"
    }, cancellationToken, maxItems);

    public Task<IReadOnlyList<EmbyItem>?> GetEpisodesAsync(EmbySession session, string seriesId, CancellationToken cancellationToken = default)
    {
        // A virtual series id throws from inside the dictionary initializer, so no request is sent
        // for it. Real series are listed up to 2000 episodes.
        return GetPagedItemsAsync(session, new Dictionary<string, string>
        {
            ["ParentId"] = EmbyEpisodeIdentity.IsVirtual(seriesId) ? throw new InvalidOperationException("虚拟剧集目录只能在本机恢复。") : seriesId,
            ["Recursive"] = "true",
            ["IncludeItemTypes"] = "Episode",
            ["SortBy"] = "SortName",
            ["SortOrder"] = "Ascending"
        }, cancellationToken, 2000);
    }

    /// <summary>
    /// One item with every field the detail page and playback read, personal state included.
    /// </summary>
    public async Task<EmbyItem> GetItemDetailAsync(EmbySession session, string id, CancellationToken cancellationToken = default) =>
        ParseItem(await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items/{Uri.EscapeDataString(id)}",
            new Dictionary<string, string> { ["Fields"] = ItemFields }, cancellationToken), session)
        ?? throw new HttpRequestException("Emby 没有返回影片详情。");

    public async Task<EmbyPlayback> GetPlaybackAsync(EmbySession session, EmbyItem item, CancellationToken cancellationToken = default)
    {
        // Describes what the player accepts: direct play over HTTP for the listed containers and
        // codecs, HLS transport-stream transcoding as the fallback, and embedded or external
        // subtitles. StartTimeTicks is ResumeSeconds × 10,000,000; a resume point of 90.5 s
        // becomes 905,000,000 ticks.
        var body = new
        {
            Id = item.Id,
            UserId = session.UserId,
            IsPlayback = true,
            AutoOpenLiveStream = true,
            StartTimeTicks = (long)(item.ResumeSeconds * 10_000_000),
            EnableDirectPlay = true,
            EnableDirectStream = true,
            EnableTranscoding = true,
            AllowVideoStreamCopy = true,
            AllowAudioStreamCopy = true,
            MaxStreamingBitrate = MaxBitrate,
            DirectPlayProtocols = new[] { "Http" },
            DeviceProfile = new
            {
                Name = DeviceName,
                Id = "pellenor-libmpv-v1",
                SupportedMediaTypes = "Video,Audio",
                MaxStreamingBitrate = MaxBitrate,
                MaxStaticBitrate = MaxBitrate,
                DirectPlayProfiles = new[] { new { Type = "Video", Container = "mkv,mp4,m4v,mov,avi,webm,ts,m2ts,mp3,flac,wav,m4a", VideoCodec = "h264,hevc,h265,av1,vp9,mpeg2video,vc1,vp8", AudioCodec = "aac,ac3,eac3,flac,alac,dts,truehd,mp3,opus,pcm" } },
                TranscodingProfiles = new[] { new { Type = "Video", Container = "ts", VideoCodec = "h264,hevc", AudioCodec = "aac", Protocol = "hls", Context = "Streaming", MaxAudioChannels = "8", MinSegments = 1, SegmentLength = 3 } },
                SubtitleProfiles = new[]
                {
                    new { Format = "ass", Method = "Embed" }, new { Format = "ssa", Method = "Embed" },
                    new { Format = "srt", Method = "Embed" }, new { Format = "subrip", Method = "Embed" },
                    new { Format = "pgssub", Method = "Embed" }, new { Format = "dvdsub", Method = "Embed" },
                    new { Format = "vtt", Method = "External" }, new { Format = "srt", Method = "External" }, new { Format = "ass", Method = "External" }
                }
            }
        };
        var root = await NegotiatePlaybackAsync(session, item.Id, body, cancellationToken);
        // The server's PlaySessionId is used when present, otherwise a random one; the same id
        // goes into every static and HLS URL below and into the progress reports.
        var playSessionId = Text(root, "PlaySessionId", Guid.NewGuid().ToString("N"));
        var variants = new List<EmbyPlaybackVariant>();
        foreach (var source in Array(root, "MediaSources"))
        {
            var id = Text(source, "Id");
            // Sources without an Id are skipped, because every URL and report needs a
            // MediaSourceId.
            if (id.Length == 0) continue;

            // Only the first entry of a comma list is used, lowercased: "mkv,webm" becomes "mkv".
            // A source with no container falls back to the item's first container.
            var container = Text(source, "Container", item.Container)
                .Split(',')[0].Trim().ToLowerInvariant();
            if (container.Length == 0) container = item.Container.Split(',')[0].Trim().ToLowerInvariant();
            var streams = Array(source, "MediaStreams");
            // Disc images always get a static stream.iso URL, whatever the direct-play flags say,
            // and are tagged DiscImage; ReportPlaybackAsync reports that tag as DirectPlay.
            if (IsDiscImage(item, source, container))
            {
                TryAuthenticatedUrl(session, $"Videos/{Uri.EscapeDataString(item.Id)}/stream.iso?Static=true&MediaSourceId={Uri.EscapeDataString(id)}&PlaySessionId={Uri.EscapeDataString(playSessionId)}", out var isoUri);
                const string isoMethod = "DiscImage";
                variants.Add(new EmbyPlaybackVariant(
                    id,
                    isoUri,
                    Text(source, "LiveStreamId"),
                    isoMethod,
                    PlaybackSourceLabel(source, session, item),
                    Number(source, "Bitrate")));
                continue;
            }
            var supportsDirect = Property(source, "SupportsDirectPlay");
            // A missing SupportsDirectPlay field counts as allowed whenever a container is known;
            // a present field is read with Flag, so only true or a non-zero number allows it.
            var serverAllows = supportsDirect.ValueKind == JsonValueKind.Undefined ? container.Length > 0 : Flag(source, "SupportsDirectPlay");
            var direct = Text(source, "DirectStreamUrl");
            var transcode = Text(source, "TranscodingUrl");
            string url; string method;
            // Order of choice: an allowed mkv plays statically, even when it is HDR; an HDR source
            // in another container prefers the server's DirectStreamUrl; other allowed sources
            // play statically; then DirectStreamUrl, TranscodingUrl, and last a hand-built HLS
            // URL. Example: an HDR mp4 with SupportsDirectPlay true and a DirectStreamUrl gets
            // DirectStream, while the same mp4 without HDR gets DirectPlay.
            if (container == "mkv" && serverAllows)
            {
                url = $"Videos/{Uri.EscapeDataString(item.Id)}/stream.{container}?" +
                    $"Static=true&MediaSourceId={Uri.EscapeDataString(id)}" +
                    $"&PlaySessionId={Uri.EscapeDataString(playSessionId)}";
                method = "DirectPlay";
            }
            else if (IsHdr(streams) && direct.Length > 0)
            {
                url = direct;
                method = "DirectStream";
            }
            else if (serverAllows)
            {
                url = $"Videos/{Uri.EscapeDataString(item.Id)}/stream.{container}?" +
                    $"Static=true&MediaSourceId={Uri.EscapeDataString(id)}" +
                    $"&PlaySessionId={Uri.EscapeDataString(playSessionId)}";
                method = "DirectPlay";
            }
            else if (direct.Length > 0)
            {
                url = direct;
                method = "DirectStream";
            }
            else if (transcode.Length > 0)
            {
                url = transcode;
                method = "Transcode";
            }
            else
            {
                // Used when the server offered neither URL; the query repeats the codec, channel
                // and bitrate limits of the transcoding profile so the server can still build an
                // HLS stream.
                url = $"Videos/{Uri.EscapeDataString(item.Id)}/master.m3u8" +
                    $"?MediaSourceId={Uri.EscapeDataString(id)}&DeviceId={Uri.EscapeDataString(session.DeviceId)}" +
                    $"&UserId={Uri.EscapeDataString(session.UserId)}&PlaySessionId={Uri.EscapeDataString(playSessionId)}" +
                    $"&TranscodingProtocol=hls&TranscodingContainer=ts&VideoCodec=h264,hevc" +
                    $"&AudioCodec=aac&MaxAudioChannels=8&MaxStreamingBitrate={MaxBitrate}";
                method = "Transcode";
            }
            // Server URLs may be relative or absolute; TryAuthenticatedUrl resolves them and adds
            // the token for this server. A source is skipped when the result is not http or https.
            if (TryAuthenticatedUrl(session, url, out var variantUri))
                variants.Add(new EmbyPlaybackVariant(id, variantUri, Text(source, "LiveStreamId"), method, PlaybackSourceLabel(source, session, item), Number(source, "Bitrate")));
        }
        // Throwing here guarantees that every EmbyPlayback returned has at least one variant.
        if (variants.Count == 0) throw new HttpRequestException("Emby 没有返回可用的播放源。请检查该媒体的播放权限和服务器转码配置。");
        // The first usable source becomes the active variant; the full list stays available for
        // switching.
        return new EmbyPlayback(item.Id, playSessionId, variants[0], item.ResumeSeconds, variants);
    }

    public async Task ReportPlaybackAsync(EmbySession session, EmbyPlayback playback, string eventName, double positionSeconds, bool paused, CancellationToken cancellationToken = default)
    {
        // "Start" and "Stop" have their own routes; every other event name goes to the progress
        // route and is sent as EventName.
        var route = eventName switch { "Start" => "Sessions/Playing", "Stop" => "Sessions/Playing/Stopped", _ => "Sessions/Playing/Progress" };
        var body = new Dictionary<string, object?>
        {
            ["ItemId"] = playback.ItemId,
            ["MediaSourceId"] = playback.Variant.MediaSourceId,
            ["PlaySessionId"] = playback.PlaySessionId,
            ["PositionTicks"] = Math.Max(0, (long)(positionSeconds * 10_000_000)),
            ["IsPaused"] = paused,
            ["IsMuted"] = false,
            ["CanSeek"] = true,
            ["PlayMethod"] = playback.Variant.Method == "DiscImage" ? "DirectPlay" : playback.Variant.Method,
            ["PlaybackRate"] = 1.0
        };
        if (eventName is not "Start" and not "Stop") body["EventName"] = eventName;
        // LiveStreamId is sent only when the source had one, so ordinary items never carry an
        // empty one.
        if (playback.Variant.LiveStreamId.Length > 0) body["LiveStreamId"] = playback.Variant.LiveStreamId;
        using var request = AuthenticatedRequest(session, HttpMethod.Post, route);
        request.Content = JsonContent(body);
        using var response = await _http.SendAsync(request, cancellationToken);
        // A failure carries the status code and raw body text; a successful response body is not
        // read.
        if (!response.IsSuccessStatusCode)
        {
            var failure = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Emby 播放状态同步失败（HTTP {(int)response.StatusCode}）：{failure}");
        }
    }



    /// <summary>
    /// Clears only the stored session; the HttpClient and any session objects held by callers are
    /// left untouched.
    /// </summary>
    public void Logout() => _sessionStore.Clear();

    /// <summary>
    /// Ends a session's token on its server (POST Sessions/Logout); the route test signs its own
    /// sign-in out this way once it has read the route.
    /// </summary>
    public async Task LogoutAsync(EmbySession session, CancellationToken cancellationToken = default)
    {
        using var request = AuthenticatedRequest(session, HttpMethod.Post, "Sessions/Logout");
        using var response = await _http.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Written with the same shape that RestoreSession deserializes.
    /// </summary>
    private void SaveSession(EmbySession session) => _sessionStore.Save(JsonSerializer.Serialize(session, JsonOptions));

    /// <summary>
    /// Fetches pages of 200 by StartIndex, and the last page's Limit shrinks so the total never
    /// passes maxItems; with maxItems 450 the requests are 200 at 0, 200 at 200 and 50 at 400.
    /// </summary>
    private async Task<IReadOnlyList<EmbyItem>?> GetPagedItemsAsync(EmbySession session, Dictionary<string, string> query, CancellationToken cancellationToken, int maxItems = 10000)
    {
        var values = new List<EmbyItem>();
        for (var start = 0; start < maxItems; start += 200)
        {
            // Copies the caller's query, so paging keys never leak into it; Fields, Limit and
            // StartIndex replace any values the caller gave.
            var page = new Dictionary<string, string>(query)
            {
                ["Fields"] = ItemFields,
                ["Limit"] = Math.Min(200, maxItems - start).ToString(),
                ["StartIndex"] = start.ToString()
            };
            var root = await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items", page, cancellationToken);
            var batch = Array(root, "Items").Select(item => ParseItem(item, session)).Where(item => item is not null).Cast<EmbyItem>().ToArray();
            values.AddRange(batch);
            var total = Number(root, "TotalRecordCount");
            // Stops on a short page, once TotalRecordCount is reached, or at the cap. A missing or
            // zero total leaves only the short page and the cap as stop conditions.
            if (batch.Length < 200 || (total > 0 && values.Count >= total) || values.Count >= maxItems) break;
        }
        return values;
    }

    /// <summary>
    /// Returns null when Id or Name is missing; every caller filters those nulls out.
    /// </summary>
    private EmbyItem? ParseItem(JsonElement value, EmbySession session)
    {
        var id = Text(value, "Id");
        var name = Text(value, "Name");
        if (id.Length == 0 || name.Length == 0) return null;

        var sources = Array(value, "MediaSources");
        var directStreams = Array(value, "MediaStreams");
        // Item-level streams come first, with the first media source's streams as the fallback;
        // only the first video stream drives the HDR, 4K and Dolby Vision checks below.
        if (directStreams.Length == 0 && sources.Length > 0) directStreams = Array(sources[0], "MediaStreams");
        var stream = directStreams.FirstOrDefault(stream => Text(stream, "Type") == "Video");
        // The Primary tag comes from PrimaryImageTag, else ImageTags.Primary; without one, the
        // series' primary image is used when both its tag and SeriesId exist, otherwise the image
        // URL is null.
        var primaryTag = Text(value, "PrimaryImageTag", Text(Property(value, "ImageTags"), "Primary"));
        var seriesTag = Text(value, "SeriesPrimaryImageTag");
        var seriesId = Text(value, "SeriesId");
        var imageUrl = primaryTag.Length > 0
            ? ImageUrl(session, id, primaryTag)
            : seriesTag.Length > 0 && seriesId.Length > 0
                ? ImageUrl(session, seriesId, seriesTag)
                : null;
        var userData = Property(value, "UserData");
        var positionTicks = Number64(userData, "PlaybackPositionTicks");
        var runtimeTicks = Number64(value, "RunTimeTicks");
        var colorTransfer = Text(stream, "ColorTransfer").ToLowerInvariant();
        var videoRange = Text(stream, "VideoRange").ToLowerInvariant();
        var codec = Text(stream, "Codec").ToLowerInvariant();
        var profile = Text(stream, "Profile").ToLowerInvariant();
        // HDR when the transfer is PQ (smpte2084) or HLG (arib-std-b67), the range mentions hdr,
        // the codec contains "dv", or the profile names Dolby Vision.
        var hdr = colorTransfer is "smpte2084" or "arib-std-b67" || videoRange.Contains("hdr") || codec.Contains("dv") || profile.Contains("dolby vision");
        var serverLabel = Text(value, "CatalogLabel");
        // Whole-word, case-insensitive match in CatalogLabel: "4K HDR" matches both "HDR" and
        // "4K", but "HDR10" does not match "HDR" because the digit continues the word.
        bool Marker(string marker) => Regex.IsMatch(serverLabel, $@"\b{marker}\b", RegexOptions.IgnoreCase);
        hdr |= Marker("HDR") || Flag(value, "CatalogHasHDR");
        var container = Text(value, "Container");
        if (container.Length == 0 && sources.Length > 0) container = Text(sources[0], "Container");
        // Seconds are ticks / 10,000,000 and milliseconds are ticks / 10,000; 12,345,670,000
        // position ticks give 1234.567 s and 1,234,567 ms. 4K means width ≥ 3840 or height ≥ 2160,
        // the 4K marker, or CatalogHas4K.
        var item = new EmbyItem(
            id, name, Text(value, "Type", "Video"), Text(value, "Overview"), container,
            Text(value, "SeriesId"), Text(value, "SeriesName"), Number(value, "ProductionYear"),
            Number(value, "IndexNumber"), positionTicks / 10_000_000.0, runtimeTicks / 10_000_000.0,
            Flag(userData, "IsFavorite"), Flag(userData, "Played"), hdr,
            Number(stream, "Width") >= 3840 || Number(stream, "Height") >= 2160 || Marker("4K") || Flag(value, "CatalogHas4K"), imageUrl) { ServerAccountId = session.SourceAccountId, ServerLabel = session.SourceLabel, ResumePositionMilliseconds = positionTicks / 10_000 };
        var providers = Property(value, "ProviderIds");
        // Every provider value is turned into text with ToString, so numeric ids become strings; a
        // missing or non-object ProviderIds gives an empty dictionary.
        item.ProviderIds = providers.ValueKind == JsonValueKind.Object
            ? providers.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString())
            : new();
        item.MediaPath = Text(value, "Path");
        item.VideoType = Text(value, "VideoType");
        // With exactly one source, the item element fills format fields the source lacks; with
        // several sources, each is labelled from its own data only.
        item.Sources = sources.Select(source => { var sourceId = Text(source, "Id"); return new EmbySourceMetadata(sourceId, SourceLabel(source, session, id, sources.Length == 1 ? value : default)); }).ToArray();
        // CatalogLabel wins; when there are sources the version label stays empty because each
        // source carries its own label; only a source-less item gets a label built from the item
        // element itself.
        item.SourceLabel = Text(value, "CatalogLabel") is { Length: > 0 } label ? label
            : sources.Length > 0 ? "" : SourceLabel(value, session, id);
        // Dolby Vision also counts a positive DvProfile, a DOVI range type, or the whole-word DV
        // marker, on top of the codec and profile checks used for HDR.
        item.HasDolbyVision = Number(stream, "DvProfile") > 0 || codec.Contains("dv") || profile.Contains("dolby vision")
            || Text(stream, "VideoRangeType").Contains("DOVI", StringComparison.OrdinalIgnoreCase) || Marker("DV");
        var backdropTags = Array(value, "BackdropImageTags");
        var backdropTag = backdropTags.FirstOrDefault();
        // The item's first backdrop is used; failing that, the first parent backdrop, but only
        // when ParentBackdropItemId is present; otherwise null.
        item.BackdropUrl = backdropTag.ValueKind == JsonValueKind.String
            ? ImageUrl(session, id, backdropTag.GetString()!, "Backdrop")
            : Array(value, "ParentBackdropImageTags").FirstOrDefault() is { ValueKind: JsonValueKind.String } parentBackdrop && Text(value, "ParentBackdropItemId").Length > 0
                ? ImageUrl(session, Text(value, "ParentBackdropItemId"), parentBackdrop.GetString()!, "Backdrop")
                : null;
        var parentBackdropTags = Array(value, "ParentBackdropImageTags");
        // Kept separately from BackdropUrl, so callers can show the parent's backdrop even when
        // the item has its own.
        item.ParentBackdropUrl = parentBackdropTags.FirstOrDefault() is { ValueKind: JsonValueKind.String } parentTag
            && Text(value, "ParentBackdropItemId").Length > 0
            ? ImageUrl(session, Text(value, "ParentBackdropItemId"), parentTag.GetString()!, "Backdrop")
            : null;
        var parentThumbTag = Text(value, "ParentThumbImageTag");
        // The parent thumb's item id falls back to SeriesId when ParentThumbItemId is missing.
        item.ParentThumbUrl = parentThumbTag.Length > 0
            ? ImageUrl(session, Text(value, "ParentThumbItemId", seriesId), parentThumbTag, "Thumb")
            : null;
        var thumbTag = Text(Property(value, "ImageTags"), "Thumb");
        item.ThumbUrl = thumbTag.Length > 0
            ? ImageUrl(session, id, thumbTag, "Thumb")
            : Text(value, "ParentThumbImageTag") is { Length: > 0 } parentThumb
                ? ImageUrl(session, Text(value, "ParentThumbItemId", seriesId), parentThumb, "Thumb")
                : null;
        item.LastPlayedDate = Text(userData, "LastPlayedDate");
        // Season rows number themselves with IndexNumber; everything else takes the parent's
        // ParentIndexNumber.
        item.SeasonNumber = Text(value, "Type") == "Season" ? Number(value, "IndexNumber") : Number(value, "ParentIndexNumber");
        // CollectionFolderId is preferred; ParentId is the fallback.
        item.LibraryId = Text(value, "CollectionFolderId", Text(value, "ParentId"));
        item.DateCreated = Text(value, "DateCreated");
        // Distinct upper-cased codecs of all streams, joined with " · "; streams hevc, eac3 and
        // eac3 give "HEVC · EAC3".
        item.MediaDescription = string.Join(" · ", directStreams.Select(stream => Text(stream, "Codec").ToUpperInvariant()).Where(text => text.Length > 0).Distinct());
        // A person's role falls back to their Type, and their image URL is built only when a
        // PrimaryImageTag exists.
        item.People = Array(value, "People").Select(person => { var personTag = Text(person, "PrimaryImageTag"); return new EmbyPerson(Text(person, "Name"), Text(person, "Role", Text(person, "Type")), personTag.Length > 0 ? ImageUrl(session, Text(person, "Id"), personTag) : null); }).ToArray();
        // The returned item is whatever EmbyDirectoryPresentation.Apply makes of it, given the
        // CatalogDirectory and CatalogArtwork elements, this service and the session.
        return EmbyDirectoryPresentation.Apply(item, Property(value, "CatalogDirectory"), Property(value, "CatalogArtwork"), this, session);
    }



    /// <summary>
    /// Favourites include seasons and episodes, unlike the library listings, sorted by name and
    /// capped at 2000.
    /// </summary>
    public Task<IReadOnlyList<EmbyItem>?> GetFavoritesAsync(EmbySession session, CancellationToken cancellationToken = default) => GetPagedItemsAsync(session, new Dictionary<string, string>
    {
        ["Recursive"] = "true",
        ["Filters"] = "IsFavorite",
        ["IncludeItemTypes"] = "Movie,Series,Season,Episode,Video",
        ["SortBy"] = "SortName",
        ["SortOrder"] = "Ascending"
    }, cancellationToken, 2_000);

    /// <summary>
    /// favorite picks FavoriteItems and otherwise PlayedItems; enabled sends POST to set the state
    /// and DELETE to clear it. No cancellation token is used.
    /// </summary>
    public async Task SetItemStateAsync(EmbySession session, string id, bool favorite, bool enabled)
    {
        using var request = AuthenticatedRequest(session, enabled ? HttpMethod.Post : HttpMethod.Delete, $"Users/{Uri.EscapeDataString(session.UserId)}/{(favorite ? "FavoriteItems" : "PlayedItems")}/{Uri.EscapeDataString(id)}");
        using var response = await _http.SendAsync(request);
        // Read only so that a failure status throws; an empty success body parses as an empty
        // object and is discarded.
        await ReadJsonAsync(response, CancellationToken.None);
    }

    /// <summary>
    /// A source is a disc image when the source container or the item container is iso or bluray,
    /// either path ends in .iso or has a /bdmv/ folder, or either VideoType is BluRay or Iso.
    /// </summary>
    private static bool IsDiscImage(EmbyItem item, JsonElement source, string container)
    {
        static bool DiscPath(string path)
        {
            // An http(s) path is cut down to its URL path so the host and query cannot affect the
            // test. Backslashes become slashes, so "D:\Films\X\BDMV\index.bdmv" matches "/bdmv/"
            // ignoring case.
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https") path = uri.AbsolutePath;
            path = path.Replace('\\', '/');
            return path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) || path.Contains("/bdmv/", StringComparison.OrdinalIgnoreCase);
        }
        return container is "iso" or "bluray" || item.Container.Equals("bluray", StringComparison.OrdinalIgnoreCase)
            || item.Container.Equals("iso", StringComparison.OrdinalIgnoreCase)
            || DiscPath(item.MediaPath) || DiscPath(Text(source, "Path"))
            || item.VideoType.Equals("BluRay", StringComparison.OrdinalIgnoreCase) || Text(source, "VideoType").Equals("BluRay", StringComparison.OrdinalIgnoreCase)
            || item.VideoType.Equals("Iso", StringComparison.OrdinalIgnoreCase) || Text(source, "VideoType").Equals("Iso", StringComparison.OrdinalIgnoreCase);
    }
    public Task<Uri> GetDiscStreamAsync(EmbySession session, string itemId, string sourceId, CancellationToken cancellationToken = default)
    {
        // Makes no network call: it only builds the static stream.iso URL, without a
        // PlaySessionId, and throws when that URL is not http(s).
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryAuthenticatedUrl(session, $"Videos/{Uri.EscapeDataString(itemId)}/stream.iso?Static=true&MediaSourceId={Uri.EscapeDataString(sourceId)}", out var uri)) throw new InvalidOperationException("原盘直链无效");
        return Task.FromResult(uri);
    }

    public async Task<IReadOnlyList<EmbyItem>> GetLibraryItemsRecentAsync(EmbySession session, string libraryId, int start, CancellationToken token = default)
    {
        // One page of up to 200 from start, newest first, with no paging loop. MediaSources,
        // MediaStreams and UserData are not requested, so the values ParseItem derives from them
        // stay at their defaults when absent.
        var root = await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items", new Dictionary<string, string> { ["ParentId"] = libraryId, ["Recursive"] = "true", ["IncludeItemTypes"] = "Movie,Series,Video,BoxSet", ["SortBy"] = "DateCreated", ["SortOrder"] = "Descending", ["StartIndex"] = start.ToString(), ["Limit"] = "200", ["Fields"] = "Overview,DateCreated,ImageTags,BackdropImageTags,ParentBackdropItemId,ParentBackdropImageTags,ParentThumbItemId,ParentThumbImageTag,SeriesName,SeriesId" }, token);
        return Array(root, "Items").Select(value => ParseItem(value, session)).OfType<EmbyItem>().ToArray();
    }

    private async Task<JsonElement> GetJsonAsync(EmbySession session, string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken cancellationToken = default)
    {
        // The URL is built once and reused for both attempts.
        var url = Endpoint(session.ServerUrl, path, query);
        for (var attempt = 0; ; attempt++)
        {
            // A new request message is made on each attempt because HttpClient will not send the
            // same message twice.
            using var request = AuthenticatedRequest(session, HttpMethod.Get, url);
            try
            {
                using var response = await _http.SendAsync(request, cancellationToken);
                return await ReadJsonAsync(response, cancellationToken);
            }
            catch (HttpRequestException error) when (attempt < 1 && error.StatusCode is null)
            {
                await Task.Delay(300, cancellationToken);
            }
            catch (Exception error)
            {
                // Diagnostics are recorded only when the caller did not cancel; any other
                // cancellation, such as the 40-second client timeout, is recorded as a
                // TimeoutException. The original exception is rethrown either way.
                if (!cancellationToken.IsCancellationRequested) ClientDiagnostics.Capture("emby", error is OperationCanceledException ? new TimeoutException("Request timeout", error) : error, false);
                throw;
            }
        }
    }

    private HttpRequestMessage AuthenticatedRequest(EmbySession session, HttpMethod method, string path)
        => AuthenticatedRequest(session, method, Endpoint(session.ServerUrl, path));

    private static HttpRequestMessage AuthenticatedRequest(EmbySession session, HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        // Each request carries the token twice: inside the authorization header and as a separate
        // token header.
        request.Headers.TryAddWithoutValidation("X-Emby-Authorization", Authorization(session));
        request.Headers.TryAddWithoutValidation("X-Emby-Token", session.AccessToken);
        return request;
    }

    /// <summary>
    /// Serialized with the shared default options and sent as UTF-8 JSON.
    /// </summary>
    private static StringContent JsonContent(object value) => new(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// Reads the whole body as a string first, so the error text and the empty-body test below can
    /// both use it.
    /// </summary>
    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(body);
            // A JSON error body becomes an HttpRequestException carrying the status code and the
            // server's Message, else its Error, else a generic text.
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(Text(document.RootElement, "Message", Text(document.RootElement, "Error", $"Emby 请求失败（HTTP {(int)response.StatusCode}）。")), null, response.StatusCode);
            // Cloned because the document is disposed in finally, and a bare RootElement would
            // become unusable.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A non-JSON body: a failure status gives a generic error with its status, an empty
            // success body becomes an empty object so callers read defaults, and any other text is
            // rejected as unrecognized data.
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Emby 请求失败（HTTP {(int)response.StatusCode}）。", null, response.StatusCode);
            if (body.Length == 0) { using var empty = JsonDocument.Parse("{}"); return empty.RootElement.Clone(); }
            throw new HttpRequestException("Emby 返回了无法识别的数据。");
        }
        finally { document?.Dispose(); }
    }

    public static string NormalizeServerUrl(string raw)
    {
        // Rejects anything other than absolute http or https, and any URL with user info, query or
        // fragment.
        if (!Uri.TryCreate(raw.Trim().TrimEnd('/'), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("请输入有效的 Emby http(s) 地址。");
        var host = uri.Host.ToLowerInvariant();
        // Only hosts equal to, or under, one of the two allowed domains pass.
        if (!AllowedHost(host, "media-one.example") && !AllowedHost(host, "media-two.example"))
            throw new InvalidOperationException("Emby 地址仅支持 media-one.example 和 media-two.example 域名及其子域名。");
        // The path gains an /emby suffix unless it already ends with one: a bare host ("/" trimmed
        // to "") becomes "/emby", and "/media" becomes "/media/emby".
        var normalized = uri.AbsolutePath.TrimEnd('/');
        if (!normalized.EndsWith("/emby", StringComparison.OrdinalIgnoreCase) && !normalized.Equals("emby", StringComparison.OrdinalIgnoreCase))
            normalized += "/emby";
        if (normalized.Length == 0) normalized = "/emby";
        // The trailing slash is removed so that Endpoint can add exactly one.
        return new UriBuilder(uri) { Path = normalized }.Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Any null or invalid route becomes null instead of throwing, so candidate lists can be
    /// filtered.
    /// </summary>
    internal static string? NormalizeCloudRoute(string? value) { try { return NormalizeServerUrl(value!); } catch { return null; } }

    /// <summary>
    /// A subdomain match needs the leading dot: "a.domain" passes, "adomain" does not.
    /// </summary>
    private static bool AllowedHost(string host, string domain) =>
        host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

    private static Uri Endpoint(string server, string path, IReadOnlyDictionary<string, string>? query = null)
    {
        var uri = new Uri(new Uri(server + "/"), path.TrimStart('/'));
        if (query is null || query.Count == 0) return uri;
        // Replaces any query on the path. Keys and values are escaped, and empty values are still
        // sent ("ParentId=").
        return new UriBuilder(uri)
        {
            Query = string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)))
        }.Uri;
    }

    // Cover media URLs from other servers can appear in playlists; never send an
    // active Emby session token to a third-party CDN.
    private static bool TryAuthenticatedUrl(EmbySession session, string raw, out Uri url)
    {
        // A relative or non-http(s) string is resolved against the session's server.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out url!) || url.Scheme is not ("http" or "https"))
            url = new Uri(new Uri(session.ServerUrl + "/"), raw);
        var builder = new UriBuilder(url);
        // Any api_key already in the query is removed, so the URL ends with at most one key, and
        // only this session's.
        var parts = builder.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !part.StartsWith("api_key=", StringComparison.OrdinalIgnoreCase)).ToList();
        var server = new Uri(session.ServerUrl);
        // Scheme, host and port must all match the session's server; the same host on another port
        // gets no token.
        if (url.Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase) && url.Scheme == server.Scheme && url.Port == server.Port)
            parts.Add("api_key=" + Uri.EscapeDataString(session.AccessToken));
        builder.Query = string.Join("&", parts);
        url = builder.Uri;
        return url.Scheme is "http" or "https";
    }

    /// <summary>
    /// Backdrops are requested at a maximum height of 1200 and everything else at 540; the token
    /// goes in the query as api_key.
    /// </summary>
    private static string ImageUrl(EmbySession session, string id, string tag, string type = "Primary")
        => Endpoint(session.ServerUrl, $"Items/{Uri.EscapeDataString(id)}/Images/{type}", new Dictionary<string, string>
        {
            ["tag"] = tag,
            ["maxHeight"] = type == "Backdrop" ? "1200" : "540",
            ["api_key"] = session.AccessToken
        })
            .AbsoluteUri;

    /// <summary>
    /// Authorization header text for signed-in requests, with the session's device id and token.
    /// </summary>
    private static string Authorization(EmbySession session)
        => $"MediaBrowser Client=\"ObviRel\", Device=\"Windows\", DeviceId=\"{session.DeviceId}\"," +
           $" Version=\"0.3.0\", Token=\"{session.AccessToken}\"";

    /// <summary>
    /// Authorization header text for login, with only a device id.
    /// </summary>
    private static string Authorization(string deviceId)
        => $"MediaBrowser Client=\"ObviRel\", Device=\"Windows\", DeviceId=\"{deviceId}\", Version=\"0.3.0\"";

    /// <summary>
    /// Returns a default (Undefined) element when the value is not an object or has no such key, so
    /// lookups on a missing parent yield defaults instead of throwing.
    /// </summary>
    private static JsonElement Property(JsonElement item, string key)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(key, out var value) ? value : default;

    /// <summary>
    /// Each element is cloned, so the array stays usable on its own; a missing or non-array value
    /// gives an empty array.
    /// </summary>
    private static JsonElement[] Array(JsonElement item, string key)
        => Property(item, key) is { ValueKind: JsonValueKind.Array } value
            ? value.EnumerateArray().Select(value => value.Clone()).ToArray()
            : System.Array.Empty<JsonElement>();

    /// <summary>
    /// Values that are not strings give the fallback; a numeric Id reads as "".
    /// </summary>
    private static string Text(JsonElement item, string key, string fallback = "")
        => Property(item, key) is { ValueKind: JsonValueKind.String } value
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Missing, non-numeric or out-of-int-range values give 0.
    /// </summary>
    private static int Number(JsonElement item, string key)
        => Property(item, key) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number)
            ? number
            : 0;

    /// <summary>
    /// 64-bit form for tick values, which pass the int range after about 214 seconds.
    /// </summary>
    private static long Number64(JsonElement item, string key)
        => Property(item, key) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number)
            ? number
            : 0;

    /// <summary>
    /// True only for JSON true or a non-zero integer; the string "true" reads as false.
    /// </summary>
    private static bool Flag(JsonElement item, string key)
    {
        var value = Property(item, key);
        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number != 0);
    }

    /// <summary>
    /// Same stream test as in ParseItem, but over every stream of one source and without the label
    /// markers.
    /// </summary>
    private static bool IsHdr(IEnumerable<JsonElement> streams) => streams.Any(stream =>
    {
        var colorTransfer = Text(stream, "ColorTransfer").ToLowerInvariant();
        var videoRange = Text(stream, "VideoRange").ToLowerInvariant();
        var codec = Text(stream, "Codec").ToLowerInvariant();
        var profile = Text(stream, "Profile").ToLowerInvariant();
        return colorTransfer is "smpte2084" or "arib-std-b67" || videoRange.Contains("hdr")
            || codec.Contains("dv") || profile.Contains("dolby vision");
    });

    /// <summary>
    /// Disposes the shared HttpClient, which also ends every MediaRelay that was given it.
    /// </summary>
    public void Dispose() => _http.Dispose();
    public async Task<EmbyHybridScope> GetHybridScopeAsync(EmbySession session,
        CancellationToken token = default)
    {
        // The user, public server info and views requests run at once; WhenAll rethrows the first
        // failure.
        var user = GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}",
            cancellationToken: token);
        var info = GetJsonAsync(session, "System/Info/Public", cancellationToken: token);
        var views = GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Views",
            cancellationToken: token);
        await Task.WhenAll(user, info, views);
        // The server must return the session's own user and a non-empty server id.
        if (Text(user.Result, "Id") != session.UserId || Text(info.Result, "Id").Length == 0)
            throw new UnauthorizedAccessException("媒体服务器身份不匹配");
        var policy = Property(user.Result, "Policy");
        if (Flag(policy, "IsDisabled")) throw new UnauthorizedAccessException("Emby 用户已停用");
        // enforceable requires access to all folders, a MaxParentalRating that is 0 or absent, and
        // empty BlockedTags, ExcludedTags, BlockUnratedItems and ExcludedSubFolders arrays.
        var enforceable = Flag(policy, "EnableAllFolders") && !Flag(policy, "IsDisabled") &&
            Number(policy, "MaxParentalRating") == 0 &&
            new[] { "BlockedTags", "ExcludedTags", "BlockUnratedItems", "ExcludedSubFolders" }.All(k => Array(policy, k).Length == 0);
        // The scope holds the hashed server id and the view ids in sorted order.
        return new EmbyHybridScope(
            EmbyCatalogStore.Hash(Text(info.Result, "Id")), Array(views.Result, "Items").Select(i => Text(i, "Id"))
                .Order().ToArray(), enforceable);
    }
    public async Task<Dictionary<string, JsonElement>> GetHybridUserDataAsync(EmbySession session,
        IEnumerable<string> ids, CancellationToken token = default)
    {
        var result = new Dictionary<string, JsonElement>();
        // Ids are de-duplicated and fetched 100 per request.
        foreach (var batch in ids.Distinct().Chunk(100))
        {
            var values = Array(await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items", new Dictionary<string, string>
            {
                ["Ids"] = string.Join(',', batch), ["Limit"] = "100", ["Fields"] = "UserData",
                ["EnableUserData"] = "true", ["EnableImages"] = "false", ["Recursive"] = "true"
            }, token), "Items");
            // The reply must hold exactly the requested ids: same count, no duplicates and no
            // strangers; anything else throws InvalidDataException instead of returning partial
            // state.
            if (values.Length != batch.Length || values.Select(i => Text(i, "Id")).Distinct().Count() != batch.Length ||
                values.Any(i => !batch.Contains(Text(i, "Id"), StringComparer.Ordinal)))
                throw new InvalidDataException("个人状态或权限已变化，请直连重读");
            foreach (var value in values)
            {
                var data = Property(value, "UserData");
                // Every item must carry a UserData object; the result maps id to a cloned copy of
                // it.
                if (data.ValueKind != JsonValueKind.Object) throw new InvalidDataException("个人状态不完整");
                result[Text(value, "Id")] = data.Clone();
            }
        }
        SavePersonalState(session, result);
        return result;
    }

    public async Task<EmbySession> ImportCloudAsync(EmbyCloudConfig config, string route,
        CancellationToken token = default)
    {
        // Candidates are the chosen route, the config's server and then its listed routes; invalid
        // ones are dropped and case-insensitive duplicates removed, keeping the first.
        var candidates = new[] { route, config.ServerUrl }.Concat(config.Routes.Select(r => r.Url))
            .Select(NormalizeCloudRoute).Where(s => s != null).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (candidates.Length == 0) throw new InvalidOperationException("云端没有有效线路");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // At most three candidates sign in at once; the others wait here and are cancelled by stop
        // once a winner is found.
        using var slots = new SemaphoreSlim(3);
        async Task<EmbySession> Try(string server)
        {
            await slots.WaitAsync(stop.Token);
            try
            {
                var session = await AuthenticateAsync(server, config.LoginName,
                    config.Password, stop.Token, false, false);
                stop.Token.ThrowIfCancellationRequested();
                // Prove installation/scope before any destructive local replacement.
                _ = await GetHybridScopeAsync(session, stop.Token);
                return session;
            } finally { slots.Release(); }
        }
        var errors = new List<Exception>();
        // Every attempt starts at once; the semaphore alone limits how many do network work.
        var pending = candidates.Select(Try).ToList(); EmbySession? winner = null;
        try
        {
            while (pending.Count > 0)
            {
                // Results are taken in completion order, so the fastest working route wins, not
                // the first listed.
                var done = await Task.WhenAny(pending); pending.Remove(done);
                // After a winner, the caller's token is checked once more and stop is cancelled so
                // the remaining attempts end.
                try { winner = await done; token.ThrowIfCancellationRequested(); stop.Cancel(); break; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception error) when (error is HttpRequestException or UnauthorizedAccessException
                    or OperationCanceledException or InvalidOperationException) { errors.Add(error); }
            }
            token.ThrowIfCancellationRequested();
            // When every failure is an authorization refusal (401/403 or
            // UnauthorizedAccessException), UnauthorizedAccessException is thrown; any other mix
            // gives an unavailable-route HttpRequestException.
            if (winner == null && errors.Count > 0 && errors.All(e => e is UnauthorizedAccessException
                || e is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }))
                throw new UnauthorizedAccessException("云端线路认证被拒绝，请重新登录 Emby。");
            if (winner == null) throw new HttpRequestException("云端线路暂不可用，请稍后重试；配置已保留。");
        }
        finally { stop.Cancel(); try { await Task.WhenAll(pending); } catch { } }
        token.ThrowIfCancellationRequested();
        // PrimaryServerUrl keeps the config's trimmed server when it is valid, else the winning
        // route; only this session is saved.
        var persisted = winner with { PrimaryServerUrl = NormalizeCloudRoute(config.ServerUrl) == null ? winner.ServerUrl : config.ServerUrl.Trim() };
        SaveSession(persisted);
        return persisted;
    }

    public static string NormalizeExternalServer(string raw)
    {
        var value = raw.Trim(); if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        // Any host is accepted, but only over HTTPS and without user info, query or fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("请输入有效的 HTTPS Emby 地址。");
        var path = uri.AbsolutePath.TrimEnd('/'); if (!path.EndsWith("/emby", StringComparison.OrdinalIgnoreCase)) path += "/emby";
        return new UriBuilder(uri) { Path = path }.Uri.AbsoluteUri.TrimEnd('/');
    }
    /// <summary>
    /// Falls back to the server URL as the identifier when the public info has no Id.
    /// </summary>
    public async Task<string> ExternalServerIdAsync(EmbySession session, CancellationToken token)
    {
        var id = Text(await GetJsonAsync(session, "System/Info/Public", cancellationToken: token), "Id");
        return string.IsNullOrEmpty(id) ? session.ServerUrl : id;
    }
    /// <summary>
    /// Watched episodes are filtered to played ones and sorted by play date; otherwise Filters is
    /// sent empty and episodes are sorted by creation date, up to limit (100) either way.
    /// </summary>
    public Task<IReadOnlyList<EmbyItem>?> GetRecentEpisodesAsync(EmbySession session,
        bool watched, CancellationToken token, int limit = 100) => GetPagedItemsAsync(session, new()
        {
            ["Recursive"] = "true", ["IncludeItemTypes"] = "Episode",
            ["Filters"] = watched ? "IsPlayed" : "",
            ["SortBy"] = watched ? "DatePlayed" : "DateCreated", ["SortOrder"] = "Descending"
        }, token, limit);
    /// <summary>
    /// Limit 1 keeps the response small while TotalRecordCount still counts everything; null when
    /// the count is missing or not an int.
    /// </summary>
    public async Task<int?> GetLibraryCountAsync(EmbySession session, string libraryId, CancellationToken token)
    {
        var root = await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items",
            new Dictionary<string, string> { ["ParentId"] = libraryId, ["Recursive"] = "true",
                ["IncludeItemTypes"] = "Movie,Series,Video,BoxSet", ["Limit"] = "1",
                ["EnableTotalRecordCount"] = "true" }, token);
        return root.TryGetProperty("TotalRecordCount", out var total) && total.TryGetInt32(out var count)
            ? count : null;
    }
    /// <summary>
    /// Pages of size from offset with a search term; the virtual recently-added id drops ParentId
    /// and sorts newest first.
    /// </summary>
    public async Task<(EmbyItem[] Items, bool HasMore)> GetMultiLibraryPageAsync(EmbySession session,
        string libraryId, string term, int offset, int size, CancellationToken token = default)
    {
        var recent = libraryId == "obvirel.virtual.recently-added";
        var root = await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items", new Dictionary<string, string>
        {
            ["ParentId"] = recent ? "" : libraryId, ["Recursive"] = "true", ["SearchTerm"] = term,
            ["IncludeItemTypes"] = "Movie,Series,Video,BoxSet", ["SortBy"] = recent ? "DateCreated" : "SortName",
            ["SortOrder"] = recent ? "Descending" : "Ascending", ["StartIndex"] = offset.ToString(CultureInfo.InvariantCulture),
            ["Limit"] = size.ToString(CultureInfo.InvariantCulture), ["EnableTotalRecordCount"] = "true",
            ["Fields"] = ItemFields
        }, token);
        // HasMore uses TotalRecordCount when present: total 130, offset 100 and 30 rows give
        // false. Without a total, a full page is taken to mean there is more.
        var rows = Array(root, "Items"); var total = PelleNor.Models.JsonData.Number(root, "TotalRecordCount", -1);
        return (rows.Select(row => ParseItem(row, session)).OfType<EmbyItem>().ToArray(),
            total >= 0 ? total > offset + rows.Length : rows.Length == size);
    }
    /// <summary>
    /// Collects the distinct SeriesIds of episode rows and reads those series 40 ids per request;
    /// the result maps series id to the parsed series.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, EmbyItem>> ReadResumeSeriesIdentityAsync(
        EmbySession session, IEnumerable<EmbyItem> items, CancellationToken token)
    {
        var found = new Dictionary<string, EmbyItem>(StringComparer.Ordinal);
        foreach (var batch in items.Where(row => row.Type == "Episode" && row.SeriesId.Length > 0)
            .Select(row => row.SeriesId).Distinct(StringComparer.Ordinal).Chunk(40))
            foreach (var row in await GetPagedItemsAsync(session, new() { ["Ids"] = string.Join(",", batch),
                ["IncludeItemTypes"] = "Series" }, token, batch.Length))
                found[row.Id] = row;
        return found;
    }
    // Mutable catalogs can change count without changing the newest row.
    public async Task<string> GetRefreshSignatureAsync(EmbySession session, CancellationToken token = default)
    {
        // The 16 newest rows by DateCreated then Id, with images and user data turned off to keep
        // the reply small.
        var root = await GetJsonAsync(session, $"Users/{Uri.EscapeDataString(session.UserId)}/Items", new Dictionary<string, string>
        { ["Recursive"] = "true", ["IncludeItemTypes"] = "Movie,Series,Episode,Video",
          ["Limit"] = "16", ["StartIndex"] = "0", ["SortBy"] = "DateCreated,Id", ["SortOrder"] = "Descending",
          ["EnableImages"] = "false", ["EnableUserData"] = "false", ["EnableTotalRecordCount"] = "true",
          ["Fields"] = "DateCreated,DateLastSaved" }, token);
        var rows = Array(root, "Items").Select(item => string.Join("|", new[] { "Id", "Type", "DateCreated", "DateLastSaved" }.Select(key => Text(item, key))));
        // The signature is the SHA-256 hex of the raw total count plus each row's Id, Type,
        // DateCreated and DateLastSaved, so it changes when the count or any of those rows
        // changes.
        var material = Property(root, "TotalRecordCount").GetRawText() + "\n" + string.Join("\n", rows);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
    public string RememberSeriesLabel(EmbySession session, string seriesId, EmbyItem sample)
    {
        // The sample's format is resolved under its first source id, or its own id when it has no
        // sources, starting from an empty format.
        var sampleFormat = _sourceLabels.Resolve(session, sample.Id,
            sample.Sources.FirstOrDefault()?.Id ?? sample.Id, new EmbySourceFormat("", "", "", "", "", "", default));
        // The series id is then resolved with the sample's format, and the resulting label is
        // returned.
        return _sourceLabels.Resolve(session, seriesId, seriesId, sampleFormat).Label;
    }
    /// <summary>
    /// Default serializer options, shared by JsonContent and SaveSession.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new();

    /// <summary>
    /// Reuses the label that ParseItem cached for this source id unless it is empty or the
    /// placeholder; otherwise it is resolved again from the playback source.
    /// </summary>
    private string PlaybackSourceLabel(JsonElement source, EmbySession session, EmbyItem item)
        => item.Sources.FirstOrDefault(s => s.Id == Text(source, "Id"))?.Name is { Length: > 0 } cached
        && cached != "格式待识别" ? cached : SourceLabel(source, session, item.Id);
    private string SourceLabel(JsonElement source, EmbySession session, string itemId, JsonElement fallback = default)
    {
        // An explicit lower-case "label" on the source wins outright; otherwise format fields are
        // read from the source, missing ones are filled from fallback, and the result is resolved
        // through the cache.
        var label = Text(source, "label"); if (label.Length > 0) return label;
        var metadata = EmbySourceFormat.Read(source).FillMissing(EmbySourceFormat.Read(fallback));
        var resolved = _sourceLabels.Resolve(session, itemId, Text(source, "Id"), metadata);
        // An empty resolved label becomes the placeholder text, which PlaybackSourceLabel treats
        // as not yet known.
        return resolved.Label.Length > 0 ? resolved.Label : "格式待识别";
    }
}
