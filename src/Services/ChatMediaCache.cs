/*
 * Fetches the sticker catalog and sticker pictures, keeping copies on disk under names made from
 * SHA-256 hashes and decoded animations in memory up to 64 MB. LoadAsync first checks memory, then
 * merges concurrent requests for the same key through Pending so only one LoadCoreAsync runs per
 * key. LoadCoreAsync allows four loads at a time, prefers the disk copy, downloads when that copy
 * is missing or bad, and passes the bytes to Decode. Decode flattens each frame into a full
 * canvas. Memory and Order are only touched while holding the lock on Memory.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;

namespace PelleNor.Services;
public static class ChatMediaCache
{
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "ChatStickers");
    /// <summary>
    /// Lazy makes sure the load starts only once even if GetOrAdd runs its factory twice in a race.
    /// </summary>
    static readonly ConcurrentDictionary<string, Lazy<Task<ChatAnimation>>> Pending = new();
    static readonly Dictionary<string, ChatAnimation> Memory = [];
    /// <summary>
    /// Records keys in the order they were added, so the oldest entry is evicted first.
    /// </summary>
    static readonly Queue<string> Order = [];
    static readonly SemaphoreSlim Downloads = new(4);
    /// <summary>
    /// Gives 64 hexadecimal characters, which are used directly as the file name.
    /// </summary>
    static string Key(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public static async Task<ChatMedia[]> CatalogAsync(PortalClient portal, Action<ChatMedia[]> cached)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, Key(portal.ChatMediaHost + ":catalog") + ".json");
        try
        {
            // The callback gets the disk copy first. An unreadable or corrupt file is ignored. A
            // failure on the server then propagates to the caller.
            if (File.Exists(path)) cached(JsonSerializer.Deserialize<ChatMedia[]>(await File.ReadAllTextAsync(path)) ?? []);
        }
        catch (Exception) { }
        var items = await portal.ChatMediaCatalogAsync();
        await AtomicWriteAsync(path, JsonSerializer.SerializeToUtf8Bytes(items));
        return items;
    }
    public static async Task<ChatAnimation> LoadAsync(PortalClient portal, ChatMedia media)
    {
        // For "image" media, the key includes the session identity, so each session has its own
        // copy. Other media types share one copy.
        var key = Key(portal.ChatMediaHost + ":" + media.Id + (media.Type == "image" ? ":" + portal.SessionIdentity : ""));
        lock (Memory) if (Memory.TryGetValue(key, out var value)) return value;
        var task = Pending.GetOrAdd(key, _ => new(() => LoadCoreAsync(portal, media, key)));
        // Removing the key in finally lets a failed load be retried. A successful result is then
        // served from Memory, provided it fit.
        try { return await task.Value; }
        finally { Pending.TryRemove(key, out _); }
    }
    static async Task<ChatAnimation> LoadCoreAsync(PortalClient portal, ChatMedia media, string key)
    {
        await Downloads.WaitAsync();
        try
        {
            Directory.CreateDirectory(Root);
            var path = Path.Combine(Root, key);
            byte[]? data = null;
            try
            {
                // Files over 4 MB are skipped and downloaded again.
                if (File.Exists(path) && new FileInfo(path).Length <= 4L * 1024 * 1024)
                    data = await File.ReadAllBytesAsync(path);
            }
            catch (IOException) { }
            ChatAnimation animation;
            try
            {
                // A missing file and an undecodable file both lead to the download path.
                if (data is null) throw new InvalidDataException();
                animation = await Task.Run(() => Decode(data));
            }
            catch (Exception)
            {
                data = await portal.DownloadChatMediaAsync(media);
                animation = await Task.Run(() => Decode(data));
                // Bytes are written to disk only after they decoded, so a bad download is never
                // cached.
                await AtomicWriteAsync(path, data);
            }
            lock (Memory)
            {
                // Evicts the oldest entries until the new animation fits. For example, with 60 MB
                // held and 8 MB arriving, entries are removed until the total is at most 56 MB.
                while (Order.Count > 0 && Memory.Values.Sum(x => x.Bytes) + animation.Bytes > 64L * 1024 * 1024)
                    Memory.Remove(Order.Dequeue());
                // An animation larger than 64 MB is still returned but is not kept in memory.
                if (animation.Bytes <= 64L * 1024 * 1024) { Memory[key] = animation; Order.Enqueue(key); }
            }
            return animation;
        }
        finally { Downloads.Release(); }
    }
    static async Task AtomicWriteAsync(string path, byte[] data)
    {
        // The temporary file sits beside the target, so the Move stays in the same directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, data);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    static ChatAnimation Decode(byte[] data)
    {
        using var s = new MemoryStream(data);
        var decoder = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var animated = decoder.Frames.Count > 1;
        // The longest side is capped at 128 px for animations and 1280 px for still pictures.
        int limit = animated ? 128 : 1280;
        var first = decoder.Frames[0];
        int w = first.PixelWidth, h = first.PixelHeight;
        // The logical screen size in the metadata, when present, replaces the first frame's size
        // as the canvas size.
        if (decoder.Metadata is not null) { w = Read(decoder.Metadata, "/logscrdesc/Width", w); h = Read(decoder.Metadata, "/logscrdesc/Height", h); }
        if (w < 1 || h < 1 || w > 8192 || h > 8192) throw new InvalidDataException("图片尺寸无效。");
        // For example, a 500×250 animation gets scale 0.256 and a 128×64 canvas.
        var scale = Math.Min(1d, (double)limit / Math.Max(w, h));
        var cw = Math.Max(1, (int)(w * scale)); var ch = Math.Max(1, (int)(h * scale));
        var frames = new List<BitmapSource>();
        var delays = new List<int>();
        BitmapSource? previous = null;
        // At most 60 frames are kept.
        foreach (var frame in decoder.Frames.Take(animated ? 60 : 1))
        {
            var metadata = frame.Metadata as BitmapMetadata;
            var x = Read(metadata, "/imgdesc/Left", 0) * scale;
            var y = Read(metadata, "/imgdesc/Top", 0) * scale;
            var before = previous;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Each frame is drawn over the composite built so far, because a frame may cover
                // only part of the canvas at its scaled offset.
                if (previous is not null) context.DrawImage(previous, new(0, 0, cw, ch));
                context.DrawImage(frame, new(x, y, frame.PixelWidth * scale, frame.PixelHeight * scale));
            }
            var rendered = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            rendered.Freeze();
            frames.Add(rendered);
            // The delay is in hundredths of a second and becomes milliseconds with a 20 ms
            // minimum. A missing value gives 100 ms.
            delays.Add(Math.Max(20, Read(metadata, "/grctlext/Delay", 10) * 10));
            var disposal = Read(metadata, "/grctlext/Disposal", 0);
            // Disposal 3 restores the canvas as it was before this frame.
            if (disposal == 3) previous = before;
            else if (disposal == 2)
            {
                var clear = new DrawingVisual();
                using (var c = clear.RenderOpen())
                {
                    var geometry = new CombinedGeometry(GeometryCombineMode.Exclude,
                        new RectangleGeometry(new(0, 0, cw, ch)),
                        new RectangleGeometry(new(x, y, frame.PixelWidth * scale, frame.PixelHeight * scale)));
                    c.PushClip(geometry); c.DrawImage(rendered, new(0, 0, cw, ch)); c.Pop();
                }
                var replacement = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
                replacement.Render(clear);
                replacement.Freeze();
                previous = replacement;
            }
            else previous = rendered;
        }
        return new([.. frames], [.. delays]);
    }
    static int Read(BitmapMetadata? metadata, string query, int fallback)
    {
        // A missing metadata block, a missing query or a value that cannot be converted all return
        // the fallback.
        try { return metadata?.GetQuery(query) is { } v ? Convert.ToInt32(v) : fallback; }
        catch (Exception) { return fallback; }
    }
}
