/*
 * Turns one downloader task's raw figures into the text its view binds to. Sizes and speeds are
 * held as longs, progress as a fraction and times as Unix seconds. Each display property
 * recomputes its text through DownloadFormat or DownloaderTaskPolicy on every read, so nothing is
 * cached.
 */
namespace PelleNor.Models;

/// <summary>
/// One downloader task, in the shape the UI binds to.
/// </summary>
public sealed record DownloadTaskItem(
    string Id,
    string Name,
    string Status,
    string RawStatus,
    double Progress,
    long Size,
    long Downloaded,
    long Uploaded,
    long DownSpeed,
    long UpSpeed,
    double Ratio,
    string Category,
    string Tags,
    string SavePath,
    string Tracker,
    long AddedAt,
    long Eta)
{
    /// <summary>
    /// Left unset, Completed stays 0, so CompletedText shows zero and RemainingText shows the whole
    /// Size.
    /// </summary>
    public long Completed { get; init; }
    /// <summary>
    /// A value of -1 means the count is unknown, and ConnectionsText shows a dash for any negative
    /// value.
    /// </summary>
    public long Seeds { get; init; } = -1;
    public long Peers { get; init; } = -1;

    // ── Display-only derived text (computed at render time, never persisted) ──

    public string ProgressText => $"{ProgressPercent:0}%";

    /// <summary>
    /// Task state from the shared StatusNames catalogue.
    /// </summary>
    public string StatusLabel => DownloaderTaskPolicy.StatusNames[DownloaderTaskPolicy.Status(this)];
    public string UploadedText => "↑ " + DownloadFormat.Bytes(Uploaded);
    public string CompletedText => "↓ " + DownloadFormat.Bytes(Completed);
    public string UploadRate => DownloadFormat.Rate(UpSpeed);
    public string DownloadRate => DownloadFormat.Rate(DownSpeed);
    public string RatioText => $"{Ratio:0.00}";
    /// <summary>
    /// The difference is clamped: Size 100 with Completed 120 shows 0, not -20.
    /// </summary>
    public string RemainingText => DownloadFormat.Bytes(Math.Max(0, Size - Completed));
    public string EtaText => DownloadFormat.Eta(Eta);
    public string ConnectionsText => $"{(Seeds < 0 ? "—" : Seeds.ToString())} / {(Peers < 0 ? "—" : Peers.ToString())}";

    /// <summary>
    /// DateTimeOffset.FromUnixTimeSeconds throws at 253402300800 and above, so those values, like
    /// zero or negative ones, show the placeholder instead.
    /// </summary>
    public string AddedText =>
        AddedAt <= 0 || AddedAt >= 253402300800L
            ? "未记录时间"
            : DateTimeOffset.FromUnixTimeSeconds(AddedAt).LocalDateTime.ToString("MM-dd HH:mm");

    // An unclassified task carries no category label.
    public string CategoryLabel => Category == "未分类" ? "" : Category;

    /// <summary>
    /// Progress as 0..100.
    /// </summary>
    public double ProgressPercent => Math.Clamp(Progress, 0, 1) * 100;

    /// <summary>
    /// Detail text for a downloader grid row: "下载中 · 42.0% · 4.20 GB · 分享率 1.00".
    /// </summary>
    public string Detail => $"{Status} · {ProgressPercent:0.0}% · {DownloadFormat.Bytes(Size)} · 分享率 {Ratio:0.00}";

    public string Speeds => $"↓ {DownloadFormat.Bytes(DownSpeed)}/s   ↑ {DownloadFormat.Bytes(UpSpeed)}/s";

    public string Labels => Category + " · " + Tags;
}
