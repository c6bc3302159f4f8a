/*
 * Loads, caches and saves the chat background picture separately for the light and dark themes.
 * Choice reads the stored preference for one theme. Image turns a preset id into a frozen bitmap,
 * either from the app's Assets folder or, for "Local", from the user's imported JPEG, and keeps it
 * in a shared cache keyed by id and theme. ImportAsync reads a user picture, shrinks it, corrects
 * its orientation, re-encodes it, drops the stale cache entry and then records "Local" through
 * Save, which raises Changed.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleNor.Services;
public static class ChatBackgrounds
{
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "ChatBackgrounds");
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, BitmapSource> Cache = new();
    public static readonly string[] Presets = ["Default", "Ocean", "Forest", "Violet", "Rose", "DaySea", "DayBamboo", "DayPearl", "Local"];
    public static event Action? Changed;
    public static Task<BitmapSource?> LoadAsync(string id, bool? light = null) => Task.Run(() => Image(id, light));
    /// <summary>
    /// For dark, a missing value falls back to the older unsuffixed "chat.background" key and then
    /// to Default with 0.2 dimming. For light, it falls back straight to DaySea with no dimming.
    /// </summary>
    public static ChatBackgroundChoice Choice(bool light) => LocalPreferences.Read("chat.background." + (light ? "light" : "dark"),
        light ? new ChatBackgroundChoice("DaySea", 0) : LocalPreferences.Read("chat.background", new ChatBackgroundChoice("Default", 0.2)));
    public static ChatBackgroundChoice Current => Choice(AppAppearance.Light);
    public static BitmapSource? Image(string id, bool? light = null)
    {
        // "Default" and any id not in Presets give null, meaning no picture is drawn.
        if (id == "Default" || !Presets.Contains(id)) return null;
        var mode = light ?? AppAppearance.Light;
        // The theme is part of the key, so the light and dark "Local" pictures are cached apart,
        // for example "Local|True" and "Local|False".
        var key = id + "|" + mode;
        if (Cache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // IgnoreImageCache makes a re-imported file at the same path load fresh. OnLoad reads
            // the whole file at EndInit, so the bitmap can be frozen and shared across threads.
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = id == "Local"
                ? new Uri(Path.Combine(Root, mode ? "custom-light.jpg" : "custom.jpg"))
                : new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "ChatBackgrounds", id + ".png"));
            bitmap.EndInit();
            bitmap.Freeze();
            Cache[key] = bitmap;
            return bitmap;
        }
        catch (Exception) { return null; }
    }
    public static void Save(string id, double mask, bool? light = null)
    {
        // The dimming mask is clamped to 0..0.7, so a value of 0.9 is stored as 0.7.
        if (!Presets.Contains(id) || !double.IsFinite(mask)) throw new InvalidOperationException("背景设置无效。");
        LocalPreferences.Save("chat.background." + ((light ?? AppAppearance.Light) ? "light" : "dark"), new ChatBackgroundChoice(id, Math.Clamp(mask, 0, .7)));
        Changed?.Invoke();
    }
    public static async Task ImportAsync(string path, bool? light = null)
    {
        // The size limit is checked before any decoding starts.
        if (new FileInfo(path).Length > 40L * 1024 * 1024) throw new InvalidOperationException("图片不能超过 40 MB。");
        var mode = light ?? AppAppearance.Light;
        await Task.Run(() =>
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            int width, height;
            ushort orientation = 1;
            using (var stream = File.OpenRead(path))
            {
                // DelayCreation reads only the header, which is enough to get the dimensions and
                // the EXIF orientation tag (274) without decoding the pixels.
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                width = frame.PixelWidth; height = frame.PixelHeight;
                if (frame.Metadata is BitmapMetadata metadata)
                    try { orientation = Convert.ToUInt16(metadata.GetQuery("/app1/ifd/{ushort=274}") ?? 1); } catch (Exception) { }
            }
            if (width <= 0 || height <= 0) throw new InvalidOperationException("图片尺寸无效。");
            // The longer side is capped at 2560 and the other side scales to keep the aspect
            // ratio. For example, 4000×3000 decodes as 2560×1920.
            if (width >= height) bitmap.DecodePixelWidth = Math.Min(2560, width);
            else bitmap.DecodePixelHeight = Math.Min(2560, height);
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            BitmapSource output = bitmap;
            var transforms = new TransformGroup();
            // Mirrored EXIF orientations are flipped horizontally first and then rotated. For
            // example, 6 gives a 90° turn and 5 gives a flip plus 270°.
            if (orientation is 2 or 4 or 5 or 7) transforms.Children.Add(new ScaleTransform(-1, 1));
            var angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
            if (angle != 0) transforms.Children.Add(new RotateTransform(angle));
            if (transforms.Children.Count > 0)
            {
                var transformed = new TransformedBitmap(bitmap, transforms);
                transformed.Freeze();
                output = transformed;
            }
            Directory.CreateDirectory(Root);
            // The JPEG is written to a temporary file and then moved over the target, so a failed
            // encode never leaves a half-written background. The finally block removes any
            // leftover temporary file.
            var temporary = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(BitmapFrame.Create(output));
                using (var stream = File.Create(temporary)) encoder.Save(stream);
                File.Move(temporary, Path.Combine(Root, mode ? "custom-light.jpg" : "custom.jpg"), true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        });
        // Dropping the cached bitmap makes the next Image call read the new file. Save reuses the
        // current mask for that theme.
        Cache.TryRemove("Local|" + mode, out _);
        Save("Local", Choice(mode).Mask, mode);
    }
}
