/*
 * Immutable records hold one torrent's properties, trackers and peers from a remote torrent
 * client; only the tracker record derives a value, its display label.
 */
namespace PelleNor.Models;

public sealed record QBProperties(
    string SavePath, long PieceSize, long PiecesHave, long PiecesTotal,
    long Connections, long ConnectionsLimit, double RatioLimit,
    long SeedingMinutes, long InactiveMinutes, long DownloadLimit, long UploadLimit,
    bool AutoManagement, bool ForceStart, bool Sequential, bool FirstLast, bool SuperSeeding,
    long QueuePosition, string Magnet, string Comment);

public sealed record QBTracker(string Url, int Status, string Message, long Seeds, long Peers, long Leeches)
{
    /// <summary>
    /// Any Status other than 0 to 3, negative or larger, gets the final catch-all label.
    /// </summary>
    public string StatusLabel => Status switch { 0 => "禁用", 1 => "未联系", 2 => "正常", 3 => "更新中", _ => "未工作" };
}

public sealed record QBPeer(string Address, string Client, double Progress, long DownloadSpeed, long UploadSpeed, string Flags);
