/*
 * Groups media-server episodes and their duplicate sources for display and playback. MergeEpisodes
 * keys items by season and episode number, ranks each group with EmbySourceOrdering.Sort, and
 * keeps the top item carrying the whole group. EpisodePage and PlaybackQueue both build on that
 * merged list, so changing the key or the ranking shifts page numbers and queue choices together.
 */
namespace PelleNor.Models;

public sealed record EmbyCatalog(IReadOnlyList<EmbyItem> Related, IReadOnlyList<EmbyItem> Episodes) {
    public IReadOnlyDictionary<string, string> LibraryNames { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// The item the catalog is shown for. Unless set, the best related version, else the first
    /// episode; an empty catalog gives an empty item whose Id is "".
    /// </summary>
    public EmbyItem Main { get => _main ?? Related.FirstOrDefault() ?? Episodes.FirstOrDefault() ?? None; init => _main = value; }
    private readonly EmbyItem? _main;
    private static readonly EmbyItem None = new("", "", "", "", "", "", "", 0, 0, 0, 0, false, false, false, false, null);

    /// <summary>
    /// Reads the unmerged list, so every duplicate source of an episode is returned.
    /// </summary>
    public IEnumerable<EmbyItem> Season(int number) => Episodes.Where(e => e.SeasonNumber == number);

    // One logical episode can live in several media sources.  Collapse the
    // sources of one season/episode number into a single entry that carries all
    // of them, best source first, as its related versions.
    public static IReadOnlyList<EmbyItem> MergeEpisodes(IEnumerable<EmbyItem> values) =>
        values.GroupBy(e => e.IndexNumber > 0 ? $"{e.SeasonNumber}|{e.IndexNumber}" : "id|" + e.Id)
            .Select(g => { var items = EmbySourceOrdering.Sort(g); return items.First() with { RelatedVersions = items }; })
            .OrderBy(e => e.SeasonNumber).ThenBy(e => e.IndexNumber > 0 ? e.IndexNumber : int.MaxValue).ThenBy(e => e.Id).ToArray();

    // One episode page owns thirty episodes plus all of its source variants.  Keep
    // the requested source visible even if its sort position moved across a page
    // boundary.
    public static int EpisodePage(IEnumerable<EmbyItem> episodes, string selectedId) {
        var merged = MergeEpisodes(episodes);
        // An unknown id gives -1, which clamps to page 0; index 65 gives page 2.
        var index = Array.FindIndex(merged.ToArray(), e => e.Id == selectedId ||
            e.RelatedVersions.Any(v => v.Id == selectedId));
        return Math.Max(0, index) / 30;
    }

    // Every entry inside a combined row must keep all of its source variants so
    // the player can switch EpisodeNN.mkv and Pure.EpisodeNN.mkv without
    // reloading the library.
    public static IReadOnlyList<EmbyItem> PlaybackQueue(IEnumerable<EmbyItem> episodes, EmbyItem current) =>
        MergeEpisodes(episodes.Append(current)).Select(entry => {
            // Prefers the exact current item, then a version with the same release key, and
            // otherwise the best-ranked source.
            var selected = entry.RelatedVersions.FirstOrDefault(v => v.Id == current.Id) ??
                entry.RelatedVersions.FirstOrDefault(v => EmbyReleaseIdentity.Key(v) == EmbyReleaseIdentity.Key(current)) ?? entry;
            // Puts the caller's own object into the queue rather than the group's copy.
            if (selected.Id == current.Id) selected = current;
            return selected with { RelatedVersions = entry.RelatedVersions };
        }).ToArray();
}

public static class EmbySourceOrdering {
    // Pure sources first, then higher resolution, then label and id.
    public static EmbyItem[] Sort(IEnumerable<EmbyItem> items) => items
        .OrderByDescending(i => Pure(i.SourceLabel))
        .ThenByDescending(i => Resolution(i.SourceLabel, i.Is4K))
        .ThenBy(i => i.SourceLabel, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(i => i.Id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Pure must be a whole space-separated word of the label.
    /// </summary>
    public static bool Pure(string label) => label.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(part => part.Equals("Pure", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The 8K check runs first; 4K, 2160p or the Is4K flag give 4.
    /// </summary>
    public static int Resolution(string label, bool is4K = false) => label.Contains("8K", StringComparison.OrdinalIgnoreCase) ? 8 :
        is4K || label.Contains("4K", StringComparison.OrdinalIgnoreCase) || label.Contains("2160p") ? 4 :
        label.Contains("1080") ? 2 : label.Contains("720") ? 1 : 0;
}
