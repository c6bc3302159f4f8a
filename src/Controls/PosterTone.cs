/*
 * Derives a background tint from a poster bitmap and moves brushes toward it. Extract caches one
 * tone per bitmap in a weak table, so each bitmap is sampled once and its entry goes away when the
 * bitmap is collected. Sampling scales the image to 24×24, converts it to BGRA bytes and passes
 * them to WatchBackdropTone.Extract.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using PelleNor.Models;

namespace PelleNor.Controls;

public static class PosterTone
{
    private static readonly ConditionalWeakTable<BitmapSource, Tone> Cache = new ConditionalWeakTable<BitmapSource, Tone>();

    public static Color Extract(BitmapSource image)
    {
        return Cache.GetValue(image, (BitmapSource source) => new Tone(Sample(source))).Color;
    }

    private static Color Sample(BitmapSource image)
    {
        try
        {
            FormatConvertedBitmap scaled = new FormatConvertedBitmap(new TransformedBitmap(image, new ScaleTransform(24.0 / image.PixelWidth, 24.0 / image.PixelHeight)), PixelFormats.Bgra32, null, 0.0);
            byte[] pixels = new byte[scaled.PixelWidth * scaled.PixelHeight * 4];
            scaled.CopyPixels(pixels, scaled.PixelWidth * 4, 0);
            (byte R, byte G, byte B) tone = WatchBackdropTone.Extract(pixels, scaled.PixelWidth, scaled.PixelHeight);
            return Color.FromRgb(tone.R, tone.G, tone.B);
        }
        catch (Exception)
        {
            // Any failure while scaling, converting or copying yields this fixed colour instead of
            // throwing.
            return Color.FromRgb(7, 17, 29);
        }
    }

    public static void Transition(SolidColorBrush brush, Color target)
    {
        if (Motion.Enabled)
        {
            brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(target, TimeSpan.FromSeconds(0.65)));
            return;
        }

        // With motion disabled, any running animation is removed first, because an active
        // animation would override the direct Color assignment.
        brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        brush.Color = target;
    }

    /// <summary>
    /// ConditionalWeakTable values must be reference types, so the Color struct is wrapped in this
    /// record.
    /// </summary>
    private sealed record Tone(Color Color);
}
