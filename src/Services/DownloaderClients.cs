/*
 * Reads and writes download-client settings in a local JSON file, while each client's password
 * lives in the Windows credential vault under a key built from the client's Id. The read-only
 * check loads every saved config through DownloaderStore and its password, then asks
 * DownloaderClient for a snapshot and, for qBittorrent, task details. It writes only kinds,
 * counts, speeds, versions and error type names to a JSON file. The file also maps qBittorrent and
 * Transmission task JSON into DownloadTaskItem rows with Chinese status labels. It rewrites
 * media-server artwork URLs so those on the session's own server carry its access token.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Authentication;
using PelleNor.Models;

namespace PelleNor.Services;

/// <summary>
/// 下载器的只读验收入口。输出不含口令、Cookie 或下载器地址。
/// </summary>
internal static class DownloaderReadOnlyInspection
{
    /// <summary>
    /// Each saved config is handled in turn; a failure in one is recorded and the loop moves on, so
    /// the report always has one entry per config.
    /// </summary>
    internal static async Task RunAsync()
    {
        var store = new DownloaderStore();
        using var client = new DownloaderClient(null);
        var reports = new List<object>();
        foreach (var config in store.Load())
        {
            try
            {
                var snapshot = await client.RefreshAsync(config, store.Password(config));
                // Details are fetched only for qBittorrent clients that have at least one task,
                // using the first task; otherwise the detail counts serialize as null and
                // detailLoaded is false.
                var selected = snapshot.Tasks.FirstOrDefault();
                var details = selected is not null && config.Kind == "qbittorrent"
                    ? await client.QbDetailsAsync(config, store.Password(config), selected)
                    : null;
                reports.Add(new
                {
                    kind = config.Kind,
                    status = "connected",
                    snapshot.Version,
                    taskCount = snapshot.Tasks.Count,
                    snapshot.DownloadSpeed,
                    snapshot.UploadSpeed,
                    detailLoaded = details != null,
                    files = details?.Files.Count,
                    trackers = details?.Trackers.Count,
                    peers = details?.Peers.Count,
                    categories = details?.Categories.Count,
                    paths = details?.Paths.Count
                });
            }
            catch (Exception exception)
            {
                // Only the exception's type name is kept, not its message.
                reports.Add(new { kind = config.Kind, status = "failed", errorType = exception.GetType().Name });
            }
        }
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor");
        Directory.CreateDirectory(directory);
        // The report file is overwritten whole on each run.
        await File.WriteAllTextAsync(Path.Combine(directory, "DownloaderReadOnlyInspection.json"), JsonSerializer.Serialize(reports));
    }
}

public sealed class DownloaderStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelleNor", "downloaders.json");

    public IReadOnlyList<DownloaderConfig> Load()
    {
        // A missing file yields an empty list, and so does a file holding JSON null.
        if (!File.Exists(FilePath)) return [];
        try
        {
            return JsonSerializer.Deserialize<DownloaderConfig[]>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON is reported rather than replaced, so the file on disk stays as it
            // was.
            throw new InvalidOperationException("本地下载器配置无法读取，请保留文件并检查格式。");
        }
    }

    /// <summary>
    /// Falls back to an empty string when the vault returns nothing for this Id.
    /// </summary>
    public string Password(DownloaderConfig config) =>
        new WindowsCredentialStore(Credential(config.Id)).Read() ?? "";

    public void Save(IReadOnlyList<DownloaderConfig> configs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a side file and then moving it over the real one with overwrite means an
        // interrupted write leaves the previous file intact.
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(configs));
        File.Move(temporary, FilePath, true);
    }

    public void SavePassword(DownloaderConfig config, string password) =>
        new WindowsCredentialStore(Credential(config.Id)).Save(password);

    public void RemovePassword(DownloaderConfig config) =>
        new WindowsCredentialStore(Credential(config.Id)).Clear();
    /// <summary>
    /// There is one vault entry per config Id, so two configs sharing an Id would share a password.
    /// </summary>
    private static string Credential(string id) => $"PelleNor/Downloader/{id}";
}

public static class DownloaderTaskParser
{
    public static DownloadTaskItem Qb(JsonElement value)
    {
        var raw = JsonData.Text(value, "state");
        var state = raw.ToLowerInvariant();
        // Checks run in order, so earlier ones win: "missingFiles" is an error, "pausedUP" and
        // "stoppedDL" are paused, and "queuedDL" is queued. An unmatched state becomes "已完成" when
        // progress is at least 0.999. Below that, the raw state text is shown.
        var status = state.Contains("error") || state.Contains("missing") ? "错误" :
            state.Contains("checking") ? "校验中" :
            state.Contains("paused") || state.StartsWith("stopped") ? "已暂停" :
            state.Contains("queued") ? "排队中" :
            state is "uploading" or "forcedup" ? "上传中" :
            state == "stalledup" ? "做种中" :
            state is "downloading" or "stalleddl" or "metadl" or "forceddl" ? "下载中" :
            JsonData.Decimal(value, "progress") >= 0.999 ? "已完成" : raw;
        return new DownloadTaskItem(
            JsonData.Text(value, "hash"), JsonData.Text(value, "name"), status, raw,
            JsonData.Decimal(value, "progress"), JsonData.Number(value, "size"), JsonData.Number(value, "downloaded"),
            JsonData.Number(value, "uploaded"), JsonData.Number(value, "dlspeed"), JsonData.Number(value, "upspeed"),
            Math.Max(0d, JsonData.Decimal(value, "ratio")), JsonData.Text(value, "category", "未分类"),
            JsonData.Text(value, "tags"), JsonData.Text(value, "save_path"), JsonData.Text(value, "tracker"),
            JsonData.Number(value, "added_on"), JsonData.Number(value, "eta")) with
        {
            Completed = JsonData.Number(value, "completed", (long)(JsonData.Number(value, "size") * JsonData.Decimal(value, "progress"))),
            Seeds = JsonData.Number(value, "num_seeds", -1), Peers = JsonData.Number(value, "num_leechs", -1)
        };
    }

    public static DownloadTaskItem Transmission(JsonElement value)
    {
        var code = JsonData.Number(value, "status");
        // Any error value above zero overrides the status code; otherwise codes 0 to 6 map to
        // labels and anything else shows "未知".
        var status = JsonData.Number(value, "error") > 0 ? "错误" : code switch
        {
            0 => "已暂停", 1 => "等待校验", 2 => "校验中", 3 => "等待下载",
            4 => "下载中", 5 => "等待做种", 6 => "做种中", _ => "未知"
        };
        // The first label becomes the category, and all labels joined by ", " become the tags.
        var labels = JsonData.Array(value, "labels").Select(item => item.GetString() ?? "").ToArray();
        return new DownloadTaskItem(
            JsonData.Text(value, "id"), JsonData.Text(value, "name"), status, code.ToString(),
            JsonData.Decimal(value, "percentDone"), JsonData.Number(value, "totalSize"), JsonData.Number(value, "downloadedEver"),
            JsonData.Number(value, "uploadedEver"), JsonData.Number(value, "rateDownload"), JsonData.Number(value, "rateUpload"),
            Math.Max(0d, JsonData.Decimal(value, "uploadRatio")), labels.FirstOrDefault() ?? "未分类",
            string.Join(", ", labels), JsonData.Text(value, "downloadDir"),
            string.Join(" · ", JsonData.Array(value, "trackerStats").Select(item => JsonData.Text(item, "announce"))),
            JsonData.Number(value, "addedDate"), JsonData.Number(value, "eta")) with
        {
            Completed = Math.Max(0, JsonData.Number(value, "totalSize")
                - JsonData.Number(value, "leftUntilDone", (long)(JsonData.Number(value, "totalSize") * (1 - JsonData.Decimal(value, "percentDone"))))),
            Seeds = JsonData.Number(value, "peersSendingToUs", -1), Peers = JsonData.Number(value, "peersGettingFromUs", -1)
        };
    }
}

/// <summary>为指向当前服务器的图片地址补齐当前会话的认证。</summary>
public static class EmbyArtworkSession
{
    public static EmbyItem Rebind(EmbyItem item, EmbySession session, int depth = 0)
    {
        string Authenticate(string raw)
        {
            // Relative or unparsable URLs, and those whose scheme, host or port differ from the
            // session server, are returned unchanged, so the token is added only to the session
            // server's links.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                || uri.GetLeftPart(UriPartial.Authority) != new Uri(session.ServerUrl).GetLeftPart(UriPartial.Authority)) return raw;
            // Every existing api_key parameter, in any letter case, is dropped and one escaped
            // copy of the current token is appended; ?tag=a&api_key=old becomes
            // ?tag=a&api_key=<token>, and other parameters keep their order.
            var parts = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(part => !part.StartsWith("api_key=", StringComparison.OrdinalIgnoreCase)).ToList();
            parts.Add($"api_key={Uri.EscapeDataString(session.AccessToken)}");
            return new UriBuilder(uri) { Query = string.Join("&", parts) }.Uri.AbsoluteUri;
        }
        return item with
        {
            RelatedVersions = depth < 8 ? item.RelatedVersions.Select(i => Rebind(i, session, depth + 1)).ToArray() : [],
            DirectoryPosterUrl = Authenticate(item.DirectoryPosterUrl), PosterUrl = Authenticate(item.PosterUrl),
            BackdropUrl = Authenticate(item.BackdropUrl), ParentBackdropUrl = Authenticate(item.ParentBackdropUrl),
            ThumbUrl = Authenticate(item.ThumbUrl), ParentThumbUrl = Authenticate(item.ParentThumbUrl)
        };
    }
}
