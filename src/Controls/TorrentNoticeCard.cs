/*
 * Renders a pinned notice as a card built in code: a poster header, title, metadata, a promotion
 * line, optional description and discovery text, and a button that opens the site page. Setting
 * Notice rebuilds the whole content. A one-second timer rewrites only the promotion line, and runs
 * only while the card is loaded, visible and holding a valid notice.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;

namespace PelleNor.Controls;

/// <summary>Pinned torrent notice with a poster header and a live promotion countdown.</summary>
public sealed class TorrentNoticeCard : UserControl
{
    /// <summary>
    /// Every change of the value, including a change to null, goes through Render.
    /// </summary>
    public static readonly DependencyProperty NoticeProperty = DependencyProperty.Register(
        nameof(Notice), typeof(TorrentNotice), typeof(TorrentNoticeCard), new PropertyMetadata(null, (d, _) => ((TorrentNoticeCard)d).Render()));
    public TorrentNotice? Notice { get => (TorrentNotice?)GetValue(NoticeProperty); set => SetValue(NoticeProperty, value); }

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Points at the promotion line of the current content. It is null when nothing is rendered,
    /// which makes UpdatePromotion do nothing.
    /// </summary>
    private TextBlock? _promotion;

    public TorrentNoticeCard()
    {
        MaxWidth = 580;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _clock.Tick += (_, _) => UpdatePromotion();
        Loaded += (_, _) => UpdateClock();
        IsVisibleChanged += (_, _) => UpdateClock();
        Unloaded += (_, _) => _clock.Stop();
    }

    /// <summary>
    /// FindResource throws when the brush key is not in scope, so the named resources must be
    /// reachable from the card.
    /// </summary>
    private TextBlock Label(string text, double size = 12, string brush = "MutedText") => new()
    {
        Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)FindResource(brush), Margin = new Thickness(0, 0, 0, 8)
    };

    private void Render()
    {
        // Clearing first means a null or invalid notice leaves the card empty with the timer
        // stopped.
        _promotion = null;
        Content = null;
        _clock.Stop();
        var notice = Notice;
        if (notice is not { IsValid: true }) return;

        var stack = new StackPanel();
        var header = new Grid { Height = 168, Margin = new Thickness(0, 0, 0, 12), Background = (Brush)FindResource("AppBackground"), ClipToBounds = true };
        // Later children of a Grid draw on top, so this text sits under the poster and shows
        // wherever the image leaves the header uncovered.
        header.Children.Add(new TextBlock { Text = "OBVIREL", Foreground = (Brush)FindResource("MutedText"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new RemoteImage { PublicPoster = true, SourceUrl = notice.PosterUrl, Stretch = Stretch.Uniform, Height = 168, Focusable = false });
        stack.Children.Add(header);

        stack.Children.Add(new ChatMessageText { MessageText = "📌 ObviRel 置顶3新种", FontSize = 13, Foreground = (Brush)FindResource("AccentColor"), Margin = new Thickness(0, 0, 0, 8) });
        var title = Label(notice.Title, 16, "PrimaryText");
        title.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(title);
        stack.Children.Add(Label(notice.Metadata));
        _promotion = Label("", 12, "GoldColor");
        stack.Children.Add(_promotion);
        if (!string.IsNullOrWhiteSpace(notice.Description)) stack.Children.Add(Label(notice.Description, 13, "PrimaryText"));
        if (notice.DiscoveryText.Length > 0) stack.Children.Add(Label(notice.DiscoveryText, 11, "MutedText"));

        var detail = new Button { Content = "查看站点详情", Style = (Style)FindResource("FlatButton"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 8, 12, 8) };
        // Registered with handledEventsToo, so the release is marked handled even after the button
        // has handled it, which keeps it from reaching ancestors' handlers.
        detail.AddHandler(Button.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) => e.Handled = true), true);
        // The shell opens the link with its default handler. Any failure shows a message box with
        // the error instead of escaping the click handler.
        detail.Click += (_, e) => { e.Handled = true; try { Process.Start(new ProcessStartInfo(notice.SiteDetailUrl) { UseShellExecute = true }); } catch (Exception exc) { MessageBox.Show("无法打开站点详情：" + exc.Message, "ObviRel 社区"); } };
        stack.Children.Add(detail);
        Content = stack;
        UpdateClock();
    }

    private void UpdateClock()
    {
        // Refreshes the text at once, so the line is not blank until the first tick.
        UpdatePromotion();
        if (IsLoaded && IsVisible && Notice?.IsValid == true) _clock.Start(); else _clock.Stop();
    }

    private void UpdatePromotion()
    {
        // The current UTC time is passed as Unix milliseconds, and the returned string is shown as
        // is.
        if (_promotion != null && Notice is { } notice) _promotion.Text = notice.PromotionAt(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
}
