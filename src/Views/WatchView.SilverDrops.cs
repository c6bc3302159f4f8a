/*
 * Runs the coin-reward loop for remote playback. A dispatcher timer reads an mpv snapshot and
 * TickWatchDrop decides whether that frame counts as active watching. It feeds the elapsed time to
 * a WatchSilverDropClock, which returns a schedule index when a coin is due. ShowWatchDrop then
 * drops a coin button onto the _watchDrops canvas, and ClaimWatchDrop submits it to the portal;
 * _watchKey, _dropId and _dropClaiming keep a late claim result away from a newer session or drop.
 * The same class writes JSON diagnostics under local app data, and saves and restores browser
 * scroll offsets per location. Its first route dialog waits, left out, in WatchView.Routes.Excluded.cs.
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
