/*
 * Merges items from several servers into one view: it stamps each item with its server, decides
 * when two items are the same show, film or episode, and builds the resume, new-episode and
 * following lists from those matches. SameWork is the core test, and SameEntry, Resume,
 * UpdateGroups and Following all depend on it. UpdateGroups gathers episodes of one work from all
 * servers, and Card turns a group into one card with a server count and an episode count.
 */
namespace PelleNor.Models;

public static class EmbyMultiServer
{
    public const string BuiltIn = "obvirel";
    public const string LayoutPrefix = "mac-multi/";
    /// <summary>
    /// For example, server "a" and id "b" give "mac-multi/a/b".
    /// </summary>
    public static string LibraryKey(string server, string id) => $"{LayoutPrefix}{server}/{id}";

    /// <summary>
    /// Nested versions get the same server and label, but their own RelatedVersions are emptied, so
    /// tagging reaches only one level deep.
    /// </summary>
    public static EmbyItem Tag(EmbyItem item, string server, string label)
        => item with
        {
            ServerAccountId = server,
            ServerLabel = label,
            RelatedVersions = item.RelatedVersions.Select(version => version with
            {
                ServerAccountId = server,
                ServerLabel = label,
                RelatedVersions = []
            }).ToArray()
        };

    /// <summary>
    /// Episodes are compared by their series identity, so any two episodes of one show count as the
    /// same work.
    /// </summary>
    public static bool SameWork(EmbyItem first, EmbyItem second)
    {
        static bool Series(EmbyItem item) => item.Type is "Series" or "Episode";

        static IReadOnlyDictionary<string, string> ProviderIds(EmbyItem item)
            => item.Type == "Episode" ? item.SeriesProviderIds ?? EmptyProviders : item.ProviderIds;

        // A series never matches a film, and two non-series items must have exactly the same type.
        if (Series(first) != Series(second) || !Series(first) && first.Type != second.Type)
        {
            return false;
        }

        var firstIds = ProviderIds(first);
        var secondIds = ProviderIds(second);
        // Provider keys match case-insensitively, and a pair counts only when both values are
        // non-empty.
        var shared = firstIds.Keys.Intersect(secondIds.Keys, StringComparer.OrdinalIgnoreCase)
            .Select(key => (Left: firstIds.First(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value,
                Right: secondIds.First(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value))
            .Where(pair => pair.Left.Length > 0 && pair.Right.Length > 0).ToArray();
        // Shared IDs decide alone: with only Imdb "tt1" against "tt2" the result is false even
        // when the titles agree.
        if (shared.Length > 0)
        {
            return shared.Any(pair => pair.Left == pair.Right);
        }

        // Series ids are only comparable within one server, so this shortcut needs the same server
        // account.
        if (first.ServerAccountId == second.ServerAccountId && Series(first))
        {
            var firstSeries = first.Type == "Series" ? first.Id : first.SeriesId;
            var secondSeries = second.Type == "Series" ? second.Id : second.SeriesId;
            if (firstSeries.Length > 0 && firstSeries == secondSeries)
            {
                return true;
            }
        }

        // A year of 0 counts as unknown and never blocks a title match.
        var firstYear = first.Type == "Episode" ? first.SeriesYear : first.Year;
        var secondYear = second.Type == "Episode" ? second.SeriesYear : second.Year;
        var firstTitle = EmbyGrouping.NormalizeTitle(EmbyGrouping.SearchTitle(first));
        return firstTitle.Length > 0 && firstTitle == EmbyGrouping.NormalizeTitle(EmbyGrouping.SearchTitle(second))
            && (firstYear == 0 || secondYear == 0 || firstYear == secondYear);
    }

    /// <summary>
    /// Two non-episodes need only be the same work; otherwise both must be episodes with a positive
    /// index and the same season and episode number.
    /// </summary>
    public static bool SameEntry(EmbyItem first, EmbyItem second)
        => SameWork(first, second)
            && (first.Type != "Episode" && second.Type != "Episode"
                || (first.Type == second.Type
                    && first.IndexNumber > 0
                    && first.SeasonNumber == second.SeasonNumber
                    && first.IndexNumber == second.IndexNumber));

    public static IReadOnlyList<EmbyItem> Resume(IEnumerable<EmbyItem> items)
    {
        // Keeps items with at least 10 s watched and, when runtime is known, under 95% played, one
        // row per server and id, most recently played first; unparseable dates sort as 0.
        var rows = items.Where(item => item.ResumeSeconds >= 10
                && (item.RuntimeSeconds <= 0 || item.ResumeSeconds / item.RuntimeSeconds < .95))
            .DistinctBy(item => (item.ServerAccountId, item.Id))
            .OrderByDescending(item => Math.Max(0, EmbyResumeDates.Date(item.LastPlayedDate))).ToArray();
        var output = new List<EmbyItem>();
        foreach (var row in rows)
        {
            // Only the newest row of each show or film is kept, so later episodes of a work
            // already listed are skipped.
            if (output.Any(current => SameWork(current, row)))
            {
                continue;
            }

            var entries = rows.Where(other => SameEntry(row, other)).ToArray();
            // Among copies on the same server whose runtimes differ by under 30 s, the one
            // furthest along wins; row at 600 s of 2400 loses to a copy at 1200 s of 2410.
            var selected = entries.Where(other => other.ServerAccountId == row.ServerAccountId
                    && row.RuntimeSeconds > 0 && other.RuntimeSeconds > 0
                    && Math.Abs(other.RuntimeSeconds - row.RuntimeSeconds) < 30)
                .MaxBy(other => other.ResumeSeconds) ?? row;
            // The card keeps the played date of the row that placed it, so the order stays by most
            // recent play.
            output.Add(selected with { LastPlayedDate = row.LastPlayedDate, ResumeAlternatives = entries });
            if (output.Count == 20)
            {
                break;
            }
        }
        return output;
    }

    public static IReadOnlyList<EmbyUpdateCard> Updates(IEnumerable<EmbyItem> candidates)
        => UpdateGroups(candidates).Take(10).Select(group => Card(group, group.MaxBy(EpisodeOrder)!)).ToArray();

    public static IReadOnlyList<EmbyUpdateCard> Following(IEnumerable<EmbyItem> candidates,
        IEnumerable<EmbyItem> watched, IEnumerable<EmbyItem> favorites)
    {
        var seen = watched.ToArray();
        var saved = favorites.Where(item => item.Type is "Series" or "Episode").ToArray();
        // Unplayed episodes of watched works qualify only if they come after every watched row and
        // were added after every last play; without watch history, only a favourite series or
        // episode lets them in.
        return UpdateGroups(candidates.Where(item => !item.IsPlayed
                && (seen.Where(row => SameWork(item, row)).ToArray() is { Length: > 0 } rows
                    ? EmbyResumeDates.Date(item.DateCreated) is var created and > 0
                        && rows.All(row => EpisodeOrder(item).CompareTo(EpisodeOrder(row)) > 0
                            && EmbyResumeDates.Date(row.LastPlayedDate) > 0
                            && created > EmbyResumeDates.Date(row.LastPlayedDate))
                    : saved.Any(row => SameWork(item, row)))))
            .Take(10).Select(group => Card(group, group.MinBy(EpisodeOrder)!)).ToArray();
    }

    private static IEnumerable<List<EmbyItem>> UpdateGroups(IEnumerable<EmbyItem> items)
    {
        List<List<EmbyItem>> groups = [];
        // Newest additions come first, so groups are ordered by their newest episode and list[0]
        // is the newest member.
        foreach (var row in items.Where(row => row.Type == "Episode" && row.IndexNumber > 0)
                     .OrderByDescending(row => EmbyResumeDates.Date(row.DateCreated)))
        {
            var group = groups.FirstOrDefault(list => SameWork(list[0], row));
            if (group == null)
            {
                groups.Add([row]);
            }
            else
            {
                group.Add(row);
            }
        }
        return groups;
    }

    /// <summary>
    /// Tuples compare season first, then episode number.
    /// </summary>
    private static (int, int) EpisodeOrder(EmbyItem item) => (item.SeasonNumber, item.IndexNumber);

    private static EmbyUpdateCard Card(List<EmbyItem> group, EmbyItem item)
    {
        // Three servers give a label such as "Home +2".
        var extra = group.Select(row => row.ServerAccountId).Distinct().Count() - 1;
        return new(item, item.ServerLabel + (extra > 0 ? $" +{extra}" : ""),
            group.Select(EpisodeOrder).Distinct().Count());
    }

    /// <summary>
    /// Used when an episode has no series provider ids, so that only the title test can match it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyProviders =
        new Dictionary<string, string>();
}
