/*
 * Shows one round's signup notice as a title, an optional amount line and a single open button,
 * and keeps that button's label, tooltip and enabled state up to date. Render rebuilds the
 * children whenever Notice changes or the card loads. It also records the user id and session
 * identity of the nearest MainViewModel found up the visual tree. UpdateState then checks the live
 * values against those recorded ones. The timer, app activation, visibility changes and every
 * view-model property change all lead to UpdateState.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.ViewModels;

namespace PelleNor.Controls;

public sealed class GameSignupNoticeCard : StackPanel
{
    public static readonly DependencyProperty NoticeProperty = DependencyProperty.Register(nameof(Notice),
        typeof(GameSignupNotice), typeof(GameSignupNoticeCard),
        new PropertyMetadata(null, (d, _) => ((GameSignupNoticeCard)d).Render()));

    public GameSignupNotice? Notice
    {
        get => (GameSignupNotice?)GetValue(NoticeProperty);
        set => SetValue(NoticeProperty, value);
    }

    /// <summary>
    /// Each tick re-checks expiry, so the button switches to its closed label within a second of
    /// the deadline passing.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private MainViewModel? _model;
    private Button? _open;
    /// <summary>
    /// _uid and _cookie are recorded by Render; if the profile or session changes afterwards, the
    /// button stays disabled until Notice is set again or the card is reloaded.
    /// </summary>
    private long _uid;
    private string _cookie = "";

    public GameSignupNoticeCard()
    {
        Loaded += (_, _) => { Bind(); Render(); if (Application.Current is { } app) app.Activated += Activated; };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            if (Application.Current is { } app) app.Activated -= Activated;
            // Unhooking here stops the view model's event from keeping a detached card alive, and
            // clearing _model lets the next Loaded bind again.
            if (_model is not null) _model.PropertyChanged -= ProfileChanged;
            _model = null;
        };
        IsVisibleChanged += (_, _) => UpdateState();
        _timer.Tick += (_, _) => UpdateState();
    }

    private void Activated(object? sender, EventArgs e) => UpdateState();

    private void ProfileChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateState();

    private void Bind()
    {
        MainViewModel? model = null;
        // Starts at the card itself and walks up the visual parents; the first element whose
        // DataContext is a MainViewModel wins, and if there is none the model becomes null and the
        // old one is unhooked.
        for (DependencyObject? current = this;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement {
                    DataContext: MainViewModel value
                })
            {
                model = value;
                break;
            }
        }

        // Bind runs on Loaded and again inside Render, so this early return keeps the handler from
        // being attached twice to the same model.
        if (ReferenceEquals(model, _model)) return;
        if (_model is not null) _model.PropertyChanged -= ProfileChanged;
        _model = model;
        if (model is not null) model.PropertyChanged += ProfileChanged;
    }

    private void Render()
    {
        _timer.Stop();
        Children.Clear();
        _open = null;
        GameSignupNotice? notice = Notice;
        if (notice is null) return;
        Bind();
        // With no model or profile the recorded values are 0 and an empty string. Profile?.Uid is
        // then null, which never equals 0, so the button stays disabled.
        _uid = _model?.Profile?.Uid ?? 0;
        _cookie = _model?.Portal.SessionIdentity ?? "";
        Children.Add(new TextBlock
        {
            Text = $"{notice.Title} · #{notice.RoundId}", FontSize = 16,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        if (notice.Amount > 0) Children.Add(new TextBlock
        {
            Text = $"{notice.AmountLabel} {notice.Amount:N0} 银元", Margin = new Thickness(0, 6, 0, 6)
        });
        _open = new Button { Content = "前往报名", Margin = new Thickness(0, 8, 0, 0), MinHeight = 36 };
        AutomationProperties.SetName(_open,
            $"{notice.Title} 第 {notice.RoundId} 场，前往报名");
        _open.Click += async (_, e) =>
        {
            // State is refreshed before IsEnabled is read, so a deadline or session change that
            // happened since the last tick blocks this click.
            e.Handled = true; UpdateState();
            if (_open?.IsEnabled != true || _model is null) return;
            // A failure only replaces the label; the next UpdateState call puts the normal label
            // back.
            try { await _model.OpenGameSignupAsync(notice); }
            catch { if (_open is not null) _open.Content = "打开失败，请重试"; }
        };
        Children.Add(_open);
        UpdateState();
    }

    private void UpdateState()
    {
        if (_open is null || Notice is not { } notice) { _timer.Stop(); return; }
        // Uses the view model's clock when one is bound, otherwise the local clock in Unix
        // milliseconds.
        bool expired = notice.Expired(_model?.GameSignupNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _open.Content = expired ? "报名已截止" : "前往报名";
        // Enabled only while the notice is unexpired, the user is authenticated, and both the
        // profile uid and the session identity still match the values recorded at render time.
        _open.IsEnabled = !expired && _model?.IsAuthenticated == true &&
            _model.Profile?.Uid == _uid && _model.Portal.SessionIdentity == _cookie;
        _open.ToolTip = expired
            ? "本条报名提醒已过期"
            : notice.SupportsSignup ? "打开指定场次后手动报名" : "打开指定场次，当前只读";
        // The timer stops for good once the notice expires or the card is hidden or unloaded; a
        // later visibility or activation event restarts it if the notice is still open.
        if (IsLoaded && IsVisible && !expired) _timer.Start(); else _timer.Stop();
    }
}
