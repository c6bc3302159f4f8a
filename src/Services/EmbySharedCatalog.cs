/*
 * Resolves a catalog for a media item by checking three tiers in order for each related version
 * and sibling: an in-memory map, a catalog store, and a JSON file cached per server, user and uid.
 * Only when all three miss does it fetch from the server. Each raw response is accepted only if it
 * lists the candidate's own id. The parsed related sources and episodes from all candidates are
 * merged into one catalog. That catalog is then remembered under every id it covers, so later
 * lookups for any of them return at once.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;
public sealed class EmbySharedCatalog(EmbyService emby, EmbySession session, long uid,
    Func<string, CancellationToken, Task<JsonElement>> fetch, string? root = null)
{
    private EmbyCatalogStore _store = new(session, uid, root);
    private readonly Dictionary<string, EmbyCatalog> _memory = [];
    private readonly long _uid = uid;
    private readonly string? _root = root;
    /// <summary>
    /// The disk folder is fixed from the constructor's session identity, and every candidate file
    /// inside it is named by the hash of the candidate id.
    /// </summary>
    private readonly string _folder = Path.Combine(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "detail-catalog"), WatchRefreshPolicy.Identity(session.ServerUrl, session.UserId, uid));
    public async Task<EmbyCatalog?> ResolveAsync(EmbySession session, EmbyItem item, IEnumerable<EmbyItem> siblings, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (_memory.TryGetValue(item.Id, out EmbyCatalog? memory)) return memory;
        // The store is rebuilt on each call from the session passed in, while the memory map and
        // the folder keep their constructor values.
        _store = new(session, _uid, _root);
        // Virtual episode ids are dropped and duplicates are removed, so each real id is looked up
        // at most once.
        EmbyItem[] candidates = item.RelatedVersions.Append(item).Concat(siblings).Where(i => !EmbyEpisodeIdentity.IsVirtual(i.Id)).DistinctBy(i => i.Id).ToArray();
        List<EmbyItem> parents = [], episodes = []; Dictionary<string, string> libraries = new(); HashSet<string> covered = [];
        foreach (EmbyItem candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            // An id already listed by an earlier candidate's response is skipped, because that
            // response has already supplied its data.
            if (covered.Contains(candidate.Id)) continue; JsonElement? raw = _store.Catalog(candidate.Id);
            string file = Path.Combine(_folder, ArtworkIdentity.Hash(candidate.Id) + ".json");
            // A missing or unparsable file leaves raw null, so the code falls through to a network
            // fetch.
            if (raw is null && File.Exists(file)) try { using JsonDocument document = JsonDocument.Parse(await File.ReadAllTextAsync(file, token)); raw = document.RootElement.Clone(); } catch (Exception ex) when (ex is IOException or JsonException) { }
            // A fetched response is written to a uniquely named temp file and moved over the
            // target. The finally block deletes the temp only if the move did not happen.
            // Cancellation is rethrown, while network, IO and parse errors just skip the
            // candidate.
            if (raw is null)
                try { raw = await fetch(candidate.Id, token); token.ThrowIfCancellationRequested(); if (!Valid(raw.Value, candidate.Id)) continue; Directory.CreateDirectory(_folder); string temp = file + Guid.NewGuid().ToString("N") + ".tmp"; try { await File.WriteAllTextAsync(temp, EmbyCatalogStore.Clean(raw.Value).GetRawText(), token); token.ThrowIfCancellationRequested(); File.Move(temp, file, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; } catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or JsonException) { continue; }
            // Data from the store or from disk is checked again here, because only fetched data
            // was checked above.
            if (!Valid(raw.Value, candidate.Id)) continue;
            EmbyCatalog detail = emby.ParseCatalog(raw.Value, session, candidate.CatalogWorkKey);
            parents.AddRange(detail.Related); episodes.AddRange(detail.Episodes);
            foreach (KeyValuePair<string, string> value in detail.LibraryNames) libraries[value.Key] = value.Value;
            foreach (string id in detail.Related.Concat(detail.Episodes).Select(i => i.Id)) covered.Add(id);
        }
        token.ThrowIfCancellationRequested();
        if (parents.Count == 0 && episodes.Count == 0) return null;
        // Episodes sort by season, then index, then ordinal id, so season 1 episode 9 comes before
        // season 2 episode 1.
        var result = new EmbyCatalog(EmbySourceOrdering.Sort(parents.DistinctBy(i => i.Id)), episodes.DistinctBy(i => i.Id).OrderBy(i => i.SeasonNumber).ThenBy(i => i.IndexNumber).ThenBy(i => i.Id, StringComparer.Ordinal).ToArray()) { LibraryNames = libraries };
        // With 1,900 entries already stored and 150 newly covered, the total of 2,050 exceeds
        // 2,000, so the map is cleared before the new entries are added.
        if (_memory.Count + covered.Count > 2000) _memory.Clear();
        foreach (string id in covered.Take(2000)) _memory[id] = result; _memory[item.Id] = result; return result;
    }
    /// <summary>
    /// The id must appear in an array-valued relatedItems or in some season's episodes. Without a
    /// relatedItems array the response always fails.
    /// </summary>
    private static bool Valid(JsonElement raw, string id) => JsonData.Get(raw, "relatedItems").ValueKind == JsonValueKind.Array ? JsonData.Array(raw, "relatedItems").Any(i => JsonData.Text(i, "Id") == id) || JsonData.Array(raw, "seasons").SelectMany(s => JsonData.Array(s, "episodes")).Any(i => JsonData.Text(i, "Id") == id) : false;
}
