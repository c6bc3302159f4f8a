/*
 * Resolves, for a chosen item, a sorted list of versions to play and a map from series id to its
 * episodes. It tries sources in a fixed order and returns from the first one that yields a result.
 * The offline fixture is used only in offline inspection mode. Otherwise the combined detail
 * lookup comes first, then the shared catalog when signed in with neither external nor hybrid mode
 * on, and last a direct search over the local directory and the server. Library names from the
 * first two remote sources are merged into _detailLibraryNames, and the shared catalog object is
 * kept across calls.
 * The direct search asks by title and, for a movie, by its provider ids.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>
    /// The versions of an item and the episodes of each version, from the first source that has
    /// them: an inspection fixture, the hybrid detail, the shared catalog, then the directory and a
    /// title search. Episode lists are keyed by SeriesId. For an Episode, related versions come
    /// from matching it against those lists rather than from the source's own Related array.
    /// </summary>
    private async Task<(EmbyItem[] Versions, Dictionary<string, IReadOnlyList<EmbyItem>> Groups)> LoadVersionMetadataAsync(EmbySession session, EmbyItem initial, CancellationToken token = default)
    {
        initial = RepairHistory(initial);
        var episodes = new Dictionary<string, IReadOnlyList<EmbyItem>>();
        if (App.IsOfflineChatInspection && _inspectionCatalogs.TryGetValue(initial.Id, out var fixture))
        {
            foreach (var group in fixture.Episodes.GroupBy(e => e.SeriesId)) episodes[group.Key] = group.ToArray();
            return (EmbySourceOrdering.Sort(fixture.Related), episodes);
        }
        var catalog = await HybridDetailAsync(session, initial, token);
        if (catalog is not null)
        {
            foreach (var entry in catalog.LibraryNames) _detailLibraryNames[entry.Key] = entry.Value;
            foreach (var group in catalog.Episodes.GroupBy(e => e.SeriesId)) episodes[group.Key] = group.ToArray();
            return initial.Type == "Episode"
                ? (EmbySourceOrdering.Sort(EmbyVersions.MatchEpisode(initial, episodes.Values).RelatedVersions), episodes)
                : (EmbySourceOrdering.Sort(catalog.Related), episodes);
        }
        if (!ExternalEmbyActive && !HybridEnabled && _cloudModel is { IsAuthenticated: true } main)
        {
            var identity = WatchRefreshPolicy.Identity(session.ServerUrl, session.UserId, main.Profile?.Uid ?? 0);
            // The shared catalog is rebuilt only when the server, user or profile uid changes, so
            // repeated calls for the same account reuse it.
            if (_sharedCatalogIdentity != identity)
            {
                _sharedCatalogIdentity = identity;
                _sharedCatalog = new EmbySharedCatalog(_emby, session, main.Profile?.Uid ?? 0,
                    (id, cancellation) => main.Portal.EmbyCatalogAsync(session, id, cancellation));
            }
            // Groups the item's known versions, the item itself and the direct directory, then
            // takes the RelatedVersions of the group whose Id equals the item's; with no such
            // group the sibling list is empty.
            var siblings = EmbyGrouping.Group(initial.RelatedVersions.Append(initial).Concat(_directDirectory)).FirstOrDefault(v => v.Id == initial.Id)?.RelatedVersions ?? [];
            var exact = await _sharedCatalog.ResolveAsync(session, initial, siblings, token);
            if (exact is not null)
            {
                // A session switch during the await makes this result stale, so it is abandoned as
                // a cancellation.
                token.ThrowIfCancellationRequested(); if (session != _session) throw new OperationCanceledException();
                foreach (var entry in exact.LibraryNames) _detailLibraryNames[entry.Key] = entry.Value;
                foreach (var group in exact.Episodes.GroupBy(e => e.SeriesId))
                    episodes[group.Key] = _episodeContextTime.ContainsKey(group.Key) && _episodeContexts.TryGetValue(group.Key, out var frozen) ? frozen.Concat(group).DistinctBy(e => e.Id).ToArray() : group.ToArray();
                return initial.Type == "Episode"
                    ? (EmbySourceOrdering.Sort(EmbyVersions.MatchEpisode(initial, episodes.Values).RelatedVersions), episodes)
                    : (EmbySourceOrdering.Sort(exact.Related), episodes);
            }
        }
        await RestoreDirectDirectoryAsync(session);
        var directory = initial.RelatedVersions.Append(initial).Concat(_directDirectory.Where(i => i.Type is "Series" or "Episode")).ToArray();
        // A failed search is ignored and matching proceeds with the directory as built so far.
        try { directory = directory.Concat(await _emby.SearchAsync(session, EmbyGrouping.SearchTitle(initial), token)).ToArray(); }
        catch { }
        // A movie's versions are looked up by its provider ids too, as the first version lookup did,
        // so one filed under another title joins its group.
        if (initial.Type == "Movie" && initial.ProviderIds.Count > 0)
            try { directory = directory.Concat(await _emby.GetProviderVersionsAsync(session, initial.ProviderIds, token) ?? []).ToArray(); }
            catch { }
        token.ThrowIfCancellationRequested();
        var match = EmbyGrouping.Group(directory).FirstOrDefault(v => PelleNor.Models.EmbyEpisodeIdentity.MatchesVersion(v.Id, initial.Id)
            || initial.RelatedVersions.Any(r => PelleNor.Models.EmbyEpisodeIdentity.MatchesVersion(v.Id, r.Id)));
        // The item is appended before DistinctBy, so the member list always holds at least the
        // item itself.
        var members = (match?.RelatedVersions ?? initial.RelatedVersions).Append(initial).DistinctBy(v => v.Id).Select(PelleNor.Models.EmbyEpisodeIdentity.PlaybackEpisode).ToArray();
        foreach (var group in members.Where(i => i.Type == "Episode").GroupBy(i => i.SeriesId)) episodes[group.Key] = group.ToArray();
        // Virtual ids are skipped because only real series ids are fetched below; empty SeriesId
        // values are filtered out too.
        var seriesIds = members.Where(i => i.Type == "Series" && !PelleNor.Models.EmbyEpisodeIdentity.IsVirtual(i.Id)).Select(i => i.Id)
            .Concat(members.Where(i => i.Type == "Episode" && !PelleNor.Models.EmbyEpisodeIdentity.IsVirtual(i.SeriesId)).Select(i => i.SeriesId))
            .Distinct().Where(id => id.Length > 0).ToArray();
        // Caps concurrent episode requests at three.
        var limit = new SemaphoreSlim(3);
        try
        {
            await Task.WhenAll(seriesIds.Select(async seriesId =>
            {
                await limit.WaitAsync(token);
                try
                {
                    episodes[seriesId] = await _emby.GetEpisodesAsync(session, seriesId, token);
                }
                catch { episodes.TryAdd(seriesId, []); }
                finally { limit.Release(); }
            }));
            token.ThrowIfCancellationRequested();
            // A Series yields the series members plus itself as its versions.
            if (initial.Type == "Series")
                return (EmbySourceOrdering.Sort(members.Where(i => i.Type == "Series").Append(initial).DistinctBy(i => i.Id)), episodes);
            var playbackEpisode = PelleNor.Models.EmbyEpisodeIdentity.PlaybackEpisode(initial);
            if (playbackEpisode.Type == "Episode")
                return (EmbySourceOrdering.Sort(EmbyVersions.MatchEpisode(playbackEpisode, episodes.Values).RelatedVersions), episodes);
            var details = new List<EmbyItem>();
            foreach (var item in members.Where(i => i.Type is "Movie" or "Video"))
            {
                try { details.Add(await _emby.GetItemDetailAsync(session, item.Id, token)); }
                catch { details.Add(item); }
            }
            // With no Movie or Video members the result falls back to the item alone. Detail
            // failures keep the listed item instead.
            return (details.Count > 0 ? EmbySourceOrdering.Sort(details) : EmbySourceOrdering.Sort([initial]), episodes);
        }
        finally { limit.Dispose(); }
    }
}
