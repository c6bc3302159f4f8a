/*
 * Holds decoded frames with per-frame delays in milliseconds, and Bytes estimates their memory use
 * at four bytes per pixel.
 */
using System.Windows.Media.Imaging;

namespace PelleNor.Services;

public sealed record ChatAnimation(BitmapSource[] Frames, int[] Delays)
{
    public long Bytes => Frames.Sum(f => (long)f.PixelWidth * f.PixelHeight * 4);
}
