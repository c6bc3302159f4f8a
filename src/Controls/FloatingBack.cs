/*
 * Replaces a back button inside a scrolling page with a copy that floats over the top-left corner
 * of the nearest ScrollViewer, so the button stays in view while the content scrolls. Setting
 * Enabled, or calling Register once so that loaded buttons whose text contains 返 are flagged,
 * leads to Install. Install builds the floating button, binds its label, visibility and enabled
 * state to the original, and adds it to that viewer's adorner layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleNor.Models;
using PelleNor.Services;
using System.Text.Json;

namespace PelleNor.Controls;

public static class FloatingBack
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(FloatingBack), new PropertyMetadata(false, Changed));
    private static readonly DependencyProperty InstanceProperty = DependencyProperty.RegisterAttached("Instance", typeof(Adorner), typeof(FloatingBack));
    private static bool _registered;
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    /// <summary>
    /// The static flag keeps this class handler from being registered twice, which would attach a
    /// second Loaded handler to every Button. Text is read only from string content or a TextBlock.
    /// </summary>
    public static void Register() { if (_registered) return; _registered = true; EventManager.RegisterClassHandler(typeof(Button), Control.LoadedEvent, new RoutedEventHandler((s, _) => { if (s is Button b && (b.Content as string ?? (b.Content as TextBlock)?.Text ?? "").Contains('返') && !GetEnabled(b)) SetEnabled(b, true); })); }
    /// <summary>
    /// Install waits for Loaded because visual parents and the adorner layer exist only then; the
    /// Instance check in Install stops a second copy.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) { if (d is not Button button || e.NewValue is not true) return; button.Loaded += (_, _) => Install(button); if (button.IsLoaded) Install(button); }
    private static void Install(Button original)
    {
        if (original.GetValue(InstanceProperty) is BackAdorner) return;
        DependencyObject? parent = VisualTreeHelper.GetParent(original);
        ScrollViewer? scroll = null;
        // Walks up the visual tree to the first ScrollViewer; a button outside any scroller is
        // left unchanged.
        while (parent != null) { if (parent is ScrollViewer viewer) { scroll = viewer; break; } parent = VisualTreeHelper.GetParent(parent); }
        if (scroll == null) return;
        AdornerLayer? layer = AdornerLayer.GetAdornerLayer(scroll);
        if (layer == null) return;
        var floating = new Button { Padding = new Thickness(16, 9, 16, 9), MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = .20 } };
        floating.SetResourceReference(Control.BackgroundProperty, "PanelBackground");
        floating.SetResourceReference(Control.BorderBrushProperty, "LineColor");
        if (original.Content is string) floating.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Content") { Source = original });
        else if (original.Content is TextBlock label) floating.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Text") { Source = label });
        else floating.Content = original.ToolTip as string ?? "‹ 返回上级";
        floating.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = original });
        floating.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = original });
        // Raising Click on the original runs the handlers attached to the original button.
        floating.Click += (_, args) => { args.Handled = true; original.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, original)); };
        var adorner = new BackAdorner(scroll, floating);
        // Binding to IsVisible also hides the copy when an ancestor of the original is collapsed.
        adorner.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("IsVisible") { Source = original, Converter = new BooleanToVisibilityConverter() });
        original.SetValue(InstanceProperty, adorner);
        // Zero opacity, unlike Collapsed, keeps the original's layout space, so nearby content
        // does not shift.
        original.Opacity = 0; original.IsHitTestVisible = false;
        layer.Add(adorner);
        original.Unloaded += (_, _) => { layer.Remove(adorner); original.ClearValue(InstanceProperty); original.Opacity = 1; original.IsHitTestVisible = true; };
    }
    private class UIElementAdorner : Adorner
    {
        private readonly UIElement _child;
        public UIElementAdorner(UIElement parent, UIElement child) : base(parent) { _child = child; AddVisualChild(child); }
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _child;
        /// <summary>
        /// Allows the child the viewer's width minus 20 on each side and a height of 60; for
        /// example, a 600-wide viewer allows 560, though MaxWidth caps the button at 420.
        /// </summary>
        protected override Size MeasureOverride(Size available) { _child.Measure(new Size(Math.Max(0, AdornedElement.RenderSize.Width - 40), 60)); return AdornedElement.RenderSize; }
        protected override Size ArrangeOverride(Size finalSize) { _child.Arrange(new Rect(new Point(20, 16), _child.DesiredSize)); return finalSize; }
        /// <summary>
        /// The adorner spans the whole viewer, so returning null for its own area lets clicks reach
        /// the page underneath, while the child button still takes input.
        /// </summary>
        protected override HitTestResult? HitTestCore(PointHitTestParameters parameters) => null;
    }
    private sealed class BackAdorner : UIElementAdorner { public BackAdorner(UIElement parent, Button child) : base(parent, child) { } }
}
