/*
 * Groups TV-like torrents under a label made of the series name and season. Anything else, or a
 * title without a compact episode marker, goes to a shared catch-all label.
 */
using System.Text.RegularExpressions;

namespace PelleNor.Models;

public static class SiteGrouping
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);

    public static string Label(SiteTorrent torrent)
    {
        var title = torrent.Title;
        if (!Regex.IsMatch(torrent.Category,
                "tv|series|anime|animation|剧集|电视剧|分集|番剧|动画",
                RegexOptions.IgnoreCase, Timeout))
            return "其他资源";
        // 仅匹配紧凑单集标记并加锚定，避免普通标题误归组。
        var marker = Regex.Match(
            title, @"(?i)(?<![A-Z0-9])(?:S(\d{1,2})\s*E(\d{1,4})|(\d{1,2})x(\d{1,4}))(?!\d)",
            RegexOptions.None, Timeout);
        if (!marker.Success) return "其他资源";
        // For example, "The.Show.S01E02.1080p" gives "The.Show.", then "Show", and the label "SHOW
        // · S01".
        var raw = title[..marker.Index];
        var name = Regex.Replace(raw, @"[._-]+", " ", RegexOptions.None, Timeout).Trim();
        name = Regex.Replace(name, @"\s+", " ", RegexOptions.None, Timeout);
        if (name.StartsWith("The ", StringComparison.OrdinalIgnoreCase)) name = name[4..];
        // Group 1 comes from SxxEyy and group 3 from the NxNN form, and exactly one of them
        // matches.
        var season = marker.Groups[1].Success ? marker.Groups[1].Value : marker.Groups[3].Value;
        return $"{name.ToUpperInvariant()} · S{int.Parse(season):00}";
    }
}
