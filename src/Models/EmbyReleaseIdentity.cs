/*
 * Builds one key for a whole release, so episodes from the same folder and source share it.
 */
using System.Text.RegularExpressions;

namespace PelleNor.Models;

public static class EmbyReleaseIdentity
{
    /// <summary>Release/source identity. Episode numbers do not separate releases.</summary>
    public static string Key(EmbyItem item)
    {
        var path = item.MediaPath.Replace('\\', '/');
        var directory = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
        var file = EmbyEpisodeIdentity.PathName(path);
        // S01E02, E05 or the Chinese-numeral season-episode form become "{episode}".
        file = Regex.Replace(file,
            @"(?i)(?<![a-z])s\d{1,4}[ ._-]*e\d{1,4}|(?<![a-z])e\d{1,4}|第[0-9零一二三四五六七八九十百]+季第?[0-9零一二三四五六七八九十百]+集",
            "{episode}");
        // Takes the name from the first quality or source tag to its end.
        var source = Regex.Match(file, @"(?i)(?:2160p|1080p|720p|4k|web[ ._-]?(?:dl|rip)|blu[ ._-]?ray|remux)\b.*$").Value;
        // Falls back to the series id plus source, and then to the whole normalized name.
        var container = directory.Length > 0
            ? directory + "|" + source
            : item.SeriesId.Length > 0 && !EmbyEpisodeIdentity.IsVirtual(item.SeriesId)
                ? item.SeriesId + "|" + source
                : file;
        // Items without a folder are also keyed by library, and SourceLabel keeps sources apart.
        return (directory.Length > 0 ? "file|" : "library|" + item.LibraryId + "|") + container + "|" + item.SourceLabel;
    }
}
