/*
 * Immutable record for a downloader saved on this machine, with computed labels for display in
 * lists.
 */
namespace PelleNor.Models;

/// <summary>
/// 本地保存的下载器配置
/// </summary>
public sealed record DownloaderConfig(
    string Id,
    string Kind,
    string Name,
    string Url,
    string Username,
    string Group = "default",
    bool HideUrl = false,
    bool IsDefault = false)
{
    /// <summary>
    /// Any Kind other than exactly "qbittorrent", including other casing, is labelled Transmission.
    /// </summary>
    public string KindLabel => Kind == "qbittorrent" ? "qBittorrent" : "Transmission";
    public string Display => $"{Name} · {KindLabel}";

    public string AddressLabel => HideUrl ? "地址已隐藏" : Url;
}
