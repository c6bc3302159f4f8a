/*
 * Record for a downloader synced from the cloud that converts into a local config.
 */
using System;

namespace PelleNor.Models;

/// <summary>
/// 云端下载器配置
/// </summary>
public sealed record CloudDownloaderConfig(
    long Id,
    string Kind,
    string Name,
    string Url,
    string Username,
    string Password,
    string Group,
    bool HideUrl,
    bool IsDefault)
{
    public string Display => $"{Name} · {Kind} · {Group}";

    public DownloaderConfig ToLocal()
    {
        // Drops Password and the numeric cloud Id, and each call mints a fresh hyphen-free Guid,
        // so repeated conversions give distinct entries.
        return new DownloaderConfig(
            Guid.NewGuid().ToString("N"), Kind, Name, Url, Username, Group, HideUrl, IsDefault);
    }
}
