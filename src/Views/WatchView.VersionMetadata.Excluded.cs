/*
 * Left out of the build (src/PelleNor.csproj "Excluded", README): the first-commit
 * LoadVersionMetadataAsync of WatchView.View.cs, which gathers versions by season
 * (GetEpisodeVersionLibraryAsync) and by provider id (GetProviderVersionsAsync) with a
 * GetItemAsync / GetVersionsAsync fallback. It calls GetEpisodeVersionLibraryAsync, GetItemAsync,
 * GetVersionsAsync, EmbyItem.IsVersion / GroupedVersions / Versions and
 * EmbyVersions.SamePresentation, which no piece holds. The built LoadVersionMetadataAsync is
 * WatchView.Versions.cs's (the inspection fixture, the hybrid detail, the shared catalog, the
 * directory and a title search) and carries this one's behaviour: a movie's versions by provider
 * id (EmbyService.GetProviderVersionsAsync, AnyProviderIdEquals, grouped by EmbyGrouping in place
 * of SamePresentation); an episode's versions from its series' episodes (GetEpisodesAsync matched
 * by EmbyVersions.MatchEpisode, the whole series rather than one season); the item itself read
 * again (GetItemDetailAsync, whose media sources are its versions) with the listed item when that
 * fails, and the item alone when nothing else is found.
 */
using System.Windows.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    /// <summary>
    /// Starts from the item's grouped versions. For an episode it loads the season's episode
    /// library. Each candidate is grouped with its own versions, keyed by candidate Id, and the
    /// entries whose episode number matches are added. For example, candidates A (with A2) and B
    /// give the groups A→[A2,A] and B→[B]. For a movie with provider ids, related movies that
    /// SamePresentation accepts are added along with their grouped versions. If nothing was found,
    /// it falls back to fetching the item itself plus, for movies, its versions.
    /// </summary>
    private async Task<(EmbyItem[] Versions, Dictionary<string, IReadOnlyList<EmbyItem>> Groups)> LoadVersionMetadataAsync(EmbySession session, EmbyItem initial, CancellationToken token = default)
    {
        var versions = initial.IsVersion && initial.GroupedVersions.Count > 0
            ? initial.GroupedVersions.ToArray() : Array.Empty<EmbyItem>();
        var groups = new Dictionary<string, IReadOnlyList<EmbyItem>>();
        try
        {
            if (initial.Type == "Episode" && initial.SeriesId.Length > 0 && initial.SeasonNumber is { } season && initial.EpisodeNumber is { } episode)
            {
                foreach (var candidate in await _emby.GetEpisodeVersionLibraryAsync(session, initial.SeriesId, season, token))
                    groups[candidate.Id] = candidate.Versions.Append(candidate).DistinctBy(item => item.Id).ToArray();
                foreach (var item in groups.Values)
                    versions = versions.Concat(item.Where(unit => unit.EpisodeNumber == episode)).ToArray();
            }
            else if (initial.Type == "Movie" && initial.ProviderIds.Count > 0)
            {
                foreach (var related in await _emby.GetProviderVersionsAsync(session, initial.ProviderIds, token))
                    if (related.Type == "Movie" && PelleNor.Models.EmbyVersions.SamePresentation(related, initial))
                        versions = versions.Concat(related.IsVersion ? related.GroupedVersions.Prepend(related) : [related]).DistinctBy(item => item.Id).ToArray();
            }
            if (versions.Length == 0)
                versions = new[] { await _emby.GetItemAsync(session, initial.Id, token) }
                    .Concat((initial.Type == "Movie" ? await _emby.GetVersionsAsync(session, initial.Id, token) : [])).DistinctBy(item => item.Id).ToArray();
        }
        catch
        {
            // Failures are swallowed once any version has been gathered. The partial groups are
            // still returned, and the error is rethrown only when there is nothing to show.
            if (versions.Length == 0) throw;
        }
        return (versions.DistinctBy(item => item.Id).ToArray(), groups);
    }
}
