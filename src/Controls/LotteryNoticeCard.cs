/*
 * Renders one raffle notice as a stack of poster, summary text and two buttons, rebuilding all
 * children whenever the Notice, the data context, load state or the lottery session changes.
 * Render finds the MainViewModel up the visual tree, subscribes to its lottery session's Changed
 * event and looks the raffle up in that session's items. When the raffle is not there, it falls
 * back to one detail fetched by LoadDetailAsync. That fetch is kept only if the card, session,
 * signed-in user and portal identity are unchanged when it returns, and unloading cancels it and
 * drops the subscription.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNor.Models;
using PelleNor.ViewModels;
using PelleNor.Services;
using System.Linq;

namespace PelleNor.Controls;

/// <summary>Shared bulletin-notice renderer; owns only per-instance detail loading state.</summary>
public sealed class LotteryNoticeCard : StackPanel
{
    /// <summary>
    /// Session whose Changed event is currently hooked to Render; replaced in Render and cleared on
    /// unload.
    /// </summary>
    private LotterySession? _session;
    /// <summary>
    /// Item fetched for a raffle absent from the session's items, used only while its Id matches
    /// the current Notice.
    /// </summary>
    private LotteryItem? _detail;
    private bool _loading;
    /// <summary>
    /// Cancellation source of the fetch in flight, if any.
    /// </summary>
    private CancellationTokenSource? _request;

    public static readonly DependencyProperty NoticeProperty = DependencyProperty.Register(
        nameof(Notice), typeof(LotteryNotice), typeof(LotteryNoticeCard), new PropertyMetadata(null, (d, _) =>
        {
            var card = (LotteryNoticeCard)d;
            card._request?.Cancel(); card._loading = false;
            card.Render();
        }));
    public LotteryNotice? Notice
    {
        get => (LotteryNotice?)GetValue(NoticeProperty);
        set => SetValue(NoticeProperty, value);
    }

    public LotteryNoticeCard()
    {
        Loaded += (_, _) => Render();
        DataContextChanged += (_, _) => Render();
        // Unsubscribing here stops a session that outlives the card from calling Render; Loaded
        // renders and subscribes again.
        Unloaded += (_, _) =>
        {
            _request?.Cancel(); _loading = false;
            if (_session is not null) _session.Changed -= Render;
            _session = null; _detail = null;
        };
    }

    private void Render()
    {
        // Clearing first means every early return leaves the card empty, for example when the
        // notice is null or its Id is 0.
        Children.Clear();
        var notice = Notice; if (notice is null || notice.Id <= 0) return;
        MainViewModel? model = null;
        // Walks upward from this element, so the nearest element whose DataContext is a
        // MainViewModel wins.
        for (DependencyObject? parent = this; parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is FrameworkElement { DataContext: MainViewModel viewModel }) { model = viewModel; break; }
        if (model is null) { return; }
        var session = model.Lottery;
        // On a new session the pending fetch is cancelled and the fetched detail dropped, since
        // both belong to the previous session.
        if (!ReferenceEquals(_session, session))
        {
            _request?.Cancel(); _loading = false; _detail = null;
            if (_session is not null) _session.Changed -= Render;
            _session = session; session.Changed += Render;
        }
        var item = session.Items.FirstOrDefault(l => l.Id == notice.Id) ?? (_detail?.Id == notice.Id ? _detail : null);
        // Fetches only while loaded and not already loading; a kept result calls Render again,
        // which then finds it through _detail.
        if (item is null && !_loading && IsLoaded) _ = LoadDetailAsync(model, session, notice.Id);
        var poster = model.Portal.LotteryPosterUrl(notice.PosterUrl);
        if (poster is not null) Children.Add(new RemoteImage { SourceUrl = poster, Height = 180, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 0, 8) });
        if (item is not null) Children.Add(new TextBlock { Text = item.Summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) });
        var copy = new Button { Content = "复制口令", IsEnabled = item is not null, Margin = new Thickness(0, 4, 0, 0) };
        // A clipboard failure is caught and shown on the button instead of escaping the click
        // handler.
        copy.Click += (_, e) => { e.Handled = true; try { Clipboard.SetText(item?.Keyword ?? $"抽奖#{notice.Id}"); copy.Content = "口令已复制"; } catch { copy.Content = "复制失败，请重试"; } };
        Children.Add(copy);
        var open = new Button { Content = "查看抽奖 / 参与报名", Style = (Style)FindResource("PrimaryButtonStyle"), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 8, 0, 0) };
        open.Click += (_, e) => { e.Handled = true; model.OpenLottery(notice.Id); };
        Children.Add(open);
    }

    private async Task LoadDetailAsync(MainViewModel model, LotterySession session, long id)
    {
        // _loading stops Render from starting a second fetch, and any earlier request is cancelled
        // before this one is recorded.
        _loading = true; _request?.Cancel(); using var cancellation = new CancellationTokenSource(); _request = cancellation;
        // Captured before the await so the check afterwards can tell whether the user signed out
        // or switched accounts during the fetch.
        var identity = model.Portal.SessionIdentity; var uid = model.Profile?.Uid;
        try
        {
            var detail = await model.Portal.LotteryDetailAsync(id, cancellation.Token);
            // Any mismatch discards the result silently.
            if (!cancellation.IsCancellationRequested && IsLoaded && ReferenceEquals(_session, session) && model.IsAuthenticated && model.Profile?.Uid == uid && model.Portal.SessionIdentity == identity && Notice?.Id == id)
            { _detail = detail; Render(); }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // Clears the fields only if they still belong to this request, leaving a newer one untouched.
            if (ReferenceEquals(_request, cancellation)) { _request = null; _loading = false; }
        }
    }
}
