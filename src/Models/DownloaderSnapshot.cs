namespace PelleNor.Models;

/// <summary>
/// One poll of the downloader: global transfer totals plus every task.
/// </summary>
public sealed record DownloaderSnapshot(
    string Version,
    long DownloadSpeed,
    long UploadSpeed,
    long FreeSpace,
    string DefaultSavePath,
    IReadOnlyList<DownloadTaskItem> Tasks,
    long AllTimeDownload = 0,
    long AllTimeUpload = 0,
    long DownloadLimit = 0,
    long UploadLimit = 0,
    long SessionDownload = 0,
    long SessionUpload = 0)
{
    /// <summary>Status-strip summary for the downloader window.</summary>
    public string Summary => $"↓ {DownloadFormat.Bytes(DownloadSpeed)}/s   ↑ {DownloadFormat.Bytes(UploadSpeed)}/s   剩余 {(FreeSpace < 0 ? "未知" : DownloadFormat.Bytes(FreeSpace))}   {Tasks.Count} 个任务";
}
