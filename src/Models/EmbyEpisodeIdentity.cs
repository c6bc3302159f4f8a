/*
 * Finds the season and episode of a media item from its name and file name, and turns it into an
 * episode record with a cleaned series title. PlaybackEpisode drives this: it searches the
 * combined text for season-and-episode markers, falls back to the item's own fields, then derives
 * the title through WorkTitle. Number converts both Arabic and Chinese numerals found by the
 * shared Numeral pattern. Items with no series id get a virtual id hashed from the normalized
 * title, so items with the same title share one id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PelleNor.Models;

public static class EmbyEpisodeIdentity
{
    public const string VirtualPrefix = "virtual-series:";
    const string Numeral = "[0-9零〇一二两三四五六七八九十百]+";

    public static bool IsVirtual(string id) => id.StartsWith(VirtualPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Whether a grouped version is the item asked for: server item ids compare ordinally.
    /// </summary>
    public static bool MatchesVersion(string versionId, string itemId) => string.Equals(versionId, itemId, StringComparison.Ordinal);

    /// <summary>
    /// Digits are parsed directly; otherwise Chinese numerals are summed. For 二十三, 十 adds 2×10,
    /// then 三 leaves 3, giving 23. For 十五, 十 with no pending digit counts as 10, giving 15. Unknown
    /// characters reset the pending digit to 0.
    /// </summary>
    public static int Number(string text)
    {
        if (int.TryParse(text, out var value)) return value;
        var result = 0; var current = 0;
        foreach (var ch in text)
        {
            if (ch == '十') { result += (current == 0 ? 1 : current) * 10; current = 0; continue; }
            if (ch == '百') { result += (current == 0 ? 1 : current) * 100; current = 0; continue; }
            current = ch switch { '两' => 2, '〇' => 0, _ => "零一二三四五六七八九".IndexOf(ch) is >= 0 and var n ? n : 0 };
        }
        return result + current;
    }

    public static int? ExplicitSeason(string value)
    {
        // The Chinese form accepts Chinese numerals, while the season and s forms accept only 1 to
        // 4 digits not followed by another digit. The lookbehind stops the s inside a word such as
        // "this1" from matching.
        var match = Regex.Match(
            value,
            $@"第\s*(?<s>{Numeral})\s*季|(?:\bseason\s*|(?<![a-z])s)(?<s>\d{{1,4}})(?!\d)",
            RegexOptions.IgnoreCase);
        return match.Success ? Number(match.Groups["s"].Value) : null;
    }

    public static string WorkTitle(string value)
    {
        // Remove a trailing bracketed quality or source label before the
        // season and episode markers are stripped.
        value = Regex.Replace(
            value,
            @"[\[（(【][^\]）)】]*(?:Pure|REMUX|WEB[ ._-]?(?:DL|RIP)|Blu[ ._-]?Ray|4K|2160p|1080p|720p|HDR|DV|SDR)[^\]）)】]*[\]）)】]\s*$",
            "",
            RegexOptions.IgnoreCase);
        // Season markers, with any episode attached to them, become a space rather than nothing,
        // so the words on either side stay apart.
        var title = Regex.Replace(
            value,
            $@"第\s*{Numeral}\s*季(?:\s*第\s*{Numeral}\s*集)?|(?:\bseason\s*|(?<![a-z])s)\d{{1,4}}(?:[ ._-]*e\d{{1,4}})?",
            " ",
            RegexOptions.IgnoreCase);
        // Drop a remaining episode marker (optionally preceded by a year)
        // together with everything after it.
        title = Regex.Replace(title, @"[ ._-]+(?:19\d{2}|20\d{2})[ ._-]+e\d+.*$|[ ._-]+e\d+.*$", "", RegexOptions.IgnoreCase);
        title = Regex.Replace(title, @"[ ._-]+(?:2160p|1080p|720p|WEB[ ._-]?(?:DL|RIP)|Blu[ ._-]?Ray|REMUX|HEVC|H26[45]|HDR|DV)\b.*$", "", RegexOptions.IgnoreCase);
        title = Regex.Replace(title, @"[._]+", " ").Trim(' ', '-', '–', '—', '(', ')', '（', '）');
        // A Chinese title followed by Latin text, such as "狂怒 Fury", keeps only the Chinese part.
        var matched = Regex.Match(title, @"^(?<name>[\p{IsCJKUnifiedIdeographs}][\p{IsCJKUnifiedIdeographs}0-9·：: ]+)\s+[A-Za-z]");
        return matched.Success ? matched.Groups["name"].Value.Trim() : title;
    }

    public static EmbyItem PlaybackEpisode(EmbyItem item)
    {
        if (item.Type is not ("Movie" or "Video" or "Episode"))
            return item;

        // Only the file name is used, so season folders or year-like
        // directory names in the full path do not affect the result.
        var text = $"{item.Name} {PathName(item.MediaPath)}";
        // The marked pattern needs both a season and an episode. The bare pattern below finds an
        // episode alone, as a separate e-number or 第N集.
        var marked = Regex.Match(
            text,
            $@"(?<![a-z])s(?<s>\d{{1,4}})[ ._-]*e(?<e>\d{{1,4}})|第\s*(?<s>{Numeral})\s*季\s*第?\s*(?<e>{Numeral})\s*集",
            RegexOptions.IgnoreCase);
        var bare = Regex.Match(
            text,
            $@"(?:^|[ ._-])e(?<e>\d{{1,4}})(?=$|[ ._-])|第\s*(?<e>{Numeral})\s*集",
            RegexOptions.IgnoreCase);

        // Files such as 狂怒.S01E01 are real episodes although the server may
        // list them as movies; their season and episode markers are used.
        if (!marked.Success && !bare.Success && item.Type != "Episode" && (item.SeriesName.Length == 0 || item.IndexNumber <= 0))
            return item;

        // When no marker is found, the season comes from the item, then from any season mentioned
        // in the series name.
        var season = marked.Success ? Number(marked.Groups["s"].Value) : item.SeasonNumber;
        if (!marked.Success && season == 0)
            season = ExplicitSeason(item.SeriesName) ?? 0;
        // A season between 1900 and 2099 that sits right before an e-number is taken as a year, as
        // in "Show 2023 E05", and becomes season 1. This does not happen when the text calls it
        // "season 2023" or "2023季".
        if (!marked.Success && season is >= 1900 and <= 2099
            && Regex.IsMatch(text, $@"(?:^|[ ._-]){season}[ ._-]+e\d+", RegexOptions.IgnoreCase)
            && !Regex.IsMatch($"{text} {item.SeriesName}", $@"(?:season\s*|s){season}\b|{season}\s*季", RegexOptions.IgnoreCase))
            season = 1;
        if (season <= 0 && item.Type != "Episode") season = 1;

        var episode = marked.Success ? Number(marked.Groups["e"].Value) : bare.Success ? Number(bare.Groups["e"].Value) : item.IndexNumber;
        // The raw title is the part of the name before the marker. If the marker appears only in
        // the file name, it is the file-name text before the marker.
        var rawTitle = marked.Success ? item.Name.Contains(marked.Value, StringComparison.OrdinalIgnoreCase)
            ? item.Name[..item.Name.IndexOf(marked.Value, StringComparison.OrdinalIgnoreCase)]
            : PathName(item.MediaPath).Split([marked.Value], StringSplitOptions.None)[0] : WorkTitle(item.Name);
        // A leftover that is only an episode label carries no title, so the file name is used
        // instead.
        if (Regex.IsMatch(rawTitle, @"^(?:e\d+|第.+集|episode\s*\d+)\s*$", RegexOptions.IgnoreCase))
            rawTitle = WorkTitle(PathName(item.MediaPath));
        var displayName = WorkTitle(item.SeriesName.Length > 0 ? item.SeriesName : rawTitle);
        if (displayName.Length == 0) displayName = WorkTitle(item.Name);

        // Provider ids are cleared for inferred episodes, since they belong to the item as a movie
        // or video.
        var inferred = item.InferredEpisode || item.Type is "Movie" or "Video";
        var normalized = EmbyGrouping.NormalizeTitle(displayName);
        // Only the first 24 hex characters of the hash are kept.
        var virtualId = VirtualPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..24];
        return item with {
            Type = "Episode",
            SeriesName = displayName,
            SeriesId = item.SeriesId.Length > 0 ? item.SeriesId : virtualId,
            SeasonNumber = season,
            IndexNumber = episode,
            InferredEpisode = inferred,
            ProviderIds = inferred ? new Dictionary<string, string>() : item.ProviderIds
        };
    }

    /// <summary>
    /// Backslashes are turned into slashes first, so Windows paths split too. A path ending in a
    /// slash gives an empty name.
    /// </summary>
    public static string PathName(string path)
        => path.Replace('\\', '/').Split('/').LastOrDefault() ?? "";
}
