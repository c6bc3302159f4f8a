/*
 * Merges media-library entries that stand for the same film or series, using union-find clustering
 * over shared keys: normalised titles, provider ids and catalog keys, each prefixed by the entry's
 * kind. Clusters feeds items in through an index of those keys, and CanJoin decides whether an
 * item may enter or merge the groups it reaches. Group turns each cluster into one representative
 * carrying all copies and the union of seasons. ContinueWatching builds a cluster the same way and
 * keeps the most recently played copy of each work. Key and SearchTitle give single-item
 * identities and titles for outside callers.
 */
using System.Text.RegularExpressions;

namespace PelleNor.Models;

public static class EmbyGrouping
{
    /// <summary>
    /// A non-empty DirectoryKind decides first. Otherwise an entry of type Series, Episode or
    /// Season, or any entry with a SeriesName, counts as a series, so a loose episode with no
    /// directory kind still groups with its show.
    /// </summary>
    private static string Kind(EmbyItem item)
    {
        return item.DirectoryKind == "tv" ? "series" :
            item.DirectoryKind == "movie" ? "movie" :
            item.Type is "Series" or "Episode" or "Season" || item.SeriesName.Length > 0 ? "series" : "movie";
    }

    /// <summary>
    /// Episodes return no ids, so an episode's own provider ids never act as work keys. Keys are
    /// lowercased, and when two keys differ only in case the first value is kept.
    /// </summary>
    private static Dictionary<string, string> Providers(EmbyItem item)
    {
        return item.Type == "Episode" ? [] : item.ProviderIds
            .Where(p => new[] { "tmdb", "tvdb", "imdb" }.Contains(p.Key.ToLowerInvariant()) && !string.IsNullOrWhiteSpace(p.Value))
            .GroupBy(p => p.Key.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Value);
    }

    private static HashSet<string> Titles(EmbyItem item)
    {
        var raw = SearchTitle(item);
        var titles = new HashSet<string> { NormalizeTitle(raw) };
        // Also adds each run of at least two CJK ideographs. This lets a mixed-language title
        // match an entry titled only with its Chinese part.
        foreach (Match m in Regex.Matches(raw, @"[\p{IsCJKUnifiedIdeographs}][\p{IsCJKUnifiedIdeographs}0-9·：:]{1,}"))
            titles.Add(NormalizeTitle(m.Value));
        // Drops titles that normalise to nothing, such as pure punctuation, so they can't link
        // unrelated entries.
        titles.Remove("");
        return titles;
    }

    private static IReadOnlyList<EmbyItem[]> Clusters(IEnumerable<EmbyItem> items)
    {
        // Episodes are swapped for their playback episode first, then repeats of an Id are
        // dropped.
        var rows = items.Select(EmbyEpisodeIdentity.PlaybackEpisode).DistinctBy(i => i.Id).ToArray();
        var parents = new List<int>();
        var index = new Dictionary<string, HashSet<int>>();
        var groups = new List<List<EmbyItem>>();
        // Finds the root with path halving, so merged group ids resolve to the surviving group.
        int Find(int id) { while (parents[id] != id) { parents[id] = parents[parents[id]]; id = parents[id]; } return id; }
        // Entries with provider ids go first, so groups are seeded from strong keys. The sort is
        // stable, so input order holds otherwise.
        foreach (var item in rows.OrderByDescending(i => Providers(i).Count > 0))
        {
            var keys = Titles(item).Select(t => Kind(item) + "|title|" + t)
                .Concat(Providers(item).Select(p => Kind(item) + "|" + p.Key + "|" + p.Value))
                .Concat(item.CatalogWorkKey.Length > 0 ? [Kind(item) + "|catalog|" + item.CatalogWorkKey] : [])
                .ToArray();
            var found = keys.Where(index.ContainsKey).SelectMany(k => index[k]).Select(Find).Distinct()
                .Where(id => CanJoin(groups[id], item)).ToArray();
            // One candidate joins directly. Several merge only if every member of their union
            // could join the members of the other candidates. With no candidates the item starts
            // its own group.
            var joinable = found.Length == 1 || (found.Length > 1 && found.SelectMany(i => groups[i]).All(m => CanJoin(found.Where(i => !groups[i].Contains(m)).SelectMany(i => groups[i]).ToArray(), m)));
            int target;
            if (joinable)
            {
                target = found[0];
                foreach (var source in found.Skip(1))
                {
                    groups[target].AddRange(groups[source]);
                    groups[source].Clear();
                    // Emptied source groups stay in the list and are filtered out at the end. The
                    // parent link redirects later lookups.
                    parents[source] = target;
                }
                groups[target].Add(item);
            }
            else
            {
                target = groups.Count;
                groups.Add([item]);
                parents.Add(target);
            }
            // All keys point at the target, even for a new group, so later items can find it.
            foreach (var key in keys)
            {
                if (!index.TryGetValue(key, out var ids)) index[key] = ids = [];
                ids.Add(target);
            }
        }
        var positions = rows.Select((r, i) => (r.Id, i)).ToDictionary(p => p.Id, p => p.i);
        // Groups are ordered by the earliest input position of any member.
        return groups.Where(g => g.Count > 0).OrderBy(g => g.Min(i => positions[i.Id])).Select(g => g.ToArray()).ToArray();
    }

