/*
 * One media-server item as the watch pages use it: a movie, series, season, episode or video.
 * EmbyService.ParseItem builds it from the server's JSON with the positional fields and fills the
 * rest; grouping, directory and multi-server code copy it with `with`. The labels at the end
 * (titles, captions, resume text) are computed from the item's own fields.
 */
namespace PelleNor.Models;

public sealed record EmbyItem(
    string Id, string Name, string Type, string Overview, string Container,
    string SeriesId, string SeriesName, int Year, int IndexNumber,
    double ResumeSeconds, double RuntimeSeconds, bool IsFavorite, bool IsPlayed,
    bool HasHdr, bool Is4K, string? PosterUrl)
{
    public int SeasonNumber { get; set; }
    public int SeriesYear { get; set; }
    public string LibraryId { get; set; } = "";
    /// <summary>
    /// The library a directory entry names for display; it may differ from LibraryId.
    /// </summary>
    public string DisplayLibraryId { get; set; } = "";
    /// <summary>
    /// The server's DateCreated text (ISO 8601), compared ordinally for "newest first".
    /// </summary>
    public string DateCreated { get; set; } = "";
    public string LastPlayedDate { get; set; } = "";
    public long? ResumePositionMilliseconds { get; set; }
    /// <summary>
    /// Whether favourite, played and resume state were read for the signed-in user: true for items
    /// the user's own server lists, false for shared catalogue entries until that state is merged.
    /// </summary>
    public bool PersonalStateKnown { get; set; } = true;
    public string MediaPath { get; set; } = "";
    public string VideoType { get; set; } = "";
    public string MediaDescription { get; set; } = "";
    public string SourceLabel { get; set; } = "";
    public IReadOnlyList<EmbySourceMetadata> Sources { get; set; } = [];
    public bool HasDolbyVision { get; set; }
    public IReadOnlyList<EmbyPerson> People { get; set; } = [];
    public Dictionary<string, string> ProviderIds { get; set; } = [];
    public Dictionary<string, string>? SeriesProviderIds { get; set; }
    public string? BackdropUrl { get; set; }
    public string? ParentBackdropUrl { get; set; }
    public string? ThumbUrl { get; set; }
    public string? ParentThumbUrl { get; set; }
    public string? DirectoryPosterUrl { get; set; }
    public bool DirectoryPosterPreferred { get; set; }
    public string DirectoryKind { get; set; } = "";
    public string DirectoryContentVersion { get; set; } = "";
    public string CatalogWorkKey { get; set; } = "";
    /// <summary>
    /// True when the episode identity was read from the name or file rather than the server's
    /// own series fields.
    /// </summary>
    public bool InferredEpisode { get; set; }
    public IReadOnlyList<int> AvailableSeasons { get; set; } = [];
    /// <summary>
    /// Every version of this work, the item itself included, once grouping has run.
    /// </summary>
    public IReadOnlyList<EmbyItem> RelatedVersions { get; set; } = [];
    public string[] UnavailableVersionLabels { get; set; } = [];
    /// <summary>
    /// The same work resumed on other servers, offered beside the newest one.
    /// </summary>
    public IReadOnlyList<EmbyItem> ResumeAlternatives { get; set; } = [];
    public string ServerAccountId { get; set; } = "";
    public string ServerLabel { get; set; } = "";

    public string? LandscapeUrl => ThumbUrl ?? BackdropUrl;

    public string TypeLabel => Type switch
    {
        "Movie" => "电影",
        "Series" => "剧集",
        "Season" => "季",
        "Episode" => "单集",
        "BoxSet" => "合集",
        "Video" => "视频",
        _ => Type,
    };

    public string DisplayTitle => Type == "Episode" && SeriesName.Length > 0 ? $"{SeriesName} · {Name}" : Name;

    /// <summary>
    /// An episode reads "Series 第 3 集" (or "Series · Name" without a number); anything else is
    /// its name.
    /// </summary>
    public string ContinueWatchingTitle => Type != "Episode" || SeriesName.Length == 0 ? Name
        : IndexNumber > 0 ? $"{SeriesName} 第 {IndexNumber} 集" : $"{SeriesName} · {Name}";

    public string PosterCaption => Year > 0 ? Year.ToString() : TypeLabel;

    public string DetailText => string.Join(" · ", new[] { Year > 0 ? Year.ToString() : "", TypeLabel }.Where(part => part.Length > 0));

    /// <summary>
    /// The share already watched as the width of a 220-pixel bar; 0 without a runtime.
    /// </summary>
    public double ResumeBarWidth => RuntimeSeconds > 0 ? Math.Clamp(ResumeSeconds / RuntimeSeconds, 0, 1) * 220 : 0;

    public string ResumeRemaining => RuntimeSeconds > ResumeSeconds
        ? $"剩余 {FormatTime(RuntimeSeconds - ResumeSeconds)}" : "";

    /// <summary>
    /// Whole seconds as m:ss, or h:mm:ss from an hour on: 83 gives "1:23", 3723 gives "1:02:03";
    /// negative and non-finite values count as 0.
    /// </summary>
    public static string FormatTime(double seconds)
    {
        var time = TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Max(0, Math.Floor(seconds)) : 0);
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time:mm\\:ss}" : $"{time.Minutes}:{time:ss}";
    }
}
