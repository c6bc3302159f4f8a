/*
 * Keeps the app-wide reduced-motion preference, stored through LocalPreferences and announced by
 * ReducedChanged, and gates every effect through Enabled. Enabled also checks offline chat
 * inspection, the system client-area animation setting and high contrast. The Interactive attached
 * property hooks mouse and Enter/Space key events so an element scales to 0.985 while pressed and
 * back to 1 on release. Page fades an element in each time it becomes visible, and Reveal shows a
 * newly created element with a shorter fade.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelleNor.Services;

namespace PelleNor.Controls;

public static class Motion
{
    /// <summary>
    /// Read once when the type initialises; only the exact value "true" turns reduced motion on.
    /// </summary>
    private static bool _reduced = LocalPreferences.Read("appearance.reduceMotion", "false") == "true";
    public static event Action? ReducedChanged;
    public static bool Reduced
    {
        get => _reduced;
        set
        {
            if (_reduced == value) return;
            // Saves and raises the event only when the value actually changes.
            _reduced = value; LocalPreferences.Save("appearance.reduceMotion", value ? "true" : "false"); ReducedChanged?.Invoke();
        }
    }
    /// <summary>
    /// Re-evaluated on every call, so a change to the system settings applies to the next effect.
    /// </summary>
    public static bool Enabled => !App.IsOfflineChatInspection && !Reduced && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    public static readonly DependencyProperty InteractiveProperty = DependencyProperty.RegisterAttached(
        "Interactive", typeof(bool), typeof(Motion), new PropertyMetadata(false, InteractiveChanged));
    public static bool GetInteractive(DependencyObject obj) => (bool)obj.GetValue(InteractiveProperty);
    public static void SetInteractive(DependencyObject obj, bool value) => obj.SetValue(InteractiveProperty, value);
    private static void InteractiveChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (obj is not FrameworkElement element) return;
        if ((bool)args.NewValue)
        {
            // The callback runs only when the value changes, so each element gets one set of
            // handlers.
            element.PreviewMouseLeftButtonDown += Pressed; element.PreviewMouseLeftButtonUp += Released; element.MouseLeave += Released;
            element.PreviewKeyDown += KeyPressed; element.PreviewKeyUp += KeyReleased;
        }
        else
        {
            element.PreviewMouseLeftButtonDown -= Pressed; element.PreviewMouseLeftButtonUp -= Released; element.MouseLeave -= Released;
            element.PreviewKeyDown -= KeyPressed; element.PreviewKeyUp -= KeyReleased;
        }
    }
    private static void Pressed(object sender, MouseButtonEventArgs e) => Press(sender, .985);
    /// <summary>
    /// MouseLeave also releases, so dragging off a pressed element does not leave it shrunk.
    /// </summary>
    private static void Released(object sender, MouseEventArgs e) => Press(sender, 1);
    private static void KeyPressed(object sender, KeyEventArgs e) { if (e.Key is Key.Enter or Key.Space) Press(sender, .985); }
    private static void KeyReleased(object sender, KeyEventArgs e) { if (e.Key is Key.Enter or Key.Space) Press(sender, 1); }
    private static void Press(object sender, double target)
    {
        if (sender is not FrameworkElement { IsEnabled: true } element) return;
        // A ScaleTransform is installed only on a press, only while motion is enabled and only
        // when the element has no non-identity transform, so an existing transform is never
        // replaced.
        if ((element.RenderTransform as ScaleTransform) is null)
        {
            if (!Enabled || target == 1 || !element.RenderTransform.Value.IsIdentity) return;
            element.RenderTransformOrigin = new Point(.5,.5); element.RenderTransform = new ScaleTransform(1,1);
        }
        if (element.RenderTransform is not ScaleTransform scale) return;
        // When motion is off but a scale was installed earlier, animations are removed and the
        // scale reset to 1 so the element never stays pressed.
        if (!Enabled) { scale.BeginAnimation(ScaleTransform.ScaleXProperty, null); scale.BeginAnimation(ScaleTransform.ScaleYProperty, null); scale.ScaleX = scale.ScaleY = 1; return; }
        // With no From value the animation starts at the current scale, so a release during a
        // press reverses smoothly.
        var transition = new DoubleAnimation(target, TimeSpan.FromMilliseconds(90)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, transition); scale.BeginAnimation(ScaleTransform.ScaleYProperty, transition);
    }

    public static readonly DependencyProperty PageProperty = DependencyProperty.RegisterAttached(
        "Page", typeof(bool), typeof(Motion), new PropertyMetadata(false, PageChanged));
    public static bool GetPage(DependencyObject obj) => (bool)obj.GetValue(PageProperty);
    public static void SetPage(DependencyObject obj, bool value) => obj.SetValue(PageProperty, value);
    private static void PageChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (obj is not FrameworkElement element) return;
        if ((bool)args.NewValue) element.IsVisibleChanged += VisibilityChanged; else element.IsVisibleChanged -= VisibilityChanged;
    }
    private static void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Reacts only when the element becomes visible.
        if (!(bool)args.NewValue || sender is not FrameworkElement element || !Enabled) return;
        // FillBehavior.Stop removes the animation at the end, returning the element to its own
        // Opacity value.
        var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }
    /// <summary>Reveal route freshly created inside an interactive content control.</summary>
    public static void Reveal(FrameworkElement element)
    {
        // The element is made visible even when motion is disabled; only the fade is skipped.
        element.Visibility = Visibility.Visible;
        if (!Enabled) return;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { FillBehavior = FillBehavior.Stop });
    }
}
