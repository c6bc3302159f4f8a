/*
 * Clips content to rounded bounds, rebuilding the clip whenever the render size or CornerRadius
 * changes.
 */
using System.Windows;
using System.Windows.Media;

namespace PelleNor.Controls;

public sealed class RoundedBorder : System.Windows.Controls.Border
{
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateClip();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == System.Windows.Controls.Border.CornerRadiusProperty)
        {
            UpdateClip();
        }
    }

    private void UpdateClip()
    {
        double topLeft = base.CornerRadius.TopLeft;
        // The TopLeft radius is used for all four corners, so CornerRadius 8,0,8,0 clips every
        // corner at 8.
        base.Clip = new RectangleGeometry(new Rect(base.RenderSize), topLeft, topLeft);
    }
}