    private static bool CanJoin(IReadOnlyList<EmbyItem> group, EmbyItem item)
    {
        // An empty group accepts anything, which is why merging over an emptied group never
        // blocks.
        if (group.Count == 0) return true;
        // Once any side has a directory kind, only an equal non-empty catalog key counts, and an
        // unresolved entry never joins.
        if (item.DirectoryKind.Length > 0 || group.Any(m => m.DirectoryKind.Length > 0))
            return item.DirectoryKind != "unresolved" && item.CatalogWorkKey.Length > 0 &&
                group.All(m => m.DirectoryKind != "unresolved" && m.CatalogWorkKey == item.CatalogWorkKey);
        if (Kind(group[0]) != Kind(item)) return false;
        var providers = Providers(item);
        foreach (var member in group)
        {
            var other = Providers(member);
            // A provider with a different value on any member vetoes the join, even if titles
            // match.
            if (providers.Any(p => other.TryGetValue(p.Key, out var value) && value != p.Value)) return false;
        }
        if (item.CatalogWorkKey.Length > 0 && group.Any(m => m.CatalogWorkKey == item.CatalogWorkKey)) return true;
        if (group.Any(m => Providers(m).Any(p => providers.TryGetValue(p.Key, out var value) && value == p.Value))) return true;
        var titles = Titles(item);
        if (!group.Any(m => Titles(m).Overlaps(titles))) return false;
        var explicitSeason = Regex.IsMatch(item.Name, @"第.+季|\bseason\s*\d|\bs\d", RegexOptions.IgnoreCase);
        // Years must agree unless one is 0. Series also pass when either name has a season marker,
        // so "Foo 第二季" (2021) joins "Foo" (2019).
        return group.All(m => m.Year == 0 || item.Year == 0 || m.Year == item.Year ||
            (Kind(item) == "series" && (explicitSeason || Regex.IsMatch(m.Name, @"第.+季|\bseason\s*\d|\bs\d", RegexOptions.IgnoreCase))));
    }

    public static bool SameWork(EmbyItem left, EmbyItem right) => Clusters([left, right]).Count == 1;

    public static IReadOnlyList<EmbyItem> Group(IEnumerable<EmbyItem> items)
    {
        return Clusters(items).Select(group =>
        {
            var versions = EmbySourceOrdering.Sort(group.SelectMany(i => i.RelatedVersions.Append(i)).DistinctBy(i => i.Id));
            // A Series entry wins. After that comes one with a poster that isn't an inferred
            // episode. Ties keep the sort order.
            var primary = versions.OrderByDescending(i => i.Type == "Series").ThenByDescending(i => !string.IsNullOrWhiteSpace(i.PosterUrl) && !i.InferredEpisode).First();
            // Seasons are the union of listed seasons, plus the season number of episodes or
            // seasons, or a season read from the name. Negative numbers are dropped.
            var seasons = versions.SelectMany(i => i.AvailableSeasons.Concat(i.Type is "Episode" or "Season" ? [i.SeasonNumber] : EmbyEpisodeIdentity.ExplicitSeason(i.Name) is { } explicitSeason ? [explicitSeason] : [])).Where(n => n >= 0).Distinct().Order().ToArray();
            if (primary.Type == "Episode" && primary.InferredEpisode && versions.All(v => v.Type != "Series"))
                return primary with { Id = primary.SeriesId, Type = "Series", Name = SearchTitle(primary), RelatedVersions = versions, AvailableSeasons = seasons };
            return primary with { RelatedVersions = versions, AvailableSeasons = seasons };
        }).ToArray();
    }

