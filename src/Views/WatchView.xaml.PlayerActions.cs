/*
 * Runs the player's picture-in-picture mode and its controls. MiniPlayer_Click opens a topmost
 * window, moves the native video into that window's surface and adds a control bar to the player
 * overlay, and RestorePictureInPicture moves the video back and removes all of it.
 * UpdatePipControls copies each player snapshot into that bar. The _pipSeeking and _seeking flags
 * stop snapshots from moving a slider the user is changing and send a single seek when the drag or
 * key press ends. The remaining methods handle speed, the sleep timer, busy and error state,
 * next-episode availability, a diagnostics dialog, and a self-check that saves its results to a
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DiscUtils;
using DiscUtils.Udf;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>
    /// Builds the bar from a DockPanel row and a full-width timeline below it. The row has
    /// play/pause on the left, next and return docked right, and the time text filling the rest.
    /// The icon, next button, time text and timeline are kept in fields so UpdatePipControls can
    /// refresh them.
    /// </summary>
    private StackPanel CreatePipControls()
    {
        // Buttons are not focusable, so clicking one leaves keyboard focus where it was.
        Button Button(UIElement content, Action action)
        {
            var button = new Button { Content = content, Style = (Style)FindResource("FlatButton"), Padding = new(8), MinWidth = 34, MinHeight = 34, Focusable = false };
            button.Click += (_, _) => action();
            return button;
        }
        var bar = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(230, 0, 0, 0), 90), Margin = new(0) };
        bar.Orientation = Orientation.Vertical;
        var top = new DockPanel { Margin = new(10, 14, 10, 6) };
        _pipPlayIcon = new Controls.AppIcon { Kind = "pause", Foreground = Brushes.White, Width = 18, Height = 18 };
        // Errors are written to the status text so they are not raised from the async void lambda.
        var playPause = Button(_pipPlayIcon, async () =>
        {
            try { await _videoHost.TogglePauseAsync(); }
            catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
        });
        playPause.ToolTip = "播放/暂停（空格）";
        DockPanel.SetDock(playPause, Dock.Left);
        top.Children.Add(playPause);
        // Next reuses the main view's handler. Its enabled state is copied from NextEpisodeButton
        // on every snapshot.
        _pipNext = Button(new Controls.AppIcon { Kind = "next", Foreground = Brushes.White, Width = 18, Height = 18 }, () => Next_Click(this, new()));
        _pipNext.ToolTip = "下一集";
        DockPanel.SetDock(_pipNext, Dock.Right);
        top.Children.Add(_pipNext);
        // Return restores playback into the main view and activates the main window, rather than
        // only closing the mini window.
        var home = Button(new TextBlock { Text = "返回", Foreground = Brushes.White, FontSize = 12 }, () => RestorePictureInPicture(true));
        DockPanel.SetDock(home, Dock.Right);
        top.Children.Add(home);
        _pipTime = new TextBlock { Foreground = Brushes.White, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0) };
        top.Children.Add(_pipTime);
        // The range starts at 0 to 1 and is resized to the media duration by UpdatePipControls.
        // IsMoveToPointEnabled jumps the thumb to the clicked point.
        _pipTimeline = new Slider { Minimum = 0, Maximum = 1, Margin = new(16, 0, 16, 12), Focusable = false, IsMoveToPointEnabled = true };
        // Pressing the slider sets _pipSeeking so snapshots stop moving the thumb, and releasing
        // it sends the seek.
        _pipTimeline.PreviewMouseLeftButtonDown += (_, _) => _pipSeeking = true;
        _pipTimeline.PreviewMouseLeftButtonUp += async (_, _) => await SeekPipAsync();
        // Covers a drag that ends without a normal release on the slider. Because SeekPipAsync
        // clears the flag, only one seek is sent when both events fire.
        _pipTimeline.LostMouseCapture += async (_, _) => { if (_pipSeeking) await SeekPipAsync(); };
        bar.Children.Add(top);
        bar.Children.Add(_pipTimeline);
        return bar;
    }

    /// <summary>
    /// The flag is cleared before the await, so a second caller returns early. The value is the
    /// playback position, because the slider's Maximum tracks the duration.
    /// </summary>
    private async Task SeekPipAsync()
    {
        if (!_pipSeeking || _pipTimeline is null) return;
        _pipSeeking = false;
        try { await _videoHost.SeekAsync(_pipTimeline.Value, true); }
        catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
    }

    private void UpdatePipControls(MpvSnapshot snapshot)
    {
        if (_pipWindow is null || _pipTimeline is null) return;
        // The range and value are left alone during a drag so the thumb is not pulled back under
        // the pointer.
        if (!_pipSeeking)
        {
            // Maximum has a floor of 1 so an unknown or zero duration still gives a valid range.
            // For example, duration 0 and time 3 give Maximum 1 and Value 1.
            _pipTimeline.Maximum = Math.Max(1, snapshot.Duration);
            _pipTimeline.Value = Math.Clamp(snapshot.Time, 0, _pipTimeline.Maximum);
        }
        if (_pipTime is not null) _pipTime.Text = EmbyItem.FormatTime(snapshot.Time) + " / " + EmbyItem.FormatTime(snapshot.Duration);
        // The icon shows what a click would do: play while paused, pause while playing.
        if (_pipPlayIcon is not null) _pipPlayIcon.Kind = snapshot.Paused ? "play" : "pause";
        if (_pipNext is not null) _pipNext.IsEnabled = NextEpisodeButton.IsEnabled;
        _pipWindow.Title = "OBVIREL 画中画 · " + NowPlayingText.Text;
    }

    /// <summary>
    /// True when PiP is shown and not minimized, or when both this view and its player panel are
    /// visible. &amp;&amp; binds tighter than ||.
    /// </summary>
    private bool PlayerSurfaceVisible =>
        _pipWindow is { IsVisible: true, WindowState: not WindowState.Minimized } ||
        IsVisible && PlayerPanel.IsVisible;

    /// <summary>
    /// Clicking again while PiP is open restores it. Otherwise it needs a ready player and a
    /// hosting window, and it leaves fullscreen first.
    /// </summary>
    private void MiniPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (_pipWindow is not null)
        {
            RestorePictureInPicture(true);
            return;
        }
        if (!_videoHost.IsReady) return;
        if (_playerFullscreen) Fullscreen_Click(sender, e);
        if (Window.GetWindow(this) is null) return;
        // The controls go into the overlay's Grid, so _playerOverlay must already exist with a
        // Grid as its content.
        _pipControls = CreatePipControls();
        ((Grid)_playerOverlay!.Content).Children.Add(_pipControls);
        _pipSurface = new Grid();
        // The window opens near the bottom-right of the work area, offset by its size plus 24
        // (640+24, 420+24) and clamped at 0. The merged resources let this view's styles resolve
        // inside the new window.
        var pip = new Window
        {
            Title = "OBVIREL 画中画 · " + NowPlayingText.Text,
            Width = 640,
            Height = 420,
            MinWidth = 320,
            MinHeight = 230,
            Topmost = true,
            Content = _pipSurface,
            Background = Brushes.Black,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Math.Max(0, SystemParameters.WorkArea.Right - 664),
            Top = Math.Max(0, SystemParameters.WorkArea.Bottom - 444),
            Resources = new ResourceDictionary { MergedDictionaries = { this.Resources } }
        };
        AppAppearance.InstallDark(pip);
        _pipWindow = pip;
        // Activation marks playback as foreground, which can start recovery through
        // SetPlaybackForeground.
        pip.Activated += (_, _) => SetPlaybackForeground(true);
        // The view's key handler is reused so shortcuts still work while PiP has focus.
        pip.PreviewKeyDown += WatchRoot_PreviewKeyDown;
        // The overlay holding the PiP controls is repositioned whenever the window moves, resizes
        // or changes state.
        pip.LocationChanged += (_, _) => PositionPlayerOverlay();
        pip.SizeChanged += (_, _) => PositionPlayerOverlay();
        pip.StateChanged += (_, _) => PositionPlayerOverlay();
        // A user close is cancelled and turned into a deferred restore, because WPF does not allow
        // Close while a window is closing. _closingPip lets the restore's own pip.Close() go
        // through.
        pip.Closing += (_, args) =>
        {
            if (_closingPip) return;
            args.Cancel = true;
            Dispatcher.BeginInvoke(new Action(() => RestorePictureInPicture(true)));
        };
        try
        {
            // The steps run in this order: show the window, move the video host into its surface,
            // then switch the main view to browsing with the player chrome hidden.
            pip.Show();
            _videoHost.MoveTo(_pipSurface);
            PlayerPanel.Visibility = Visibility.Collapsed;
            BrowserPanel.Visibility = Visibility.Visible;
            DetailPanel.Visibility = Visibility.Collapsed;
            PlayerHeader.Visibility = PlayerTransport.Visibility = Visibility.Collapsed;
            PositionPlayerOverlay();
        }
        catch (Exception ex)
        {
            // A failure is rolled back through the normal restore path, which works because
            // _pipWindow is already set.
            RestorePictureInPicture(true);
            PlaybackStatusText.Text = "画中画启动失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Reverses MiniPlayer_Click. _closingPip blocks re-entry from the Closing handler and is reset
    /// in finally even if a step throws. Fields are cleared before pip.Close(), so
    /// PositionPlayerOverlay and the Closing handler already see PiP as gone.
    /// </summary>
    private void RestorePictureInPicture(bool activate = true)
    {
        Window? pip = _pipWindow;
        if (pip is null || _closingPip) return;
        _closingPip = true;
        try
        {
            if (activate && DataContext is MainViewModel viewModel) viewModel.NavigateCommand.Execute("Watch");
            PlayerPanel.Visibility = Visibility.Visible;
            BrowserPanel.Visibility = DetailPanel.Visibility = Visibility.Collapsed;
            // The video moves back to the main container before the mini window closes, so it
            // always has a host.
            _videoHost.MoveTo(VideoContainer);
            _playerOverlay?.Hide();
            if (_pipControls is not null) ((Grid)_playerOverlay!.Content).Children.Remove(_pipControls);
            _pipControls = null;
            _pipWindow = null;
            _pipSurface = null;
            PositionPlayerOverlay();
            pip.Close();
            RevealPlayerControls();
            if (activate) Window.GetWindow(this)?.Activate();
        }
        finally { _closingPip = false; }
    }

    /// <summary>
    /// Does nothing when PiP is not open.
    /// </summary>
    private void TogglePipControls()
    {
        if (_pipControls is not null)
            _pipControls.Visibility = _pipControls.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private static bool IsTimelineKey(Key key) =>
        key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Right;

    /// <summary>
    /// Key down only marks a seek as in progress. The actual seek is sent once, on key up, using
    /// the slider's final value.
    /// </summary>
    private void Timeline_KeyDown(object sender, KeyEventArgs e)
    {
        if (IsTimelineKey(e.Key)) _seeking = true;
    }

    private async void Timeline_KeyUp(object sender, KeyEventArgs e)
    {
        // Ignores a key up that did not start a seek, or any key that does not move the slider.
        if (!_seeking || !IsTimelineKey(e.Key)) return;
        _seeking = false;
        try { await _videoHost.SeekAsync(PositionSlider.Value, true); }
        catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
    }

    /// <summary>
    /// A non-finite rate resets to 1, and any other rate is clamped to 0.25–4, so 5 becomes 4. The
    /// label format gives "1.25×" or "2×".
    /// </summary>
    private async Task ApplyPlaybackRateAsync()
    {
        if (!double.IsFinite(_rate)) _rate = 1;
        _rate = Math.Clamp(_rate, .25, 4);
        await _videoHost.SetPropertyAsync("speed", _rate);
        SpeedLabel.Text = $"{_rate:0.##}×";
    }

    /// <summary>
    /// For local playback, Episodes needs more than one queued file and Next needs a following
    /// item. Otherwise both depend on Episode items, and Next also needs a valid index with an
    /// entry after it.
    /// </summary>
    private void UpdatePlayerActions()
    {
        EpisodesButton.IsEnabled = _isLocalPlayback ? _localQueue.Count > 1
            : _embyQueue.Any(item => item.Type == "Episode");
        NextEpisodeButton.IsEnabled = _isLocalPlayback ? _localIndex + 1 < _localQueue.Count
            : _playingEmbyItem?.Type == "Episode" && _embyIndex >= 0 && _embyIndex + 1 < _embyQueue.Count;
        NextLabel.Text = _isLocalPlayback ? "下一个" : "下一集";
    }

    /// <summary>
    /// Meant to be polled. It acts once, when the deadline has passed, and clears the deadline
    /// before pausing so later calls return early.
    /// </summary>
    private async Task CheckSleepTimerAsync()
    {
        if (_sleepDeadline is not { } deadline || DateTime.UtcNow < deadline) return;
        _sleepDeadline = null;
        await _videoHost.SetPropertyAsync("pause", true);
        SleepLabel.Text = "定时";
    }

    /// <summary>
    /// Busy shows the panel and spinner. An error shows the panel without the spinner and its
    /// message as the text. Either one disables play/pause and both timelines, so busy=false with
    /// error "x" still leaves them disabled.
    /// </summary>
    private void SetPlayerBusy(bool busy, string? error = null)
    {
        PlayerBusyPanel.Visibility = busy || error is not null ? Visibility.Visible : Visibility.Collapsed;
        PlayerBusyProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        PlayerBusyText.Text = error ?? "正在准备播放…";
        PlayPauseButton.IsEnabled = !busy && error is null;
        if (_pipTimeline is not null) _pipTimeline.IsEnabled = !busy && error is null;
        PositionSlider.IsEnabled = !busy && error is null;
    }

    /// <summary>
    /// Shows current diagnostics read-only in a modal dialog owned by the overlay when one exists.
    /// _playerMenuOpen is held while the dialog is open and reset in finally, after which the
    /// controls are revealed again.
    /// </summary>
    private async void PlayerDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string diagnostics = await _videoHost.GetDiagnosticsAsync();
            string text = NowPlayingText.Text + "\n\n" + diagnostics;
            var panel = new DockPanel();
            var save = new Button { Content = "保存播放诊断…", Margin = new(16, 8, 16, 12), Style = (Style)FindResource("PlayerTool") };
            DockPanel.SetDock(save, Dock.Bottom);
            panel.Children.Add(save);
            panel.Children.Add(new TextBox
            {
                Text = text,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new("Consolas"),
                Background = Brushes.Black,
                Foreground = Brushes.White,
                BorderThickness = new(0),
                Margin = new(16),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            var dialog = new Window
            {
                Owner = _playerOverlay ?? Window.GetWindow(this),
                Title = "媒体信息",
                Width = 580,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.Black,
                Foreground = Brushes.White,
                Content = panel
            };
            // Saving fetches fresh diagnostics instead of reusing the shown text, and puts the
            // local timestamp and title in front of them.
            save.Click += async (_, _) =>
            {
                var picker = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "ObviRel-播放诊断.txt",
                    Filter = "文本文件|*.txt"
                };
                // ShowDialog returns a nullable bool, so a cancel or a closed picker returns here.
                if (picker.ShowDialog(dialog) != true) return;
                string stamp = DateTimeOffset.Now.ToString();
                string title = NowPlayingText.Text;
                try
                {
                    string current = await _videoHost.GetDiagnosticsAsync();
                    await File.WriteAllTextAsync(
                        picker.FileName,
                        stamp + "\n" + title + "\n\n" + current);
                }
                catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
            };
            _playerMenuOpen = true;
            try { dialog.ShowDialog(); }
            finally
            {
                _playerMenuOpen = false;
                RevealPlayerControls();
            }
        }
        catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
    }

    /// <summary>
    /// Self-check that queues the same sample twice, then checks resume, control stability, PiP
    /// keys, slider, next and restore. It also checks that the native instance identity never
    /// changes, and saves a screenshot and player.json into the folder. Fixed delays give the
    /// native player time to advance.
    /// </summary>
    internal async Task InspectPlayerPolishAsync(string folder)
    {
        string sample = @"\\Mac\Home\Downloads\obvirel\PelleNor\tools\fixtures\sample.mp4";
        await OpenMediaFilesAsync([sample, sample]);
        Require(_videoHost.IsReady, "Native player unavailable");
        await _videoHost.SetPropertyAsync("pause", true);
        // Playback starts at 2 seconds while unpaused. After 1.4 seconds the position must be past
        // 2.2.
        await _videoHost.PlayAsync(sample, 2);
        await Task.Delay(1400);
        MpvSnapshot resumed = _videoHost.ReadSnapshot();
        Require(!resumed.Paused && resumed.Time > 2.2, "Resume did not advance without user seek");

        App.IsOfflineChatInspection = false;
        // The flag is cleared only while the controls are revealed five times and is restored in
        // finally. Afterwards the header and transport must be fully opaque with no animation
        // running.
        try { for (int index = 0; index < 5; index++) RevealPlayerControls(); }
        finally { App.IsOfflineChatInspection = true; }
        Require(PlayerHeader.Opacity == 1 && PlayerTransport.Opacity == 1 && !PlayerTransport.HasAnimatedProperties, "Controls restarted opacity animation");

        var identity = _videoHost.InstanceIdentity;
        MiniPlayer_Click(this, new());
        await Task.Delay(1000);
        Require(_pipWindow?.IsVisible == true && _pipTimeline is not null, "PiP timeline missing");
        await HandlePlayerShortcutAsync(Key.Space);
        Require(_videoHost.ReadSnapshot().Paused, "PiP Space did not pause");
        Require(!IsActiveWatchFrame(_videoHost.ReadSnapshot(), true), "Paused PiP eligible for watch time");
        await HandlePlayerShortcutAsync(Key.Space);
        Require(!_videoHost.ReadSnapshot().Paused, "PiP Space did not resume");
        double before = _videoHost.ReadSnapshot().Time;
        await HandlePlayerShortcutAsync(Key.Right);
        double forward = _videoHost.ReadSnapshot().Time;
        await HandlePlayerShortcutAsync(Key.Left);
        // Right and then Left must each move the position by more than 8 seconds.
        Require(forward > before + 8 && _videoHost.ReadSnapshot().Time < forward - 8, "PiP seek keys failed");
        // Simulates a slider drag to 5. Half a second later the position must be between 4.8 and
        // 7.
        _pipSeeking = true;
        _pipTimeline!.Value = 5;
        await SeekPipAsync();
        await Task.Delay(500);
        Require(_videoHost.ReadSnapshot().Time is > 4.8 and < 7, "PiP slider seek failed");
        // Hiding this view and activating PiP checks that a visible foreground PiP on its own
        // still counts as watching.
        Visibility = Visibility.Collapsed;
        _pipWindow!.Activate();
        await Task.Delay(800);
        bool pipEligible = IsActiveWatchFrame(_videoHost.ReadSnapshot(), true);
        Require(pipEligible, "Visible foreground PiP excluded from watch eligibility");
        PlayerPolishPreview.Save((FrameworkElement)_playerOverlay!.Content, Path.Combine(folder, "pip-controls.png"));
        // Next while in PiP must advance the local index to 1 and keep both the PiP window and the
        // native instance.
        Next_Click(this, new());
        await Task.Delay(2000);
        Require(_localIndex == 1 && _pipWindow is not null && identity == _videoHost.InstanceIdentity, "Next episode lost PiP or native instance");
        Visibility = Visibility.Visible;
        RestorePictureInPicture(true);
        await Task.Delay(300);
        Require(_pipWindow is null && identity == _videoHost.InstanceIdentity, "PiP restore changed native instance");
        // resumeTime and pipForegroundEligible are measured values, and the other fields are
        // fixed.
        File.WriteAllText(
            Path.Combine(folder, "player.json"),
            JsonSerializer.Serialize(new { passed = true, resumeTime = resumed.Time, autoplayWithoutUserSeek = true, stableControls = true, pipKeyboard = true, pipSlider = true, pipNext = true, pipForegroundEligible = pipEligible, pausedPipExcluded = true, sameNativeInstance = true, rewardClaimsSubmitted = 0 }));
    }
}
