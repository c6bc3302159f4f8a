/*
 * Shows the image or animation that a chat message's text refers to, loading it through
 * ChatMediaCache with the portal taken from an ancestor's MainViewModel data context. Refresh runs
 * when the text changes, when the control loads and when it becomes visible. A generation counter
 * and a session identity check drop any load that finishes after a newer refresh, an unload or a
 * session change. Multi-frame results cycle on a DispatcherTimer whose interval is reset per
 * frame, and clicking opens a larger copy in its own window.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Controls;

public sealed class ChatMediaView : Grid
{
    /// <summary>
    /// Every text change re-runs Refresh, which parses the text again and may start a new load.
    /// </summary>
    public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register(
        nameof(MessageText), typeof(string), typeof(ChatMediaView), new PropertyMetadata("", static (d, _) => ((ChatMediaView)d).Refresh()));
    /// <summary>
    /// Not hit-testable, so clicks fall through to the Grid's MouseLeftButtonUp handler.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Uniform, IsHitTestVisible = false };
    /// <summary>
    /// Also serves as the error display: a failed load writes the exception message here, and
    /// MediaError reads it back.
    /// </summary>
    private readonly TextBlock _placeholder = new() { Text = "正在加载图片…", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.LightSlateGray, VerticalAlignment = VerticalAlignment.Center };
    private readonly DispatcherTimer _timer = new();
    private ChatAnimation? _animation;
    private int _frame;
    /// <summary>
    /// Bumped by each Refresh and by Unloaded; a pending load compares its captured value against
    /// this to tell whether it is still current.
    /// </summary>
    private int _generation;

    public string MessageText { get => (string)GetValue(MessageTextProperty); set => SetValue(MessageTextProperty, value); }
    public bool PreviewOnly { get; set; }
    internal bool HasDecodedImage => _image.Source is not null;
    internal string MediaError => _placeholder.Text;

    static ChatMediaView()
    {
        // These are only defaults; the preview copy sets its own size.
        WidthProperty.OverrideMetadata(typeof(ChatMediaView), new FrameworkPropertyMetadata(120.0));
        HeightProperty.OverrideMetadata(typeof(ChatMediaView), new FrameworkPropertyMetadata(90.0));
    }

    public ChatMediaView()
    {
        ClipToBounds = true;
        // A transparent rather than null background makes empty areas hit-testable, so clicks
        // register before any frame is shown.
        Background = Brushes.Transparent;
        Children.Add(_image);
        Children.Add(_placeholder);
        Loaded += (_, _) => Refresh();
        // Bumping the generation makes any in-flight load discard its result.
        Unloaded += (_, _) => { _generation++; _timer.Stop(); };
        // Hiding only pauses playback; showing again reloads from scratch through Refresh.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); else _timer.Stop(); };
        _timer.Tick += (_, _) =>
        {
            if (_animation is null || !IsVisible) { _timer.Stop(); return; }
            // The index wraps around, so with 3 frames it goes 0, 1, 2, 0.
            _frame = ++_frame % _animation.Frames.Length;
            ShowFrame();
        };
        // Only loaded media opens a preview, and PreviewOnly stops a preview from opening another.
        MouseLeftButtonUp += (_, e) => { if (!PreviewOnly && _animation is not null) { e.Handled = true; OpenPreview(); } };
    }

    private async void Refresh()
    {
        var media = ChatMedia.Parse(MessageText);
        // Visibility follows the parsed text before the guard, so plain messages take no space
        // even when nothing loads.
        Visibility = media is null ? Visibility.Collapsed : Visibility.Visible;
        // Without a loaded, visible control inside a MainViewModel tree, the method returns early;
        // Loaded or IsVisibleChanged calls it again later.
        if (media is null || !IsLoaded || !IsVisible || FindModel() is not { } model) return;
        var generation = ++_generation; var session = model.Portal.SessionIdentity;
        // Clearing first ensures an old frame never shows while the new load runs.
        _timer.Stop(); _animation = null; _image.Source = null; _placeholder.Text = "正在加载图片…"; _placeholder.Visibility = Visibility.Visible;
        // A failure shows its message only if no newer refresh has started since.
        try
        {
            var animation = await ChatMediaCache.LoadAsync(model.Portal, media);
            // Example: refresh A takes generation 3, the text then changes and refresh B takes 4;
            // when A's result arrives, 3 != 4, so it is dropped.
            if (generation != _generation || session != model.Portal.SessionIdentity || !IsVisible) return;
            _animation = animation; _frame = 0; _placeholder.Visibility = Visibility.Collapsed; ShowFrame();
            // A single frame stays static with no timer.
            if (animation.Frames.Length > 1) _timer.Start();
        }
        catch (Exception ex) { if (generation == _generation) _placeholder.Text = ex.Message; }
    }

    /// <summary>
    /// Walks up the visual parents and returns the first DataContext that is a MainViewModel, or
    /// null when there is none.
    /// </summary>
    private MainViewModel? FindModel()
    {
        for (DependencyObject? item = this; item is not null; item = VisualTreeHelper.GetParent(item))
            if (item is FrameworkElement { DataContext: MainViewModel model }) return model;
        return null;
    }
    /// <summary>
    /// Each frame's delay is read as milliseconds and becomes the interval before the next tick.
    /// </summary>
    private void ShowFrame() { if (_animation is not null) { _image.Source = _animation.Frames[_frame]; _timer.Interval = TimeSpan.FromMilliseconds(_animation.Delays[_frame]); } }
    private void OpenPreview()
    {
        var media = new ChatMediaView { MessageText = MessageText, Width = 640, Height = 480, PreviewOnly = true };
        // Setting the window's DataContext lets FindModel in the copy reach the model, since the
        // copy has no other ancestor.
        var window = new Window { Title = "聊天图片", Width = 680, Height = 540, Content = media, Owner = Window.GetWindow(this), DataContext = FindModel(), Background = Brushes.Black, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Keeps the media 40 px narrower and 60 px shorter than the window, never below 1.
        window.SizeChanged += (_, _) => { media.Width = Math.Max(1, window.ActualWidth - 40); media.Height = Math.Max(1, window.ActualHeight - 60); };
        window.Show();
    }
}