    public static IReadOnlyList<EmbyItem> ContinueWatching(IEnumerable<EmbyItem> items)
    {
        var rows = items.ToArray();
        var order = rows.Select((item, index) => (item.Id, index)).DistinctBy(row => row.Id).ToDictionary(row => row.Id, row => row.index);
        return Clusters(rows).Select(group =>
        {
            // For each Id, the copy with the latest play date is kept, with dates clamped at 0.
            // Ties go to the earlier input position, and nested versions are cleared.
            var versions = group.SelectMany(item => item.RelatedVersions.Append(item)).GroupBy(item => item.Id).Select(versions => versions.MaxBy(item => Math.Max(0, EmbyResumeDates.Date(item.LastPlayedDate))))
                .OrderByDescending(item => Math.Max(0, EmbyResumeDates.Date(item.LastPlayedDate))).ThenBy(item => order.GetValueOrDefault(item.Id, int.MaxValue))
                .Select(item => item with { RelatedVersions = [] }).ToArray();
            return versions[0] with { RelatedVersions = versions };
        }).OrderByDescending(i => Math.Max(0, EmbyResumeDates.Date(i.LastPlayedDate))).Take(20).ToArray();
    }

    public static string Key(EmbyItem item)
    {
        // Precedence is catalog key, then tmdb, tvdb, imdb, then title. A movie appends its year,
        // so the 2021 film "Dune" gives "movie|dune|2021", while a series gets no year.
        if (item.CatalogWorkKey.Length > 0) return Kind(item) + "|catalog|" + item.CatalogWorkKey;
        var providers = Providers(item);
        foreach (var provider in new[] { "tmdb", "tvdb", "imdb" })
            if (providers.TryGetValue(provider, out var value)) return Kind(item) + "|" + provider + "|" + value;
        return Kind(item) + "|" + NormalizeTitle(SearchTitle(item)) + (Kind(item) == "movie" ? "|" + item.Year : "");
    }

    public static string SearchTitle(EmbyItem item)
    {
        var text = item.SeriesName.Length > 0 ? item.SeriesName : item.Name;
        if (Kind(item) == "series") text = EmbyEpisodeIdentity.WorkTitle(text);
        // Removes one trailing bracketed release tag, then any trailing run of tag words. For
        // example, "Dune 2160p REMUX" becomes "Dune".
        text = Regex.Replace(text, @"[\[（(【][^\]）)】]*(?:Pure|REMUX|WEB[ ._-]?(?:DL|RIP)|Blu[ ._-]?Ray|4K|2160p|1080p|720p|HDR(?:10)?|DV|SDR|原盘|纯净(?:国语剧|欧美剧|日韩剧|动漫)?)[^\]）)】]*[\]）)】]\s*$", "", RegexOptions.IgnoreCase);
        return Regex.Replace(text, @"(?:[ ._–—-]+(?:Pure|REMUX|WEB[ ._-]?(?:DL|RIP)|Blu[ ._-]?Ray|4K|2160p|1080p|720p|HDR(?:10)?|DV|SDR|原盘|纯净(?:国语剧|欧美剧|日韩剧|动漫)?))+\s*$", "", RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Decomposes accents, drops combining marks and non-alphanumerics, and lowercases, so
    /// "Amélie!" becomes "amelie".
    /// </summary>
    public static string NormalizeTitle(string text) => new([.. text.Normalize(System.Text.NormalizationForm.FormD)
        .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
        .Select(char.ToLowerInvariant)]);
}
