/*
 * Immutable records hold what the client reads from the site: a SitePage bundles one page of
 * SiteTorrent entries with the category list and a next-page flag, and SiteDetail pairs a torrent
 * with its description and labelled fields.
 */
namespace PelleNor.Models;

public sealed record SiteCategory(int Id, string Name);

public sealed record SiteTorrent(
    long Id,
    string Title,
    string Subtitle,
    string Category,
    int CategoryId,
    string Size,
    int Seeders,
    int Leechers,
    int Completed,
    string Published,
    string Promotion,
    string DetailUrl,
    string PosterUrl)
{
    public string ChineseTitle =>
        !string.IsNullOrWhiteSpace(Subtitle)
            ? "中文名：" + Subtitle
            : "";

    /// <summary>
    /// Empty parts are dropped before joining, so a blank subtitle with category "Movies" gives
    /// just "Movies".
    /// </summary>
    public string CardMetadata => string.Join(" · ", new[] { Subtitle, Category }.Where(v => v.Length > 0));
    public string CompactStats => $"做种 {Seeders:N0} · 下载 {Leechers:N0} · 完成 {Completed:N0}   {Published}";
    public string GroupLabel => SiteGrouping.Label(this);

    public string Stats => $"{Size}  ·  做种 {Seeders:N0}  ·  下载 {Leechers:N0}  ·  完成 {Completed:N0}";
    public string Metadata => $"{Category}  ·  {Published}";

    /// <summary>Suggested Windows-safe filename for the .torrent download.</summary>
    public string SafeFileName
    {
        get
        {
            // Each reserved character becomes one underscore, so the result keeps Title's length
            // and the cut below stays in range.
            var chars = Title.Select(c => "\\/:*?\"<>|".Contains(c) ? '_' : c);
            // For example, "a:b" becomes "a_b.torrent", and a longer title keeps only its first
            // 100 characters.
            return new string(chars.ToArray()).Substring(0, Math.Min(Title.Length, 100)) + ".torrent";
        }
    }
}

public sealed record SiteField(string Label, string Value);

public sealed record SiteDetail(
    SiteTorrent Torrent,
    string Description,
    IReadOnlyList<SiteField> Fields);

public sealed record SitePage(
    IReadOnlyList<SiteTorrent> Items,
    IReadOnlyList<SiteCategory> Categories,
    int Page,
    bool HasNext);

public sealed record SiteCookieCloud(bool HasCookie, string? Cookie, long UpdatedAtMs);
