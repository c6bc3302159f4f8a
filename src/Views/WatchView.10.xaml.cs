/*
 * Runs the coin-reward loop for remote playback. A dispatcher timer reads an mpv snapshot and
 * TickWatchDrop decides whether that frame counts as active watching. It feeds the elapsed time to
 * a WatchSilverDropClock, which returns a schedule index when a coin is due. ShowWatchDrop then
 * drops a coin button onto the _watchDrops canvas, and ClaimWatchDrop submits it to the portal;
 * _watchKey, _dropId and _dropClaiming keep a late claim result away from a newer session or drop.
 * The same class builds the modal route dialog (test, add, copy, delete, select, throughput),
 * writes JSON diagnostics under local app data, and saves and restores browser scroll offsets per
 * location.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    private void WriteWatchRewardDiagnostics(MpvSnapshot snapshot, bool eligible, bool advancing)
    {
        // Limits writes to one every 10 seconds of TickCount64. Callers set _lastRewardDiagnostic
        // to 0 to force the next write.
        if (Environment.TickCount64 - _lastRewardDiagnostic < 10000) return;
        _lastRewardDiagnostic = Environment.TickCount64;
        // The file is overwritten on each write, so it only ever holds the latest sample. Only
        // IOException is swallowed here; other exceptions reach the caller, and the timer handler
        // catches them.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "WatchRewards.json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // nextDropAtMilliseconds is null when there is no clock or when NextIndex has passed
            // the last schedule entry, meaning every scheduled drop has been shown.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                observedAt = DateTimeOffset.UtcNow, eligible, advancing,
                foreground = IsWatchProcessForeground(), paused = snapshot.Paused, position = snapshot.Time,
                authenticated = (DataContext as MainViewModel)?.IsAuthenticated == true,
                remoteSession = _playback is not null && !_isLocalPlayback, playerVisible = PlayerSurfaceVisible,
                pictureInPicture = _pipWindow is not null, watchedMilliseconds = _watchClock?.Watched ?? 0,
                nextDropAtMilliseconds = _watchClock is { NextIndex: int index } && index < _watchClock.Schedule.Length ? _watchClock.Schedule[index] : (long?)null,
                shownCount = _watchClock?.NextIndex ?? 0, dropVisible = _dropButton is not null,
                overlayWidth = _watchDrops.ActualWidth, overlayHeight = _watchDrops.ActualHeight
            }));
        }
        catch (IOException) { }
    }

    /// <summary>真实媒体会话 15 秒检查入口。</summary>
    public async Task OpenWatchRewardInspectionAsync()
    {
        // The restore task is cached in _restoreTask, so restoring runs at most once and later
        // callers await the same task.
        await (_restoreTask ??= RestoreEmbyAsync());
        _session ??= _emby.RestoreSession();
        if (_session is not null)
        {
            // Plays a fixed item from 60 seconds and unpauses it, so the clock sees real advancing
            // frames during the 15-second window.
            var item = await _emby.GetItemDetailAsync(_session, "184024", default);
            await PlayEmbyItemAsync(item with { ResumeSeconds = 60 }, null);
            await _videoHost.SetPropertyAsync("pause", false);
        }
        Window.GetWindow(this)?.Activate();
        // Takes three measurements: watched time over 15 s of playback, over 3 s while paused, and
        // from the pause mark through 3.2 s of resumed playback. The 1.2 s wait after pausing
        // comes before the paused sample starts.
        var before = _watchClock?.Watched ?? 0;
        await Task.Delay(15000);
        // Clearing the throttle makes this manual tick write WatchRewards.json straight away,
        // instead of waiting up to 10 seconds.
        _lastRewardDiagnostic = 0;
        if (_videoHost.IsReady) TickWatchDrop(_videoHost.ReadSnapshot());
        var elapsedWatched = (_watchClock?.Watched ?? 0) - before;
        await _videoHost.SetPropertyAsync("pause", true);
        await Task.Delay(1200);
        var pausedBefore = _watchClock?.Watched ?? 0;
        await Task.Delay(3000);
        var pausedElapsed = (_watchClock?.Watched ?? 0) - pausedBefore;
        await _videoHost.SetPropertyAsync("pause", false);
        await Task.Delay(3200);
        // resumedElapsed is measured from pausedBefore, so it also includes anything counted
        // during the paused window. If the pause gate holds, it equals the resumed time alone.
        var resumedElapsed = (_watchClock?.Watched ?? 0) - pausedBefore;
        _lastRewardDiagnostic = 0;
        TickWatchDrop(_videoHost.ReadSnapshot());
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "WatchRewardsInspection.json");
        // The folder already exists here: the forced TickWatchDrop above always writes
        // diagnostics, and that creates it. rewardClaimSubmitted is always false because this path
        // never clicks a drop.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { elapsedWatched, pausedElapsed, resumedElapsed, timerRunning = _watchDropTimer.IsEnabled,
            rewardClaimSubmitted = false,
            dropShown = _dropButton is not null, status = PlaybackStatusText.Text, browserStatus = BrowserStatusText.Text }));
    }
    /// <summary>
    /// Each call subscribes another Tick handler, so two calls would run TickWatchDrop twice per
    /// interval.
    /// </summary>
    private void StartWatchDropTimer()
    {
        _watchDropTimer.Tick += (_, _) =>
        {
            // Resetting _watchTick while the player is not ready, or when a snapshot read throws,
            // keeps that gap out of the next tick's elapsed time.
            if (!_videoHost.IsReady) { _watchTick = Environment.TickCount64; return; }
            try { TickWatchDrop(_videoHost.ReadSnapshot()); } catch (Exception) { _watchTick = Environment.TickCount64; }
        };
        _watchDropTimer.Start();
    }

    /// <summary>Windows mpv 内嵌在本程序进程内；必须确认该进程就是用户当前操作的前台窗口。</summary>
    private static bool IsWatchProcessForeground()
    {
        // GetForegroundWindow returns the desktop's foreground window. Comparing its owning
        // process id with ours is true only when a window of this process is in front.
        GetWindowThreadProcessId(GetForegroundWindow(), out var process);
        return process == Environment.ProcessId;
    }

    private void TickWatchDrop(MpvSnapshot snapshot)
    {
        var main = DataContext as MainViewModel;
        // The key is empty for local playback, for signed-out users and when nothing plays.
        // Otherwise it joins uid, play session, item and the limit's day, so a new session, title
        // or day starts a fresh clock.
        var sessionKey = _playback is not null && !_isLocalPlayback && main?.IsAuthenticated == true
            ? $"{main.Profile.Uid}:{_playback.PlaySessionId}:{_playback.ItemId}:{_watchDailyLimit.Today}" : "";
        var now = Environment.TickCount64;
        // elapsed is the wall time since the previous tick, whatever that tick decided. The clock
        // uses the active flag to choose whether to count it.
        var elapsed = now - _watchTick; _watchTick = now;
        // On a key change the old coin and claim flag are dropped, and _lastWatchPosition is reset
        // to the current time so the position jump of a new title is not judged as progress. An
        // empty key leaves no clock, so no drops appear.
        if (sessionKey != _watchKey)
        {
            _watchKey = sessionKey;
            _watchClock = sessionKey.Length > 0 ? new WatchSilverDropClock(null) : null;
            _watchDrops.Children.Clear(); _dropButton = null; _dropClaiming = false; _lastWatchPosition = snapshot.Time;
        }
        // An unclaimed coin vanishes 60 s after it appears. While a claim is in flight it stays,
        // and ClaimWatchDrop removes it.
        if (_dropButton is not null && now >= _dropExpires && !_dropClaiming) { _watchDrops.Children.Clear(); _dropButton = null; }
        // Advancing means the position moved forward by more than 0.02 s, but by no more than an
        // allowance taken from elapsed: clamped to 0–1500 ms, seconds times 3 plus 0.5, at least
        // 2.5. With 500 ms that is max(2.5, 2.0) = 2.5 s; with 1500 ms it is 5.0 s; a larger jump,
        // such as a seek, does not count.
        var advancing = snapshot.Time > _lastWatchPosition + 0.02 && snapshot.Time - _lastWatchPosition <= Math.Max(2.5, Math.Clamp(elapsed, 0, 1500) / 1000d * 3d + 0.5);
        // The position is stored on every tick, so a seek makes only one tick inactive.
        _lastWatchPosition = snapshot.Time;
        var active = IsActiveWatchFrame(snapshot, advancing);
        var profile = main?.Profile;
        // The daily-limit check comes before the clock tick. Once the limit is reached the clock
        // stops accruing, any visible coin is removed, and diagnostics record the frame as
        // ineligible.
        if (profile is not null && _watchDailyLimit.IsReached(profile.Uid))
        { _watchDrops.Children.Clear(); _dropButton = null; WriteWatchRewardDiagnostics(snapshot, false, advancing); return; }
        // The clock is told whether a coin is already showing. It yields an index only when a new
        // drop is due, and ShowWatchDrop uses that index for both placement and the claim.
        if (_watchClock?.Tick(elapsed, active, _dropButton is not null) is int scheduleIndex) ShowWatchDrop(scheduleIndex);
        WriteWatchRewardDiagnostics(snapshot, active, advancing);
    }

    /// <summary>
    /// All conditions must hold at once. A zero-size overlay has nowhere to place the coin, so that
    /// frame counts as inactive.
    /// </summary>
    private bool IsActiveWatchFrame(MpvSnapshot snapshot, bool advancing) =>
        PlayerSurfaceVisible && !snapshot.Paused && advancing && IsWatchProcessForeground() && _watchDrops.ActualWidth > 0 && _watchDrops.ActualHeight > 0;

    /// <summary>
    /// Position gives fractions of the overlay. Subtracting 27 centres the 54-pixel coin on that
    /// point, and the clamps keep it inside, with the upper bound held at 0 when the overlay is
    /// narrower than the coin. Example: width 800, x 0.5 gives left 373.
    /// </summary>
    private void PositionWatchDrop()
    {
        if (_dropButton is null) return;
        var (x, y) = WatchSilverDropClock.Position(_dropIndex);
        Canvas.SetLeft(_dropButton, Math.Clamp(_watchDrops.ActualWidth * x - 27, 0, Math.Max(0, _watchDrops.ActualWidth - 54)));
        Canvas.SetTop(_dropButton, Math.Clamp(_watchDrops.ActualHeight * y - 27, 0, Math.Max(0, _watchDrops.ActualHeight - 54)));
    }
    /// <summary>54 dp 银元从播放画面上方掉落，60 秒内可点击领取。</summary>
    private void ShowWatchDrop(int index)
    {
        // A new Guid for each drop lets ClaimWatchDrop tell, after its await, whether the coin it
        // claimed is still the current one. The 60000 ms expiry is checked both in TickWatchDrop
        // and in ClaimWatchDrop.
        _dropIndex = index; _dropId = Guid.NewGuid().ToString(); _dropExpires = Environment.TickCount64 + 60000;
        var (x, y) = WatchSilverDropClock.Position(index);
        // The parsed template draws a Border with corner radius 27, half the 54-pixel size, so the
        // button renders as a circle.
        _dropButton = new Button
        {
            Content = "银", Width = 54, Height = 54, FontSize = 19, FontWeight = FontWeights.Black,
            Background = new RadialGradientBrush(Colors.White, Color.FromRgb(100, 130, 147)),
            Foreground = new SolidColorBrush(Color.FromRgb(40, 70, 87)), BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2), ToolTip = "领取银元 · 60 秒内有效",
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"27\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border></ControlTemplate>")!
        };
        _dropButton.Click += ClaimWatchDrop; _watchDrops.Children.Add(_dropButton);
        // Uses the same 27-pixel centring as PositionWatchDrop; that method applies clamps on both
        // axes when it is called.
        Canvas.SetLeft(_dropButton, Math.Max(0, _watchDrops.ActualWidth * x - 27));
        Canvas.SetTop(_dropButton, _watchDrops.ActualHeight * y - 27);
        var transform = new TranslateTransform(); _dropButton.RenderTransform = transform;
        // The start offset is -(height × y) - 54. Since the resting top is height × y - 27, the
        // coin always begins at -81, fully above the overlay. It eases out to rest over 1.35 s;
        // for example, height 600 and y 0.3 animate from -234 to 0.
        transform.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-_watchDrops.ActualHeight * y - 54, 0, TimeSpan.FromSeconds(1.35)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    /// <summary>
    /// Runs as an async void click handler; exceptions from the claim call are caught inside and
    /// shown in the status text.
    /// </summary>
    private async void ClaimWatchDrop(object sender, RoutedEventArgs e)
    {
        // Marking the click handled keeps it from reaching handlers further up the tree.
        e.Handled = true;
        if (_dropClaiming || _dropButton is null || Environment.TickCount64 >= _dropExpires || _watchClock is null || _playback is null ||
            DataContext is not MainViewModel main || !main.IsAuthenticated) return;
        // The claiming flag and the disabled button block a second submission during the await.
        // The flag also stops TickWatchDrop from expiring the coin mid-claim.
        _dropClaiming = true; _dropButton.IsEnabled = false;
        // Key, drop id and uid are captured before the await. If the session or drop changes
        // meanwhile, the result stops short of touching the new UI.
        var key = _watchKey; var dropId = _dropId; var uid = main.Profile.Uid;
        try
        {
            var result = await main.Portal.ClaimWatchDropDetailedAsync(dropId!, _watchClock.SessionId, _dropIndex, _playback.ItemId);
            // The daily limit is recorded even when the drop has gone stale, because the limit
            // belongs to the user and not to one drop.
            if (result.DailyLimitReached) _watchDailyLimit.MarkReached(uid, result.Day);
            if (_watchKey != key || _dropId != dropId) return;
            // Any answer from the server removes the coin, whether or not it was credited.
            _watchDrops.Children.Clear(); _dropButton = null;
            if (result.Claimed && result.Amount > 0) { PlaybackStatusText.Text = $"观影掉落 +{result.Amount:N0} 银元 · 已领取"; ShowPlayerFeedback($"+{result.Amount:N0} 银元"); }
            // This runs after the success text, so the daily-limit message replaces it when both
            // apply.
            if (result.DailyLimitReached) { PlaybackStatusText.Text = "今日已满额"; ShowPlayerFeedback("今日已满额"); }
            else if (!result.Claimed) { PlaybackStatusText.Text = "本次银元未领取，请稍后重试"; ShowPlayerFeedback("本次银元未领取"); }
            // Profile data is refreshed only when coins were actually credited.
            if (result.Claimed && result.Amount > 0) await main.RefreshAfterGameAsync();
        }
        catch (Exception exception)
        {
            // On failure the coin stays and its button is re-enabled, so the member can retry
            // until it expires. The finally block then clears _dropClaiming for that same drop.
            if (_watchKey == key && _dropId == dropId) { PlaybackStatusText.Text = "银元领取失败，可在过期前重试：" + exception.Message; if (_dropButton is not null) _dropButton.IsEnabled = true; }
        }
        finally { if (_watchKey == key && _dropId == dropId) _dropClaiming = false; }
    }

    private void ShowRoutesPopup(bool measureThroughput = false)
    {
        if (ExternalEmbyActive) { ShowExternalRoutes(); return; }
        if (_session is null) { LoginCard.Visibility = Visibility.Visible; return; }
        var session = _session;
        // routes is a list copied when the dialog opens; RenderRoutes and the test loop iterate
        // this copy.
        var routes = AvailableRoutes.ToList();
        // The token source is cancelled when the dialog closes early and disposed by the outer
        // finally once ShowDialog returns.
        var cancellation = new CancellationTokenSource();
        try { var complete = false; var popupToken = cancellation.Token;
        var content = new StackPanel { Margin = new Thickness(18) };
        Window dialog; TextBlock notice; StackPanel routeList; Button cloud; Button test = null!;
        Dictionary<EmbyRoute, TextBlock> titles; Dictionary<EmbyRoute, TextBlock> health; Dictionary<EmbyRoute, TextBlock> speed;
        Dictionary<EmbyRoute, double> delays; Dictionary<EmbyRoute, Border> rows; Dictionary<EmbyRoute, Button> deleteButtons;
        bool editing = false; bool switching = false; int renderGeneration = 0;
        // The owner is the player overlay when the player panel is visible, so the dialog sits
        // above the player. Sharing Resources lets FindResource styles resolve inside the dialog.
        dialog = new Window { Owner = PlayerPanel.IsVisible ? _playerOverlay ?? Window.GetWindow(this) : Window.GetWindow(this), Title = "播放线路", Width = 520, Height = 760, MinWidth = 400, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("AppBackground"), Foreground = (Brush)FindResource("PrimaryText"), Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Resources = Resources };
        // Closed fires before ShowDialog returns and sets complete, so closing the dialog cancels
        // popupToken and every operation still using it.
        dialog.Closed += (_, _) => { if (!complete) cancellation.Cancel(); };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var done = new Button { Content = "完成", Style = (Style)FindResource("FlatButton") }; done.Click += (_, _) => dialog.Close(); DockPanel.SetDock(done, Dock.Right); header.Children.Add(done);
        header.Children.Add(new TextBlock { Text = "播放线路", FontSize = 24, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(header);
        cloud = new Button { Content = "云端恢复与备份", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        cloud.Click += (_, _) => MessageBox.Show(dialog, "PortalService async-task 后端提供完整同步；客户端会校验 format 1、UTF-8、线路数量与域名，并用 If-Match 与 409 防浅并发。", "线路云同步与备份", MessageBoxButton.OK, MessageBoxImage.Information);
        content.Children.Add(cloud);
        content.Children.Add(new TextBlock { Text = "连接测试显示各线路状态与延迟；延迟最低的在线线路标为推荐。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 16) });
        titles = new(); health = new(); speed = new(); delays = new(); rows = new(); deleteButtons = new();
        notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
        routeList = new StackPanel(); content.Children.Add(routeList);
        var editor = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        var name = new TextBox { Margin = new Thickness(0, 0, 0, 8), ToolTip = "单条线路可自定义名称；批量添加使用域名命名" };
        System.Windows.Automation.AutomationProperties.SetName(name, "线路名称");
        editor.Children.Add(new TextBlock { Text = "线路名称", Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 6) });
        editor.Children.Add(name);
        editor.Children.Add(new TextBlock { Text = "域名地址；每行一条，支持批量粘贴", Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 4, 0, 6) });
        var addresses = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        System.Windows.Automation.AutomationProperties.SetName(addresses, "线路域名地址");
        editor.Children.Add(addresses);
        var add = new Button { Content = "添加线路", Style = (Style)FindResource("PrimaryButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), IsEnabled = false };
        editor.Children.Add(add);
        content.Children.Add(editor);
        bool testing = false;
        addresses.TextChanged += (_, _) => UpdateRouteActions();
        var toolRow = new WrapPanel(); test = new Button { Content = "测试线路", Margin = new Thickness(0, 0, 8, 0) };
        var throughput = new Button { Content = "测速当前播放线路", Margin = new Thickness(0, 0, 8, 0), IsEnabled = !_isLocalPlayback && _mediaRelay is not null && PlayerPanel.IsVisible };
        var close = new Button { Content = "完成" }; close.Click += (_, _) => dialog.Close();
        toolRow.Children.Add(test); toolRow.Children.Add(throughput); toolRow.Children.Add(close); content.Children.Add(toolRow);
        content.Children.Add(notice);
        content.Children.Add(new TextBlock { Text = "下载测速最多读取 32 MiB 或持续 10 秒，测速与播放共用带宽。", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = (Brush)FindResource("MutedText") });
        // Central gating for the dialog's controls. Editing, switching or testing disables add and
        // cloud. Testing does not block the address box. Local playback disables every route
        // change.
        void UpdateRouteActions() { var hasAddress = !string.IsNullOrWhiteSpace(addresses.Text); var allowed = !editing && !switching && !testing && !_isLocalPlayback; add.IsEnabled = allowed && hasAddress; addresses.IsEnabled = !editing && !switching && !_isLocalPlayback; test.IsEnabled = !testing && !switching && !_isLocalPlayback; cloud.IsEnabled = allowed; }
        void RenderRoutes()
        {
            // Only when the row count still matches routes, this captures each row's shown name,
            // detail, health, selection and delete state by index, so the rebuilt rows can keep
            // them.
            var preserved = ExternalEmbyActive && routeList.Children.Count == routes.Count ? routes.Select(route => (Route: route, Name: (titles[route].Inlines.FirstInline as Run)?.Text ?? route.Name, Detail: titles[route].Inlines.Skip(1).OfType<Run>().FirstOrDefault()?.Text ?? route.AddressWithoutScheme, Health: health[route].Text, Selected: rows[route].BorderBrush == (Brush)FindResource("Accent"), Enabled: deleteButtons[route].IsEnabled)).ToArray() : null;
            // All per-route maps are rebuilt together with the rows, so every handler below looks
            // up controls from the current render.
            routeList.Children.Clear(); titles.Clear(); health.Clear(); speed.Clear(); delays.Clear(); rows.Clear(); deleteButtons.Clear();
            for (var index = 0; index < routes.Count; index++)
            {
                var route = routes[index];
                // The recommended route is the one with the lowest non-negative delay among
                // AvailableRoutes. Negative delays mark failed or disabled routes.
                var best = AvailableRoutes.Where(r => delays.TryGetValue(r, out var value) && value >= 0).MinBy(r => delays[r]) == route;
                var row = new Border { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(10), Cursor = Cursors.Hand, CornerRadius = new CornerRadius(8), Background = (Brush)FindResource("SurfaceAlt"), BorderBrush = route == _session?.Route ? (Brush)FindResource("Accent") : (Brush)FindResource("Divider"), BorderThickness = new Thickness(route == _session?.Route ? 1 : 0.5) };
                if (preserved is { } saved)
                {
                    var visual = saved[index];
                    row.BorderBrush = visual.Selected ? (Brush)FindResource("Accent") : (Brush)FindResource("Divider");
                    row.BorderThickness = new Thickness(visual.Selected ? 1 : 0.5);
                }
                var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The radio only shows which route is current; selection happens through the row's
                // mouse handlers.
                var radio = new RadioButton { IsChecked = route == _session?.Route, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
                var stack = new StackPanel();
                var title = new TextBlock(); if (preserved is { } titleSource) { title.Text = titleSource[index].Name; title.Inlines.Add(new Run("  " + titleSource[index].Detail) { FontSize = 11, Foreground = (Brush)FindResource("MutedText") }); } else { title.Text = route.Name; title.Inlines.Add(new Run("  " + route.AddressWithoutScheme) { FontSize = 11, Foreground = (Brush)FindResource("MutedText") }); }
                if (best) title.Inlines.Add(new Run("  推荐") { Foreground = (Brush)FindResource("Accent"), FontSize = 11 });
                stack.Children.Add(title);
                var healthText = new TextBlock { Text = preserved?[index].Health ?? "未测试", FontSize = 11, Foreground = (Brush)FindResource("MutedText") }; stack.Children.Add(healthText); titles[route] = title; health[route] = healthText;
                var speedText = new TextBlock { FontSize = 11, Foreground = (Brush)FindResource("MutedText") }; stack.Children.Add(speedText); speed[route] = speedText;
                Grid.SetColumn(radio, 0); Grid.SetColumn(stack, 1);
                var copy = new Button { Content = "复制", Style = (Style)FindResource("FlatButton"), Margin = new Thickness(0, 0, 4, 0), Tag = route, ToolTip = $"复制 {route.Name}", IsEnabled = !switching }; Grid.SetColumn(copy, 2);
                var deleting = false;
                bool confirmDelete = false;
                // Delete is enabled only with more than one route, never for the current route,
                // and not while switching, during local playback, or when the preserved state had
                // it off.
                var delete = new Button { Content = "删除", Style = (Style)FindResource("FlatButton"), Tag = route, ToolTip = $"删除 {route.Name}", IsEnabled = routes.Count > 1 && route != _session?.Route && !switching && !_isLocalPlayback && preserved?[index].Enabled != false }; Grid.SetColumn(delete, 3);
                deleteButtons[route] = delete;
                grid.Children.Add(radio); grid.Children.Add(stack); grid.Children.Add(copy); grid.Children.Add(delete); row.Child = grid; routeList.Children.Add(row); rows[route] = row;
                var pointerDown = false;
                // Presses inside a button or text box are ignored, so copy and delete clicks never
                // select the row. Capturing the mouse makes MouseUp arrive here even if the
                // pointer is released elsewhere.
                row.MouseDown += (_, e) => {
                    if (switching || e.OriginalSource is Visual source && (FindAncestor<Button>(source) is not null || FindAncestor<TextBox>(source) is not null))
                        return;
                    pointerDown = true;
                    row.CaptureMouse();
                    e.Handled = true;
                };
                row.MouseUp += async (_, e) => {
                    if (!pointerDown)
                        return;
                    pointerDown = false;
                    row.ReleaseMouseCapture();
                    // The IsMouseOver check means a press that drags off the row and is released
                    // outside selects nothing.
                    if (switching || !row.IsMouseOver)
                        return;
                    // switching blocks further selections and tests. Bumping renderGeneration
                    // makes a running test stop writing health text into these rows.
                    switching = true;
                    renderGeneration++;
                    UpdateRouteActions();
                    // Selection gets its own 25-second limit on top of popupToken, and the lambda
                    // checks it before starting.
                    using var selectionStop = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                    await AdvanceAsync(async token => { selectionStop.Token.ThrowIfCancellationRequested(); await SelectRouteAsync(session, route, token, selectionStop.Token); }, popupToken);
                    // If the dialog was closed meanwhile, flags and rows are left alone.
                    if (popupToken.IsCancellationRequested)
                        return;
                    switching = false;
                    UpdateRouteActions();
                    if (dialog.IsVisible) RenderRoutes();
                };
                // If a route named as this route's copy (name plus " 副本") already exists, the new
                // discriminator is the largest non-null one, the source's included, plus one;
                // otherwise it reuses the source's. Example: discriminators 1 and 3 with an
                // existing copy give 4.
                copy.Click += async (_, e) => { e.Handled = true; await AdvanceAsync(async token => { await _emby.CopyRouteAsync(session, (EmbyRoute)copy.Tag!, routes.Any(existing => existing.Name == ((EmbyRoute)copy.Tag!).Name + " 副本") ? routes.Select(item => item.Discriminator).Prepend(((EmbyRoute)copy.Tag!).Discriminator).Where(item => item is not null).Max()! + 1 : ((EmbyRoute)copy.Tag!).Discriminator, token); }, popupToken); if (dialog.IsVisible) RenderRoutes(); };
                // Delete takes two clicks: the first only switches the caption to confirm. The
                // deleting flag stops MouseLeave from clearing the speed and notice text once
                // removal has begun.
                delete.Click += async (_, e) => { if (!confirmDelete) { confirmDelete = true; delete.Content = "确认删除"; return; } e.Handled = true; deleting = true; var target = (EmbyRoute)delete.Tag!; await AdvanceAsync(async token => { await _emby.DeleteRouteAsync(session, target, token); }, popupToken); if (popupToken.IsCancellationRequested) return; if (dialog.IsVisible) RenderRoutes(); };
                // Leaving the row resets an unconfirmed delete, and ends a press that wandered off
                // without selecting anything.
                row.MouseLeave += (_, _) => { if (routes.Count > 1 && route != _session?.Route && !switching && !_isLocalPlayback) { confirmDelete = false; delete.Content = "删除"; } if (pointerDown) { pointerDown = false; row.ReleaseMouseCapture(); return; } if (deleting) return; speed[route].Text = ""; notice.Text = "连接：未测试  |  速度：未测试"; };
            }
        }
        // The address box is cleared once AdvanceAsync returns, and the rows are then rebuilt.
        add.Click += async (_, _) => { await AdvanceAsync(async token => await AddRouteAsync(session, name.Text, addresses.Text, token), popupToken); addresses.Text = string.Empty; if (dialog.IsVisible) RenderRoutes(); };
        UpdateRouteActions();
        test.Click += async (_, _) =>
        {
            if (testing) return;
            // The generation captured here goes stale when a selection or another test bumps it.
            // Later probe results then update delays but no longer touch the row text.
            testing = true; UpdateRouteActions(); renderGeneration++;
            var generation = renderGeneration;
            notice.Text = "正在连接测试…";
            try
            {
                foreach (var route in routes)
                {
                    // Disabled routes are not probed. Their delay of -1 keeps them out of the
                    // recommendation.
                    if (route.Disabled) { delays[route] = -1; if (health.TryGetValue(route, out var disabledText)) disabledText.Text = "已禁用的线路，无需测试"; continue; }
                    // Each probe is linked to popupToken and capped at 10 s. Closing the dialog
                    // ends the whole loop through the OperationCanceledException caught below.
                    using var routeCancellation = CancellationTokenSource.CreateLinkedTokenSource(popupToken);
                    routeCancellation.CancelAfter(10000);
                    var outcome = await RouteConnectivity.ProbeAsync(route, session.Active.AccessToken, routeCancellation.Token);
                    delays[route] = outcome.Delay ?? -1;
                    if (generation != renderGeneration || switching || !health.TryGetValue(route, out var healthText)) continue;
                    // The current route shows a playback status instead of the probe result.
                    healthText.Text = route == _session?.Route ? _isLocalPlayback ? "当前线路" : "当前线路 · 播放验证中" : outcome.DisplayText;
                }
            }
            catch (OperationCanceledException) { }
            finally { testing = false; UpdateRouteActions(); }
        };
        // The label belongs to the current session's route, falling back to the session captured
        // when the dialog opened. The button is re-enabled only if the dialog is still open.
        throughput.Click += async (_, _) => { throughput.IsEnabled = false; speed[(_session ?? session).Route].Text = "1.0 秒测试中"; await RunSerialAsync(async token => { await EnsureMediaRelayAsync(popupToken); await RelayThroughputAsync(); }, popupToken); if (!popupToken.IsCancellationRequested) throughput.IsEnabled = true; };
        // Rows are built once the dialog has loaded; with measureThroughput the throughput click
        // is raised right after.
        dialog.Loaded += (_, _) => { RenderRoutes(); if (measureThroughput) throughput.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
        // _playerMenuOpen stays true for the dialog's lifetime, and the finally block restores it
        // even if ShowDialog throws.
        _playerMenuOpen = true;
        try { dialog.ShowDialog(); } finally { complete = true; _playerMenuOpen = false; }
        } finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// Returns 0 when MediaList has no ScrollViewer in its visual tree.
    /// </summary>
    private double MediaScrollOffset() => FindMediaScroll(MediaList)?.VerticalOffset ?? 0;

    /// <summary>
    /// Searches depth-first, the root included, and returns the first ScrollViewer found, or null
    /// when the tree has none yet.
    /// </summary>
    private static ScrollViewer? FindMediaScroll(DependencyObject root)
    {
        if (root is ScrollViewer scroll) return scroll;
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            if (FindMediaScroll(System.Windows.Media.VisualTreeHelper.GetChild(root, index)) is { } result) return result;
        return null;
    }

    private void SaveBrowserPosition()
    {
        // Both offsets are stored under the current location so RestoreBrowserPosition can bring
        // them back.
        _scrollPositions[_scrollLocation] = BrowserScroll.VerticalOffset;
        _gridScrollPositions[_scrollLocation] = MediaScrollOffset();
    }

    private void RestoreBrowserPosition()
    {
        // Runs at Loaded priority, after pending layout, so the offsets apply to rebuilt content.
        // An unknown location scrolls to 0.
        Dispatcher.InvokeAsync(() =>
        {
            BrowserScroll.ScrollToVerticalOffset(_scrollPositions.GetValueOrDefault(_scrollLocation));
            FindMediaScroll(MediaList)?.ScrollToVerticalOffset(_gridScrollPositions.GetValueOrDefault(_scrollLocation));
        }, DispatcherPriority.Loaded);
    }

    private void ChangeBrowseLocation(string location)
    {
        // Returning on the same location skips the save, and the location itself is not changed;
        // restoring is left to the caller.
        if (location == _scrollLocation) return;
        SaveBrowserPosition();
        _scrollLocation = location;
    }
}
