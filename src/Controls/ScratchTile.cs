/*
 * Shows one prize cell as a gold coat over a prize face. The player removes the coat by dragging
 * with mouse or touch, or by a tap, click or key press. Drag strokes punch round holes into the
 * coat's opacity mask and pass points, as fractions of the tile size, to a coverage tracker. A
 * short tap, or a coverage change, raises Reveal once with the cell's position. The owner answers
 * with Update: an opened cell fades the coat away, while a closed one clears the pending request
 * and the scratch marks so the player can try again.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelleNor.Models;

namespace PelleNor.Controls;

/// <summary>One revealable prize cell of a scratch board.</summary>
public sealed class ScratchTile : Button
{
    /// <summary>
    /// Raised with the cell's position, at most once until ResetPending clears the pending flag.
    /// </summary>
    public event Action<int>? Reveal;
    public ScratchCell Cell { get; private set; }

    /// <summary>
    /// The coat sits above the prize border in _face, and Update relies on that border staying at
    /// index 0.
    /// </summary>
    private readonly Border _coat;
    private readonly Grid _face = new();
    private readonly ScratchCoverage _coverage = new();
    /// <summary>
    /// Collects every scratch circle until ResetPending, and is cut out of the coat rectangle on
    /// each stroke.
    /// </summary>
    private readonly GeometryGroup _holes = new() { FillRule = FillRule.Nonzero };
    private Point _last;
    /// <summary>
    /// Total path length of the current drag in pixels; a release with less than 6 counts as a tap.
    /// </summary>
    private double _distance;
    private bool _drag, _requested;

    public ScratchTile(ScratchCell cell, long cost)
    {
        Cell = cell;
        Padding = new Thickness(0);
        Margin = new Thickness(4);
        MinHeight = 108;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        var coat = new Border { CornerRadius = new CornerRadius(13), Background = new LinearGradientBrush(new GradientStopCollection { new(ColorFrom("#F3D17D"), 0), new(ColorFrom("#946021"), .5), new(ColorFrom("#F4CF78"), 1) }, 35) };
        coat.Child = Center("☞", "刮一刮", $"{cost:N0} 银元 / 格", GameUi.Color("#39270C"));
        _coat = coat;
        // A cell that is still closed gets empty prize text here, and Update fills it in once the
        // cell opens. Net is formatted with a sign, so 120 shows as +120 and -30 as -30.
        _face.Children.Add(new Border { CornerRadius = new CornerRadius(13), BorderBrush = GameUi.Gold, BorderThickness = new Thickness(1), Background = GameUi.Color("#091C2A"), Child = Center("✨", cell.Opened ? $"{cell.Prize:N0}" : "", cell.Opened ? $"净额 {cell.Net:+0;-0;0}" : "", cell.Net is > 0 ? GameUi.Mint : GameUi.Muted) });
        _face.Children.Add(_coat);
        Content = _face;
        _coat.Visibility = cell.Opened ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(this, $"第 {cell.Position} 格，{(cell.Opened ? "已揭晓" : $"刮开费用 {cost} 银元")}");
        // Handling the preview press stops the Button's own mouse handling, so mouse input does
        // not raise Click; Click still serves keyboard and automation.
        PreviewMouseLeftButtonDown += (_, e) => { if (!CanScratch) return; _last = e.GetPosition(_face); _distance = 0; _drag = true; CaptureMouse(); e.Handled = true; };
        PreviewMouseMove += (_, e) => { if (_drag && CanScratch) Stroke(e.GetPosition(_face)); };
        PreviewMouseLeftButtonUp += (_, e) => { if (!_drag) return; _drag = false; ReleaseMouseCapture(); if (_distance < 6 && CanScratch) Request(); e.Handled = true; };
        // Ends the drag if capture is taken away, so later moves without a press do not scratch.
        LostMouseCapture += (_, _) => _drag = false;
        PreviewTouchDown += (_, e) => { if (!CanScratch) return; _last = e.GetTouchPoint(_face).Position; _distance = 0; _drag = true; CaptureTouch(e.TouchDevice); e.Handled = true; };
        PreviewTouchMove += (_, e) => { if (_drag && CanScratch) { Stroke(e.GetTouchPoint(_face).Position); e.Handled = true; } };
        PreviewTouchUp += (_, e) => { if (!_drag) return; _drag = false; ReleaseTouchCapture(e.TouchDevice); if (_distance < 6 && CanScratch) Request(); e.Handled = true; };
        Click += (_, _) => { if (CanScratch) Request(); };
    }

    private bool CanScratch => IsEnabled && !Cell.Opened && !_requested;

    private static Color ColorFrom(string value) => (Color)ColorConverter.ConvertFromString(value);

    private static UIElement Center(string icon, string title, string subtitle, Brush brush)
    {
        var panel = GameUi.Stack(GameUi.Text(icon, 20, GameUi.Gold, false), GameUi.Text(title, 20, brush, true), GameUi.Text(subtitle, 10, brush, false));
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        foreach (TextBlock text in panel.Children) text.TextAlignment = TextAlignment.Center;
        return panel;
    }

    private void Stroke(Point point)
    {
        // Clamping keeps holes and coverage samples inside the tile even when captured input
        // reports points outside it.
        point = new Point(Math.Clamp(point.X, 0, _face.ActualWidth), Math.Clamp(point.Y, 0, _face.ActualHeight));
        double distance = (point - _last).Length;
        _distance += distance;
        // One circle for every 5 pixels of movement keeps the trail continuous: a 23-pixel move
        // gives ceil(4.6) = 5 samples about 4.6 pixels apart, and the last one lands on the new
        // point.
        int steps = Math.Max(1, (int)Math.Ceiling(distance / 5));
        bool changed = false;
        for (int step = 1; step <= steps; step++)
        {
            var sample = _last + (point - _last) * (step / (double)steps);
            _holes.Children.Add(new EllipseGeometry(sample, 15, 15));
            // Math.Max(1, …) avoids dividing by zero before layout has given the face a size.
            changed |= _coverage.Add(sample.X / Math.Max(1, _face.ActualWidth), sample.Y / Math.Max(1, _face.ActualHeight));
        }
        var coat = Geometry.Combine(new RectangleGeometry(new Rect(0, 0, _face.ActualWidth, _face.ActualHeight)), _holes, GeometryCombineMode.Exclude, null);
        // Stretch none with top-left alignment maps the geometry one to one onto the coat. The
        // white area keeps the coat visible, and the holes let the face show through.
        _coat.OpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.White, null, coat)) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        _last = point;
        if (changed) Request();
    }

    private void Request()
    {
        // Set before the event is raised, so further strokes, taps and clicks are ignored while
        // the owner handles it.
        _requested = true;
        Reveal?.Invoke(Cell.Position);
    }

    public void ResetPending()
    {
        _requested = false;
        _holes.Children.Clear();
        _coverage.Clear();
        _coat.OpacityMask = null;
    }

    /// <summary>
    /// Only a change from closed to opened replaces Cell and redraws the face. Any update carrying
    /// a closed cell drops the pending request and the marks.
    /// </summary>
    public void Update(ScratchCell cell, bool animate)
    {
        if (!Cell.Opened && cell.Opened)
        {
            Cell = cell;
            var border = (Border)_face.Children[0];
            border.Child = Center("✨", $"{cell.Prize:N0}", $"净额 {cell.Net:+0;-0;0}", cell.Net is > 0 ? GameUi.Mint : GameUi.Muted);
            // When animate is false or the system turns off client area animations, the coat is
            // hidden at once.
            if (animate && SystemParameters.ClientAreaAnimation)
            {
                var animation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.35)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                animation.Completed += (_, _) => _coat.Visibility = Visibility.Collapsed;
                _coat.BeginAnimation(OpacityProperty, animation);
            }
            else _coat.Visibility = Visibility.Collapsed;
        }
        if (!cell.Opened) ResetPending();
    }
}
