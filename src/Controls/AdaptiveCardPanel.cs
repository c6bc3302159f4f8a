/*
 * Lays out children in rows of equal-width cells, using as many columns as fit at a minimum of 160
 * px each with 12 px gaps between them. MeasureOverride chooses the column count and keeps it in
 * _columns. ArrangeOverride reuses that count together with each child's measured height, so it
 * depends on a measure having run first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelleNor.Controls;

public sealed class AdaptiveCardPanel : Panel
{
    private const double Gap = 12;
    private const double MinimumWidth = 160;
    private const double Hysteresis = 24;
    private int _columns;
    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count == 0) return new Size();
        // An unbounded width is treated as 160 px, which yields a single column.
        var width = double.IsFinite(availableSize.Width) ? Math.Max(1, availableSize.Width) : MinimumWidth;
        var detected = Math.Clamp((int)((width + Gap) / (MinimumWidth + Gap)), 1, InternalChildren.Count);
        // A drop in column count takes effect at once, but a rise needs 24 px to spare, so
        // resizing near a boundary doesn't flicker. For example, 5 columns fit from 848 px, yet a
        // panel showing 4 switches only at 872 px.
        _columns = _columns == 0 ? detected
            : detected < _columns ? detected
            : Math.Max(_columns, Math.Min(detected, (int)((width + Gap - Hysteresis) / (MinimumWidth + Gap))));
        var total = 0.0;
        for (var start = 0; start < InternalChildren.Count; start += _columns)
        {
            var visible = Math.Min(_columns, InternalChildren.Count - start);
            // A short last row spreads its cards across the full width instead of keeping the
            // other rows' cell width.
            var cellWidth = Math.Max(1, (width - Gap * (visible - 1)) / visible);
            var rowHeight = 0.0;
            for (var offset = 0; offset < visible; offset++)
            {
                var child = InternalChildren[start + offset];
                child.Measure(new Size(cellWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            total += rowHeight;
        }
        return new Size(width, total);
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        var top = 0.0;
        for (var start = 0; start < InternalChildren.Count; start += Math.Max(1, _columns))
        {
            var visible = Math.Min(Math.Max(1, _columns), InternalChildren.Count - start);
            var width = Math.Max(1, (finalSize.Width - Gap * (visible - 1)) / visible);
            // Every card in a row is given the row's tallest measured height, so a row's cards
            // line up top and bottom.
            var height = Enumerable.Range(start, visible).Max(index => InternalChildren[index].DesiredSize.Height);
            for (var offset = 0; offset < visible; offset++)
                InternalChildren[start + offset].Arrange(new Rect(offset * (width + Gap), top, width, height));
            top += height;
        }
        return finalSize;
    }
}
