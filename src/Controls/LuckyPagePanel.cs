/*
 * Lays out two children, a wheel and a details panel, side by side when the width is at least 740
 * and stacked with an 18-unit gap otherwise; the wheel takes at most 390.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelleNor.Controls;

public sealed class LuckyPagePanel : Panel
{
    public LuckyPagePanel(UIElement wheel, UIElement details)
    {
        Children.Add(wheel);
        Children.Add(details);
    }

    protected override Size MeasureOverride(Size available)
    {
        // An infinite width, as inside a horizontal scroller, is treated as 740, which selects the
        // side-by-side layout.
        var width = double.IsFinite(available.Width) ? available.Width : 740;
        var side = width >= 740;
        var wheelWidth = Math.Min(390, width);
        Children[0].Measure(new Size(wheelWidth, double.PositiveInfinity));
        // Example: at width 1000 the details get 1000 − 390 − 18 = 592; at width 600 they get the
        // full 600 below the wheel.
        Children[1].Measure(new Size(side ? Math.Max(1, width - wheelWidth - 18) : width, double.PositiveInfinity));
        return new Size(width, side ? Math.Max(Children[0].DesiredSize.Height, Children[1].DesiredSize.Height)
            : Children[0].DesiredSize.Height + 18 + Children[1].DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var side = final.Width >= 740;
        var wheelWidth = Math.Min(390, final.Width);
        Children[0].Arrange(new Rect(0, 0, wheelWidth, Children[0].DesiredSize.Height));
        Children[1].Arrange(new Rect(side ? wheelWidth + 18 : 0, side ? 0 : Children[0].DesiredSize.Height + 18,
            side ? final.Width - wheelWidth - 18 : final.Width, Children[1].DesiredSize.Height));
        return final;
    }
}
