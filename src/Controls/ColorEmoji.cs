/*
 * Maps a text element to a bundled PNG by its code points and wraps that image for inline use.
 * Bitmap returns null for anything not listed, and callers treat null as "not an emoji". Loaded
 * bitmaps are frozen and reused per key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace PelleNor.Controls;

public static class ColorEmoji
{
    private static readonly string[] Codes = ["1f0cf", "1f389", "1f3ae", "1f40e", "1f440", "1f44d", "1f44f", "1f48e", "1f4aa", "1f4b0", "1f517", "1f525", "1f600", "1f602", "1f60d", "1f60e", "1f621", "1f62d", "1f631", "1f648", "1f64c", "1f64f", "1f914", "1f919", "1f91d", "1f947", "1f948", "1f949", "2705", "2728", "2764", "1faaa", "1f3ab", "1fa99", "1f4b5", "1f4b4"];
    private static readonly HashSet<string> Supported = [.. Codes];
    /// <summary>
    /// Filled on the first request for each key, so later lookups reuse one frozen instance.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = [];

    public static BitmapImage? Bitmap(string value)
    {
        // Builds the key as lowercase hex code points joined by "-", skipping U+FE0F. For example,
        // U+2764 followed by U+FE0F gives "2764", and "a" gives "61", which is not listed.
        var code = string.Join("-", value.EnumerateRunes().Where(static r => r.Value != 0xfe0f).Select(static r => r.Value.ToString("x")));
        if (!Supported.Contains(code)) return null;
        if (Cache.TryGetValue(code, out var image)) return image;
        image = new BitmapImage(new Uri("pack://application:,,,/PelleNor;component/Assets/Emoji/" + code + ".png"));
        // Freezing makes the cached bitmap immutable and shareable across threads.
        image.Freeze();
        Cache[code] = image;
        return image;
    }

    /// <summary>
    /// Tag keeps the source text. An unsupported text gets a null Source and leaves an empty box of
    /// the given size.
    /// </summary>
    public static InlineUIContainer Inline(string text, double size = 20)
        => new(new Image { Source = Bitmap(text), Width = size, Height = size, IsHitTestVisible = false, Margin = new Thickness(1, 0, 1, 0) }) { Tag = text, BaselineAlignment = BaselineAlignment.Center };
}
