/*
 * Shows a chat message's sender nickname painted with a horizontal rainbow gradient that slides
 * continuously, plus a TG badge when the message source is telegram. Hovering the badge opens a
 * popup to its right with the sender's first name; the popup takes no focus or mouse input.
 * Setting Message refreshes the texts and visibility and rebuilds the gradient. Loading, becoming
 * visible, a reduced-motion change and a system high-contrast or animation change all rerun
 * Animate, which first stops the previous gradient's animations.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelleNor.Models;

namespace PelleNor.Controls;

public sealed class ChatIdentityHeader : WrapPanel
{
    private readonly TextBlock _name = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _tg = new()
    {
        Text = "TG", FontSize = 10, Foreground = Brushes.DeepSkyBlue,
        Margin = new(7, 0, 0, 0), Cursor = Cursors.Arrow
    };
    private readonly TextBlock _firstName = new()
    {
        Foreground = Brushes.White, Padding = new(10, 6, 10, 6)
    };
    /// <summary>
    /// Rebuilt by every Animate and kept so that Stop can clear the clocks on the previous brush's
    /// stops.
    /// </summary>
    private LinearGradientBrush? _rainbow;
    /// <summary>
    /// StaysOpen is true, so clicks elsewhere never close it. Only code closes it: mouse leave,
    /// unload, hiding, a message change or HideFirstName.
    /// </summary>
    private readonly Popup _popup = new()
    {
        AllowsTransparency = true,
        StaysOpen = true,
        IsHitTestVisible = false,
        Focusable = false,
        Placement = PlacementMode.Custom,
        FlowDirection = FlowDirection.LeftToRight
    };
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(CommunityChatMessage), typeof(ChatIdentityHeader),
            new PropertyMetadata(null, Changed));
    public CommunityChatMessage? Message
    {
        get => (CommunityChatMessage?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
    public ChatIdentityHeader()
    {
        Children.Add(_name);
        Children.Add(_tg);
        _popup.PlacementTarget = _tg;
        // Places the popup's left edge 8 px past the badge and centres it vertically. For example,
        // a 16 px badge and a 28 px popup give an offset of (badge width + 8, −6).
        _popup.CustomPopupPlacementCallback = (popup, target, _) =>
            [new CustomPopupPlacement(
                new(target.Width + 8, (target.Height - popup.Height) / 2),
                PopupPrimaryAxis.None)];
        // Disabling tooltips on the badge leaves the popup as its only hover feedback.
        ToolTipService.SetIsEnabled(_tg, false);
        _popup.Child = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(18, 40, 56)),
            CornerRadius = new(8),
            Child = _firstName,
            IsHitTestVisible = false,
            Focusable = false
        };
        _tg.MouseEnter += (_, _) => ShowFirstName();
        // Marking the click handled keeps a badge click from bubbling up to the containing
        // elements.
        _tg.MouseLeftButtonUp += (_, e) => e.Handled = true;
        _tg.MouseLeave += (_, _) => _popup.IsOpen = false;
        // SystemParameters.StaticPropertyChanged is a static event, so handlers are attached on
        // load and detached on unload, keeping unloaded headers from being held and updated.
        Loaded += (_, _) =>
        {
            Motion.ReducedChanged += Animate;
            SystemParameters.StaticPropertyChanged += SystemAppearanceChanged;
            Animate();
        };
        Unloaded += (_, _) =>
        {
            Motion.ReducedChanged -= Animate;
            SystemParameters.StaticPropertyChanged -= SystemAppearanceChanged;
            _popup.IsOpen = false;
            Stop();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Animate();
            else
            {
                _popup.IsOpen = false;
                Stop();
            }
        };
    }
    internal void ShowFirstName()
    {
        // Nothing opens while the header is detached or hidden, or when the first name is blank,
        // so the popup never shows empty.
        if (!IsLoaded || !IsVisible || string.IsNullOrWhiteSpace(Message?.TelegramFirstName)) return;
        _popup.IsOpen = true;
    }
    internal void HideFirstName() => _popup.IsOpen = false;
    /// <summary>
    /// PointToScreen needs the badge connected to a presentation source, so read these bounds only
    /// while the header is loaded.
    /// </summary>
    internal Rect BadgeScreenBounds => new(
        _tg.PointToScreen(new Point(0, 0)),
        _tg.PointToScreen(new Point(_tg.ActualWidth, _tg.ActualHeight)));
    internal Rect FirstNameScreenBounds => new(
        _firstName.PointToScreen(new Point(0, 0)),
        _firstName.PointToScreen(new Point(_firstName.ActualWidth, _firstName.ActualHeight)));
    private void SystemAppearanceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two system settings affect how the name is painted, so other property changes
        // are ignored.
        if (e.PropertyName is not ("HighContrast" or "ClientAreaAnimation")) return;
        Animate();
    }
    private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e) => ((ChatIdentityHeader)obj).Refresh();
    private void Refresh()
    {
        var message = Message;
        _popup.IsOpen = false;
        // The header is collapsed unless the message asks for it; a null message collapses it and
        // clears the texts.
        Visibility = message?.ShowHeader == true ? Visibility.Visible : Visibility.Collapsed;
        _name.Text = message?.Nickname ?? "";
        _tg.Visibility = message?.Source.Equals("telegram", StringComparison.OrdinalIgnoreCase) == true ? Visibility.Visible : Visibility.Collapsed;
        _firstName.Text = message?.TelegramFirstName ?? "";
        Animate();
    }
    private void Stop()
    {
        // BeginAnimation with null removes the running clock, so each stop falls back to its base
        // colour.
        if (_rainbow is null) return;
        foreach (var stop in _rainbow.GradientStops)
            stop.BeginAnimation(GradientStop.ColorProperty, null);
    }
    private void Animate()
    {
        Stop();
        // High contrast replaces the gradient with the system text brush and skips the animation
        // entirely.
        if (SystemParameters.HighContrast)
        {
            _name.Foreground = SystemColors.WindowTextBrush;
            return;
        }
        // The first and last colours match, so the seven stops at offsets 0, 1/6, …, 1 join
        // seamlessly when the pattern moves.
        var colors = new[] {"#FF779C", "#FFC96A", "#A6E879", "#62E3D6", "#8FB3FF", "#D694FF", "#FF779C"}
            .Select(value => (Color)ColorConverter.ConvertFromString(value)).ToArray();
        _rainbow = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        for (var index = 0; index < colors.Length; index++)
            _rainbow.GradientStops.Add(new GradientStop(colors[index], index / (colors.Length - 1.0)));
        _name.Foreground = _rainbow;
        // Even when motion is off or the header isn't shown, the static gradient is still applied;
        // only the animation is skipped.
        if (!IsLoaded || !IsVisible || !Motion.Enabled) return;
        for (var index = 0; index < colors.Length; index++)
        {
            var animation = new ColorAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(8),
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Each stop steps through the six distinct colours (index mod 6), starting at its
            // neighbour's colour, every 4/3 s, and returns to its own colour at 8 s so the loop
            // joins. For stop 1 the sequence is 1, 2, 3, 4, 5, 0, 1. Stop 6 computes the same
            // indices as stop 0, so both edges always match while the bands drift toward the start
            // point.
            for (var offset = 0; offset <= colors.Length - 1; offset++)
                animation.KeyFrames.Add(new LinearColorKeyFrame(colors[(index + offset) % (colors.Length - 1)], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(offset * 8.0 / (colors.Length - 1)))));
            _rainbow.GradientStops[index].BeginAnimation(GradientStop.ColorProperty, animation);
        }
    }
}
