/*
 * Keeps poster artwork on disk under a per-URI key: the original bytes as a .img file, one PNG
 * thumbnail per decoded width as a .thumb file, and a .missing marker that holds an expiry time.
 * ReadAsync prefers a thumbnail no older than its original. Otherwise it decodes the original,
 * first copying it in from a second folder when needed, and writes a fresh thumbnail. Every write
 * goes through AtomicAsync, and each save or marker starts a throttled background size cleanup.
 * PublicArtworkRequest adds referrer and user-agent headers for one image host.
 */
using System.IO;
using System.Windows.Media.Imaging;
namespace PelleNor.Services;
public static class PosterFileCache
{
    /// <summary>
    /// When set, this replaces the default folder as the root for every cache path built below.
    /// </summary>
    internal static string? InspectionRoot;
    private static string Root => InspectionRoot ?? DefaultRoot;
    private static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "artwork-v3");
    private static string PathFor(Uri uri, string scope) => Path.Combine(Root, ArtworkIdentity.Key(uri, scope));
    public static bool Stale(Uri uri, string scope)
    {
        // Versioned URIs never go stale. Others are stale only when a cached original exists and
        // was last written more than 7 days ago, so an absent file is not stale.
        if (ArtworkIdentity.Versioned(uri)) return false;
        var original = PathFor(uri, scope) + ".img";
        return File.Exists(original) && File.GetLastWriteTimeUtc(original) < DateTime.UtcNow.AddDays(-7);
    }
    public static async Task<BitmapImage?> ReadAsync(Uri uri, int width, CancellationToken token, string scope = "public")
    {
        // The width is passed through ArtworkIdentity.Width once here, so the same value names the
        // thumbnail file and drives the decode.
        width = ArtworkIdentity.Width(width);
        var original = PathFor(uri, scope) + ".img";
        var thumb = PathFor(uri, scope) + "-" + width + ".thumb";
        // Cancellation propagates to the caller; any other failure deletes the possibly broken
        // thumbnail and returns null.
        try
        {
            // A thumbnail is used when no original exists, or when it was written at or after the
            // original; a newer original forces a rebuild.
            if (File.Exists(thumb) && (!File.Exists(original) || File.GetLastWriteTimeUtc(thumb) >= File.GetLastWriteTimeUtc(original)))
                return await DecodeAsync(await File.ReadAllBytesAsync(thumb, token), width, token);
            if (!File.Exists(original))
            {
                // Without a local original, the bytes are copied in from a second folder keyed by
                // ArtworkIdentity.Hash of the absolute URI. If neither file exists, the result is
                // null.
                var sharedOriginal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "poster-artwork", ArtworkIdentity.Hash(uri.AbsoluteUri) + ".img");
                if (!File.Exists(sharedOriginal)) return null;
                await AtomicAsync(original, await File.ReadAllBytesAsync(sharedOriginal, token), token);
            }
            var image = await DecodeAsync(await File.ReadAllBytesAsync(original, token), width, token);
            if (image is not null)
            {
                // Re-encodes the decoded, frozen image as PNG on the thread pool and stores it as
                // this width's thumbnail.
                var bytes = await Task.Run(() => { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); using var stream = new MemoryStream(); encoder.Save(stream); return stream.ToArray(); }, token);
                await AtomicAsync(thumb, bytes, token);
            }
            return image;
        }
        catch (OperationCanceledException) { throw; }
        catch { try { File.Delete(thumb); } catch { } return null; }
    }
    internal static Task<BitmapImage> DecodeAsync(byte[] bytes, int width, CancellationToken token) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed when the
        // lambda ends. Freeze lets the image be used from the UI thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = ArtworkIdentity.Width(width);
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }, token);

    public static async Task SaveAsync(Uri uri, byte[] bytes, string scope = "public")
    {
        // Failures are swallowed, so a failed save leaves the cache as it was and the caller never
        // sees an error.
        try
        {
            await AtomicAsync(PathFor(uri, scope) + ".img", bytes, CancellationToken.None);
            Cleanup();
        }
        catch { }
    }

    public static bool Missing(Uri uri, string scope)
    {
        try
        {
            var marker = PathFor(uri, scope) + ".missing";
            // The marker holds a Unix-millisecond expiry; an unreadable or past value counts as
            // not missing.
            return File.Exists(marker) && long.TryParse(File.ReadAllText(marker), out var expires) && expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        catch { return false; }
    }
    public static async Task MarkMissingAsync(Uri uri, string scope)
    {
        // Marks the image missing for 24 hours: a marker written at T ms stores T + 86,400,000.
        try { await AtomicAsync(PathFor(uri, scope) + ".missing", System.Text.Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeMilliseconds().ToString()), CancellationToken.None); Cleanup(); }
        catch { }
    }
    private static async Task AtomicAsync(string path, byte[] bytes, CancellationToken token)
    {
        Directory.CreateDirectory(Root);
        // 随机化临时文件名，避免并发写入同一路径时互相覆盖。
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Bytes land in the temp file first and Move then replaces the target, so readers see
        // either the old file or the complete new one. The finally block removes the temp file if
        // the move never happened.
        try { await File.WriteAllBytesAsync(temp, bytes, token); File.Move(temp, path, true); }
        finally { try { File.Delete(temp); } catch { } }
    }
    private static readonly object CleanupGate = new();
    private static DateTime _lastCleanup;
    private static void Cleanup()
    {
        // The lock guards only the timestamp; the scan itself runs on the thread pool without it.
        lock (CleanupGate)
        {
            // 缓存上限清理纳入 1 小时节流 gate，避免每次保存都触发一次
            if (DateTime.UtcNow - _lastCleanup < TimeSpan.FromHours(1)) return;
            _lastCleanup = DateTime.UtcNow;
        }
        // Files are walked newest first while their sizes are summed. Once the running total
        // passes 2 GiB, every older file is deleted, and temp files older than an hour are deleted
        // regardless. For example, with three 1 GiB files the totals are 1, 2 and 3 GiB, so only
        // the oldest is deleted.
        _ = Task.Run(() => { try { var files = new DirectoryInfo(Root).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToArray(); long total = 0; foreach (var f in files) { total += f.Length; if (total > 2147483648L || f.Extension == ".tmp" && f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1)) f.Delete(); } } catch { } });
    }
}
public static class PublicArtworkRequest
{
    public static void Apply(System.Net.Http.HttpRequestMessage request)
    {
        var uri = request.RequestUri;
        // Headers are changed only for HTTPS on port 443, with no user info, to a subdomain of the
        // matched host; any other request is left untouched.
        if (uri is null || uri.Scheme != "https" || uri.Port != 443 || uri.UserInfo.Length > 0 || !uri.Host.EndsWith(".doubanio.com", StringComparison.OrdinalIgnoreCase)) return;
        request.Headers.Referrer = new Uri("https://movie.douban.com/");
        request.Headers.UserAgent.Clear();
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
    }
}
