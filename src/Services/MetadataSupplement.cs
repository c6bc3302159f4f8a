/*
 * Turns a library item into a normalized lookup query, hashes it, and looks for a cached
 * supplement first in memory and then in a per-query JSON file on disk; ResolveAsync asks the
 * portal when neither holds an unexpired one and stores the answer. The on/off switch is kept
 * as a marker file beside that cache. MetadataQuery.From must succeed before any cache read,
 * because the SHA-256 of its Key names both the dictionary entry and the file.
 * EmbyPublicCacheIdentity hashes a validated server, user and root scope into a catalogue key, and
 * expands a session into every route and token pair.
 */
using PelleNor.Models;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PelleNor.Services;
public sealed record MetadataSupplement(string Poster, string Backdrop, string Overview, DateTimeOffset Expires, string Title = "", string Source = "");
public sealed record MetadataQuery(string Kind, string Title, int Year, string Tmdb, string Imdb)
{
    public string Key => $"{Kind}|{Title}|{Year}|{Tmdb}|{Imdb}";
    /// <summary>
    /// Lowercases the value and keeps only letters and digits, so "Spider-Man 2" becomes
    /// "spiderman2".
    /// </summary>
    public static string Normalize(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    public static MetadataQuery? From(EmbyItem item)
    {
        item = EmbyEpisodeIdentity.PlaybackEpisode(item);
        var type = item.Type.ToLowerInvariant();
        if (type is not ("movie" or "video" or "series" or "season" or "episode")) return null;
        // Seasons, episodes and inferred episodes count as children: they get year 0 and no
        // provider IDs. An inferred episode whose type is video still gets kind movie below.
        var child = type is "season" or "episode" || item.InferredEpisode;
        string Id(string key, string pattern)
        {
            if (child) return "";
            var value = item.ProviderIds.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
            return value is not null && Regex.IsMatch(value, pattern) ? value : "";
        }
        // 导入电视剧继承不同发布版本的剧级 ProviderIds；不能把这条共享 ID 推断到具体 S/E。
        if (child && string.IsNullOrWhiteSpace(item.SeriesName)) return null;
        // Cuts the search title at the first separator followed by a year or release tag, then
        // turns dots and underscores into spaces, so "The.Matrix.1999.1080p" becomes "The Matrix".
        var title = Regex.Replace(EmbyGrouping.SearchTitle(item), @"[ ._\-\[(]+(?:19\d{2}|20\d{2}|2160p|1080p|720p|bluray|web[ .\-]?dl|remux)\b.*$", "", RegexOptions.IgnoreCase).Replace('.', ' ').Replace('_', ' ').Trim();
        if (title.Length == 0) return null;
        var nameYear = Regex.Match(item.Name, @"[ ._]((?:19|20)\d{2})(?=$|[ ._)])");
        // The item's own year wins; otherwise the year is taken from the name, so "Heat.1995.mkv"
        // with Year 0 yields 1995.
        var year = item.Year > 0 ? item.Year : nameYear.Success ? int.Parse(nameYear.Groups[1].Value) : 0;
        return new(type is "series" or "season" or "episode" ? "tv" : "movie", title, child ? 0 : year, Id("tmdb", @"^[1-9][0-9]*$"), Id("imdb", @"^tt[0-9]+$"));
    }
}

public static class EmbyMetadataFallback
{
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "vps-metadata-v1");
    private static readonly SemaphoreSlim Slots = new(2);
    private static readonly SemaphoreSlim[] Locks = Enumerable.Range(0, 32).Select(_ => new SemaphoreSlim(1)).ToArray();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Failures = new();
    private static readonly ConcurrentDictionary<string, MetadataSupplement> Cached = new();
    public static event Action? SettingsChanged;
    public static event Action<string>? RateLimited;
    /// <summary>
    /// The v2 prefix is part of the hashed text, so changing it changes every hash and cache file
    /// name.
    /// </summary>
    private static string QueryHash(MetadataQuery query) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("v2|" + query.Key)));

    public static async Task<MetadataSupplement?> CachedOnlyAsync(EmbyItem item, CancellationToken token = default)
    {
        if (!Enabled || MetadataQuery.From(item) is not { } query) return null;
        var key = QueryHash(query);
        if (Cached.TryGetValue(key, out var memory)) return memory;
        // Cancellation is rethrown; any other read or parse error counts as a miss and returns
        // null.
        try
        {
            var path = Path.Combine(DirectoryPath, key + ".json");
            if (!File.Exists(path)) return null;
            var value = JsonSerializer.Deserialize<MetadataSupplement>(await File.ReadAllTextAsync(path, token));
            // Once the memory cache holds 2000 entries it is emptied completely before the new
            // entry is added.
            if (value is not null) { if (Cached.Count >= 2000) Cached.Clear(); Cached[key] = value; }
            return value;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
    public static bool ReleaseName(EmbyItem item) => Regex.IsMatch(item.Name, @"[\p{IsCJKUnifiedIdeographs}0-9][._ ][A-Za-z]|2160p|1080p|web[ ._-]?dl|bluray|remux", RegexOptions.IgnoreCase);
    /// <summary>
    /// Inferred episodes always qualify; otherwise both an empty overview and a release-style name
    /// are needed, while NeedsPresentation accepts either one alone.
    /// </summary>
    public static bool PreferShared(EmbyItem item) => item.InferredEpisode || (item.Overview.Length == 0 && ReleaseName(item));
    public static bool NeedsPresentation(EmbyItem item) => item.InferredEpisode || item.Overview.Length == 0 || ReleaseName(item);
    /// <summary>
    /// Reads memory only, so it returns null until CachedOnlyAsync has loaded the entry.
    /// </summary>
    public static MetadataSupplement? Peek(EmbyItem item) => Enabled && MetadataQuery.From(item) is { } query && Cached.TryGetValue(QueryHash(query), out var value) ? value : null;
    /// <summary>
    /// The supplement is on unless a file named disabled exists, and every read checks the file
    /// system.
    /// </summary>
    public static bool Enabled => !File.Exists(Path.Combine(DirectoryPath, "disabled"));
    public static void SaveSettings(bool enabled) { Directory.CreateDirectory(DirectoryPath); var marker = Path.Combine(DirectoryPath, "disabled"); if (!enabled) File.WriteAllText(marker, "1"); else File.Delete(marker); Failures.Clear(); SettingsChanged?.Invoke(); }
    /// <summary>
    /// Returns an unexpired cached supplement, otherwise asks the portal: one request per query at
    /// a time (Locks), at most two at once (Slots). A miss or failure is not asked again for ten
    /// minutes and gives back the expired copy if there is one; an HTTP 429 also raises RateLimited.
    /// </summary>
    public static async Task<MetadataSupplement?> ResolveAsync(EmbyItem item, CancellationToken token = default)
    {
        var cached = await CachedOnlyAsync(item, token);
        if (!Enabled || cached?.Expires > DateTimeOffset.UtcNow || MetadataQuery.From(item) is not { } query) return cached;
        var key = QueryHash(query);
        var gate = Locks[Convert.ToByte(key[..2], 16) % Locks.Length];
        await gate.WaitAsync(token);
        try
        {
            // Another caller may have fetched this query while this one waited.
            if (Cached.TryGetValue(key, out var memory) && memory.Expires > DateTimeOffset.UtcNow) return memory;
            if (Failures.TryGetValue(key, out var until) && until > DateTimeOffset.UtcNow) return cached;
            await Slots.WaitAsync(token);
            try
            {
                if (await FetchAsync(query, token) is not { } value) { Failures[key] = DateTimeOffset.UtcNow.AddMinutes(10); return cached; }
                if (Cached.Count >= 2000) Cached.Clear();
                Cached[key] = value;
                try { Directory.CreateDirectory(DirectoryPath); await File.WriteAllTextAsync(Path.Combine(DirectoryPath, key + ".json"), JsonSerializer.Serialize(value), CancellationToken.None); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                return value;
            }
            catch (Exception error) when (!token.IsCancellationRequested)
            {
                Failures[key] = DateTimeOffset.UtcNow.AddMinutes(10);
                if (error is HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests }) RateLimited?.Invoke(error.Message);
                return cached;
            }
            finally { Slots.Release(); }
        }
        finally { gate.Release(); }
    }
    private static async Task<MetadataSupplement?> FetchAsync(MetadataQuery query, CancellationToken ct)
    {
        using var portal = new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"), null, null);
        return await portal.GetMetadataSupplementAsync(query, ct);
    }
}
public static class EmbyPublicCacheIdentity
{
    public static string Key(EmbySession session, long uid, EmbyHybridScope scope)
    {
        // Rejects the scope unless it is unrestricted, its server key passes EmbyHybridData.IsHexDigest,
        // the user ID is set, and every root ID is non-blank and unique.
        if (!scope.Unrestricted || !EmbyHybridData.IsHexDigest(scope.ServerKey) || string.IsNullOrWhiteSpace(session.UserId) || scope.RootIds.Any(string.IsNullOrWhiteSpace) || scope.RootIds.Distinct(StringComparer.Ordinal).Count() != scope.RootIds.Length) throw new UnauthorizedAccessException("公共目录权限范围无效");
        // Roots are sorted ordinally, so the same set in any order gives the same key.
        return EmbyCatalogStore.Hash(JsonSerializer.Serialize(new { schema = 2, server = scope.ServerKey, user = session.UserId, uid, roots = scope.RootIds.Order(StringComparer.Ordinal).ToArray() }));
    }
    public static string LegacyKey(EmbySession session, long uid) => EmbyCatalogStore.Hash(session.ServerUrl.TrimEnd('/') + "|" + session.UserId + "|" + uid + "|" + session.AccessToken);
    public static IEnumerable<EmbySession> Candidates(EmbySession session, IEnumerable<string> routes, IEnumerable<string>? legacyTokens = null)
    {
        // The session's own URL is tried first, and routes that differ only in case are tried
        // once. Routes that fail normalization are skipped. Every distinct non-empty token is
        // paired with each URL, current token first, so two routes and one legacy token give up to
        // four sessions.
        foreach (var route in new[] { session.ServerUrl }.Concat(routes).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string url;
            try { url = EmbyService.NormalizeServerUrl(route); } catch { continue; }
            foreach (var token in new[] { session.AccessToken }.Concat(legacyTokens ?? []).Where(t => t.Length > 0).Distinct(StringComparer.Ordinal))
                yield return session with { ServerUrl = url, AccessToken = token };
        }
    }
}
