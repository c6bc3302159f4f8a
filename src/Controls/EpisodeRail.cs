/*
 * Puts a horizontal ScrollViewer in a StackPanel above a thin custom ScrollBar and keeps the two
 * in step both ways. Scrolling the viewer updates the bar's range, viewport and value and reports
 * the offset to the caller; dragging or paging the bar scrolls the viewer. The bar shows only when
 * there is something to scroll and the pointer is over, or focus is inside, the panel. Mouse wheel
 * input over the viewer scrolls it sideways.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace PelleNor.Controls;

public static class EpisodeRail
{
    /// <summary>
    /// scroll becomes a child of the returned panel, so it must not already have a parent; moved
    /// gets every horizontal offset.
    /// </summary>
    public static FrameworkElement Wrap(ScrollViewer scroll, Action<double> moved)
    {
        var rail = new ScrollBar
        {
            Orientation = Orientation.Horizontal,
            Height = 16,
            Visibility = Visibility.Collapsed,
            Focusable = true,
            Minimum = 0
        };
        AutomationProperties.SetName(rail, "剧集横向滚动");
        // PART_Track is bound to the bar's range and value; clear page buttons either side of a
        // thumb at least 28 wide page by LargeChange.
        rail.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ScrollBar\">\n" +
            "  <Grid Background=\"Transparent\">" +
            "<Border Height=\"3\" CornerRadius=\"2\" Background=\"{DynamicResource MutedText}\" Opacity=\"0.12\" " +
            "VerticalAlignment=\"Center\"/>\n" +
            "    <Track x:Name=\"PART_Track\" Orientation=\"Horizontal\" IsDirectionReversed=\"False\" " +
            "Minimum=\"{TemplateBinding Minimum}\" Maximum=\"{TemplateBinding Maximum}\" Value=\"{TemplateBinding Value}\" " +
            "ViewportSize=\"{TemplateBinding ViewportSize}\">\n" +
            "      <Track.DecreaseRepeatButton>" +
            "<RepeatButton Command=\"ScrollBar.PageLeftCommand\">" +
            "<RepeatButton.Template><ControlTemplate><Border Background=\"Transparent\"/></ControlTemplate></RepeatButton.Template>" +
            "</RepeatButton></Track.DecreaseRepeatButton>\n" +
            "      <Track.Thumb><Thumb MinWidth=\"28\">" +
            "<Thumb.Template><ControlTemplate><Border Height=\"4\" CornerRadius=\"2\" Background=\"{DynamicResource MutedText}\" Opacity=\"0.65\" VerticalAlignment=\"Center\"/></ControlTemplate></Thumb.Template>" +
            "</Thumb></Track.Thumb>\n" +
            "      <Track.IncreaseRepeatButton>" +
            "<RepeatButton Command=\"ScrollBar.PageRightCommand\">" +
            "<RepeatButton.Template><ControlTemplate><Border Background=\"Transparent\"/></ControlTemplate></RepeatButton.Template>" +
            "</RepeatButton></Track.IncreaseRepeatButton>\n" +
            "    </Track>\n  </Grid>\n</ControlTemplate>");
        var container = new StackPanel();
        container.Children.Add(scroll);
        container.Children.Add(rail);

        void refresh() =>
            rail.Visibility = scroll.ScrollableWidth > 0 && (container.IsMouseOver || container.IsKeyboardFocusWithin)
                ? Visibility.Visible : Visibility.Collapsed;
        scroll.ScrollChanged += (_, _) =>
        {
            moved(scroll.HorizontalOffset);
            // The bar's range equals the viewer's scrollable width, so its value is the offset
            // itself; a page is 80% of the viewport.
            rail.Maximum = scroll.ScrollableWidth;
            rail.ViewportSize = scroll.ViewportWidth;
            rail.LargeChange = scroll.ViewportWidth * 0.8;
            rail.SmallChange = 50;
            // This raises ValueChanged, which asks the viewer for the offset it already has.
            rail.Value = scroll.HorizontalOffset;
            refresh();
        };
        rail.ValueChanged += (_, _) => scroll.ScrollToHorizontalOffset(rail.Value);
        container.MouseEnter += (_, _) => refresh();
        container.MouseLeave += (_, _) => refresh();
        container.IsKeyboardFocusWithinChanged += (_, _) => refresh();
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // Wheel delta is subtracted, so a positive delta scrolls left; marking it handled
            // stops the viewer's own wheel scrolling.
            scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        return container;
    }
}
