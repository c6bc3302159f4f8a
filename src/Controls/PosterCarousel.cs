/*
 * Wraps a horizontally scrolling item list with paging arrows, animated page scrolling and wheel
 * forwarding. The template supplies the Left and Right buttons. The ScrollViewer is searched for
 * inside Content, so it is reconnected both when the template is applied and on Loaded. Every
 * scroll change decides again which arrows are visible. Paging asks CarouselPaging for a target
 * offset, caps it at the scrollable width, and then either jumps there or animates the private
 * AnimatedOffset property, whose change callback moves the real scroller. Wheel input is handed to
 * the nearest ancestor ScrollViewer as vertical scrolling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelleNor.Models;

namespace PelleNor.Controls;

public sealed class PosterCarousel : ContentControl
{
    public static readonly DependencyProperty CardWidthProperty = DependencyProperty.Register("CardWidth", typeof(double), typeof(PosterCarousel), new PropertyMetadata(152d));

    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register("Spacing", typeof(double), typeof(PosterCarousel), new PropertyMetadata(16d));

    /// <summary>
    /// HorizontalOffset on a ScrollViewer cannot be animated directly, so this private property is
    /// the animation target, and each new value is pushed into the scroller through
    /// ScrollToHorizontalOffset.
    /// </summary>
    private static readonly DependencyProperty AnimatedOffsetProperty = DependencyProperty.Register("AnimatedOffset", typeof(double), typeof(PosterCarousel), new PropertyMetadata(0d, delegate(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        ((PosterCarousel)owner)._scroller?.ScrollToHorizontalOffset((double)args.NewValue);
    }));

    private ScrollViewer? _scroller;

    private Button? _left;

    private Button? _right;

    public double CardWidth
    {
        get
        {
            return (double)GetValue(CardWidthProperty);
        }
        set
        {
            SetValue(CardWidthProperty, value);
        }
    }

    public double Spacing
    {
        get
        {
            return (double)GetValue(SpacingProperty);
        }
        set
        {
            SetValue(SpacingProperty, value);
        }
    }

    public PosterCarousel()
    {
        // The style is looked up in application resources during construction, so a missing
        // PosterCarouselStyle key throws here.
        base.Style = (Style)System.Windows.Application.Current.FindResource("PosterCarouselStyle");
        // The ScrollViewer lives in the Content's own visual tree, which may not exist until the
        // control loads, so the lookup is repeated here.
        base.Loaded += delegate
        {
            ConnectScroller();
        };
    }

    public override void OnApplyTemplate()
    {
        // Handlers are detached from the old scroller and buttons before they are replaced, so
        // re-applying the template never attaches them twice.
        if (_scroller != null)
        {
            _scroller.ScrollChanged -= Scrolled;
            _scroller.PreviewMouseWheel -= Wheel;
        }

        if (_left != null)
        {
            _left.Click -= Left;
        }

        if (_right != null)
        {
            _right.Click -= Right;
        }

        base.OnApplyTemplate();
        // Nulled so that ConnectScroller, called below, does not detach the same handlers a second
        // time.
        _scroller = null;
        _left = base.GetTemplateChild("Left") as Button;
        _right = base.GetTemplateChild("Right") as Button;

        if (_left != null)
        {
            _left.Click += Left;
        }

        if (_right != null)
        {
            _right.Click += Right;
        }

        ConnectScroller();
    }

    private void ConnectScroller()
    {
        if (_scroller != null)
        {
            _scroller.ScrollChanged -= Scrolled;
            _scroller.PreviewMouseWheel -= Wheel;
        }

        (base.Content as FrameworkElement)?.ApplyTemplate();
        // The ApplyTemplate call above builds the content's visual tree early so that this search
        // can find a ScrollViewer; if none is found, paging and wheel handling stay inactive.
        _scroller = ((base.Content is DependencyObject root) ? FindScroll(root) : null);
        if (_scroller != null)
        {
            _scroller.ScrollChanged += Scrolled;
            _scroller.PreviewMouseWheel += Wheel;
        }

        UpdateArrows();
    }

    /// <summary>
    /// The search is depth-first and includes the root itself, returning the first ScrollViewer it
    /// reaches or null.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject root)
    {
        if (root is ScrollViewer result)
        {
            return result;
        }

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            ScrollViewer? scrollViewer = FindScroll(VisualTreeHelper.GetChild(root, i));
            if (scrollViewer != null)
            {
                return scrollViewer;
            }
        }

        return null;
    }

    private void Scrolled(object sender, ScrollChangedEventArgs e)
    {
        UpdateArrows();
    }

    private void UpdateArrows()
    {
        if (_scroller == null || _left == null || _right == null)
        {
            return;
        }

        // The 1-pixel margins absorb rounding. At offset 0.4 the left arrow stays hidden. At
        // offset 600 with viewport 400 and extent 1000.5, the right arrow hides because 1000 is
        // not below 999.5.
        _left.Visibility = ((_scroller.HorizontalOffset > 1.0) ? Visibility.Visible : Visibility.Collapsed);
        _right.Visibility = ((_scroller.HorizontalOffset + _scroller.ViewportWidth < _scroller.ExtentWidth - 1.0) ? Visibility.Visible : Visibility.Collapsed);
    }

    private void Left(object sender, RoutedEventArgs e)
    {
        Page(-1);
    }

    private void Right(object sender, RoutedEventArgs e)
    {
        Page(1);
    }

    public void Page(int direction)
    {
        // The item count feeds the paging target, so Content must be an ItemsControl; with any
        // other content the arrows do nothing.
        if (_scroller == null || !(base.Content is ItemsControl itemsControl))
        {
            return;
        }

        double target = CarouselPaging.Target(_scroller.HorizontalOffset, _scroller.ViewportWidth, CardWidth, Spacing, itemsControl.Items.Count, direction);
        // Only the upper end is capped here, so the scroll never aims beyond ScrollableWidth.
        double destination = Math.Min(_scroller.ScrollableWidth, target);
        if (!Motion.Enabled)
        {
            _scroller.ScrollToHorizontalOffset(destination);
            UpdateArrows();
            return;
        }

        double horizontalOffset = _scroller.HorizontalOffset;
        // Any running animation is cleared and the property is seeded with the live offset, so a
        // new page starts from where the view actually is, even mid-animation.
        BeginAnimation(AnimatedOffsetProperty, null);
        SetValue(AnimatedOffsetProperty, horizontalOffset);
        // The 280 ms ease in-out uses FillBehavior.Stop, which releases the property at the end;
        // Completed therefore writes the final value locally so the offset stays at the target.
        DoubleAnimation animation = new DoubleAnimation(horizontalOffset, destination, TimeSpan.FromMilliseconds(280.0))
        {
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseInOut
            },
            FillBehavior = FillBehavior.Stop
        };
        animation.Completed += delegate
        {
            SetValue(AnimatedOffsetProperty, destination);
            UpdateArrows();
        };
        BeginAnimation(AnimatedOffsetProperty, animation);
    }

    private void Wheel(object sender, MouseWheelEventArgs e)
    {
        if (_scroller != null)
        {
            double horizontalOffset = _scroller.HorizontalOffset;
            // An in-flight page animation is stopped so it cannot fight the wheel scroll; the
            // carousel itself never scrolls horizontally on the wheel.
            BeginAnimation(AnimatedOffsetProperty, null);
            SetValue(AnimatedOffsetProperty, horizontalOffset);
            // Walks up the visual tree to the first ScrollViewer ancestor, scrolls it vertically
            // by the wheel delta, and marks the event handled. If no ancestor ScrollViewer exists,
            // the event continues unchanged.
            for (DependencyObject ancestor = VisualTreeHelper.GetParent(this); ancestor != null; ancestor = VisualTreeHelper.GetParent(ancestor))
            {
                if (ancestor is ScrollViewer scrollViewer)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
