/*
 * Draws a fixed-height line chart of download and upload rates from the sample list given at
 * construction. OnRender draws grid lines first, then either a placeholder message or both rate
 * lines plus a legend with the peak rate. Both lines share one vertical scale set by the largest
 * rate. Colours are looked up as resources each time the chart renders.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PelleNor.Models;

namespace PelleNor.Views;

internal sealed class DownloaderSpeedChart : FrameworkElement
{
    private IReadOnlyList<DownloaderSpeedSample> samples;

    public DownloaderSpeedChart(IReadOnlyList<DownloaderSpeedSample> samples)
    {
        this.samples = samples;
    }

    /// <summary>
    /// Takes the offered width, or 640 when the width is unbounded; the height is always 150.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsFinite(availableSize.Width) ? availableSize.Width : 640, 150);

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        var width = ActualWidth;
        // Keeps 22 pixels below the plot for the legend, which is drawn at height + 3.
        var height = ActualHeight - 22;
        var line = new Pen((Brush)FindResource("LineColor"), 1);
        // Four lines at 0, 1/3, 2/3 and the full plot height.
        for (var i = 0; i < 4; i++)
        {
            context.DrawLine(line, new Point(0, i * height / 3), new Point(width, i * height / 3));
        }

        // A line needs two points, and this also keeps the divisor samples.Count - 1 from being
        // zero.
        if (samples.Count < 2)
        {
            DrawText("正在采样…", new Point(8, 8));
            return;
        }

        // The floor of 1024 prevents division by zero and keeps tiny rates flat: if every sample
        // is 0, the scale is 1024 and both lines sit on the baseline.
        var maximum = Math.Max(1024, samples.Max(s => Math.Max(s.Download, s.Upload)));
        Path(s => s.Download, "AccentColor");
        Path(s => s.Upload, "GoldColor");
        DrawText("↓ 下载 / ↑ 上传   峰值 " + DownloadFormat.Rate(maximum), new Point(0, height + 3));

        void Path(Func<DownloaderSpeedSample, long> read, string brush)
        {
            var geometry = new StreamGeometry();
            using (var stream = geometry.Open())
            {
                for (var i = 0; i < samples.Count; i++)
                {
                    // X is evenly spaced, so 5 samples over a width of 400 give 0, 100, 200, 300,
                    // 400. Negative rates are clamped onto the baseline.
                    var point = new Point(i * width / (samples.Count - 1), height - Math.Max(0, read(samples[i])) * height / maximum);
                    if (i == 0)
                    {
                        stream.BeginFigure(point, false, false);
                    }
                    else
                    {
                        stream.LineTo(point, true, false);
                    }
                }
            }
            context.DrawGeometry(null, new Pen((Brush)FindResource(brush), 2), geometry);
        }

        void DrawText(string text, Point point)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, (Brush)FindResource("MutedText"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            context.DrawText(formatted, point);
        }
    }
}
