/*
 * The player polish check, and a capture helper. Show (PlayerPolishPreview.Watch.cs)
 * runs the watch page's player self-check offline and writes player.json into the folder; Save
 * renders one element at 96 DPI into a PNG file, as the watch inspections and the other preview
 * modes do for their screenshots.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleNor.Views;

internal static partial class PlayerPolishPreview
{
    /// <summary>
    /// UpdateLayout first, so the element's actual size (truncated to whole pixels) is current.
    /// </summary>
    internal static void Save(FrameworkElement element, string path)
    {
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
