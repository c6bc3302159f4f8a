/*
 * Left out of the build (src/PelleNor.csproj "Excluded", README): the first-commit player menu
 * handler of WatchView.PlayerOptions.cs, SourceButton_Click, whose entries call the actions inline and
 * whose Opened / Closed handlers drive the player's auto-hide. It calls members no piece holds:
 * the auto-hide timers and cursor hider (StopControlsHideTimer, ResetControlsTimer,
 * RestartStaleCursorHider, HidePlayerCursor, IsPlaybackRunning, _popupJustOpened), HideControlsNow,
 * OpenChoiceAsync, PlayEmbyVariantAsync, ShowMoreAsync, LoadEpisodePageAsync, RebuildLocalWindow
 * and SleepButton. The built handler is PlayerMenu_Click (WatchView.PlayerOptions.cs) with the action
 * factories of WatchView.MenuActions.cs, whose PlayerMenu_Closed now does what this Closed did without
 * timers: only the active menu reacts, and once the pointer has left the view the controls hide
 * at once. Only here stay the cursor hiding and the timers stopped on
 * opening and restarted while playing: the player has no auto-hide timers or cursor hider at all
 * (its controls hide on a click on the surface), so they would be a new subsystem.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
   private async void SourceButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Button and the video host is ready; the "route" tag
        // opens the routes popup instead of a menu.
        if (sender is not Button button || !_videoHost.IsReady)
            return;

        if (button.Tag as string == "route")
        {
            ShowRoutesPopup(false);
            return;
        }

        RevealPlayerControls();
        // Closes any menu that is already open, so only one player menu shows at a time.
        _activePlayerMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = PlacementMode.Top,
            Background = new SolidColorBrush(Color.FromRgb(24, 24, 24)),
            Foreground = Brushes.White,
            BorderBrush = Brushes.DimGray,
            MaxHeight = 420,
            MinWidth = 210
        };
        // The popup sits outside the view's visual tree, so the view's resources are merged in to
        // let it resolve the same styles before the dark look and the ContextMenu style are
        // applied.
        menu.Resources = new ResourceDictionary { MergedDictionaries = { Resources } };
        AppAppearance.InstallDark(menu);
        menu.Style = (Style)FindResource(typeof(ContextMenu));
        menu.Opened += (_, _) => { StopControlsHideTimer(); _popupJustOpened = true; };
        menu.Closed += (_, _) =>
        {
            // Only the menu recorded as active reacts when it closes.
            if (!ReferenceEquals(_activePlayerMenu, menu))
                return;
            // If the pointer has left the view, the controls and cursor hide at once; if it is
            // still over the view and playback is running, the hide timers restart; if playback is
            // paused, the controls stay visible.
            if (IsMouseDirectlyOver == false)
            {
                HideControlsNow();
                HidePlayerCursor();
            }
            else if (IsPlaybackRunning)
            {
                ResetControlsTimer();
                RestartStaleCursorHider();
            }
        };

        // Every await below is inside this try, so any failure goes to the status text and the
        // menu is not opened.
        try
        {
            switch (button.Tag as string)
            {
                case "route":
                    AddRouteEntries(menu);
                    break;
                case "source":
                    foreach (var source in _sourceChoices)
                    {
                        // With several servers enabled, each label gets a prefix: the playing
                        // item's ServerLabel, or a fixed label when that is null or empty.
                        string label = MultiEmbyEnabled
                            ? $"{(_playingEmbyItem?.ServerLabel is { Length: > 0 } sourceServer ? sourceServer : "ObviRel")} · {source.Name}"
                            : source.Name;
                        // An entry is checked only when the item id, the media source id of the
                        // current variant and availability all match; unavailable sources are
                        // added disabled.
                        AddMenuItem(menu, label, async () =>
                        {
                            await OpenChoiceAsync(source);
                        }, source.Item.Id == _playingEmbyItem?.Id
                           && source.MediaSourceId == _playback?.Variant.MediaSourceId
                           && source.IsAvailable, source.IsAvailable);
                    }
                    // The `is var` patterns capture the current item and playback, so the later
                    // check can tell whether playback changed during the await.
                    if (MultiEmbyEnabled && _playingEmbyItem is var item && item is not null
                        && _playback is var current && current is not null)
                    {
                        // Looking up other servers may take at most 10 seconds; cancellation from
                        // this timeout is swallowed, so the menu still opens with the local
                        // sources. Other errors reach the outer catch.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        try
                        {
                            var others = await ReadOtherPlaybackSourcesAsync(item, timeout.Token);
                            // If playback changed while waiting, the results belong to the old
                            // item and are dropped.
                            if (ReferenceEquals(_playback, current))
                                foreach (var (otherItem, variant) in others)
                                    AddMenuItem(menu, $"{otherItem.ServerLabel} · {variant.Name}",
                                        async () => await PlayEmbyVariantAsync(otherItem, variant));
                        }
                        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                        {
                        }
                    }
                    if (_isLocalPlayback)
                        AddMenuItem(menu, "本地原始文件", () => Task.CompletedTask, true, true);
                    break;
                case "audio":
                case "sub":
                    // Tracks are re-read first, so the menu shows the player's current list.
                    await RefreshTracksAsync();
                    bool subtitle = (string)button.Tag == "sub";
                    foreach (var track in subtitle ? _subtitleTracks : _audioTracks)
                    {
                        var selected = subtitle ? SubtitleTrackPicker.SelectedItem as MpvTrack : AudioTrackPicker.SelectedItem as MpvTrack;
                        AddMenuItem(menu, track.DisplayName, async () =>
                        {
                            // The player switches track first, and the picker is updated after
                            // that.
                            if (subtitle) await _videoHost.SetSubtitleTrackAsync(track.Id);
                            else await _videoHost.SetAudioTrackAsync(track.Id);
                            if (subtitle) SubtitleTrackPicker.SelectedItem = track;
                            else AudioTrackPicker.SelectedItem = track;
                        }, selected?.Id == track.Id);
                    }
                    menu.Items.Add(new Separator());
                    AddMenuItem(menu, subtitle ? "加载外挂字幕…" : "加载外挂音轨…", async () =>
                    {
                        bool success = subtitle ? await _videoHost.AddSubtitleAsync() : await _videoHost.AddAudioAsync();
                        PlaybackStatusText.Text = success ? "外部轨道已载入并选中。" : "外部轨道载入失败。";
                        // After a successful load the track list is re-read so the new external
                        // track appears.
                        if (success)
                            await RefreshTracksAsync();
                    });
                    break;
                case "speed":
                    var rate = await _videoHost.GetPropertyAsync("speed");
                    // An entry is checked when it is within 0.01 of the current speed: a speed of
                    // 1.0 checks "1×", while 1.1 checks none. The "0.##" format gives labels such
                    // as "0.5×" and "1.25×".
                    _rate = rate.GetDouble();
                    foreach (double value in new[] { 0.50, 0.75, 1.00, 1.25, 1.50, 2.00 })
                        AddMenuItem(menu, $"{value.ToString("0.##", CultureInfo.InvariantCulture)}×",
                            async () => await _videoHost.SetSpeedAsync(value), Math.Abs(_rate - value) < 0.01);
                    break;
                case "aspect":
                    foreach (var (label, value) in new[] { ("适应画面", "fit"), ("填满屏幕", "fill"), ("拉伸铺满", "stretch") })
                        AddMenuItem(menu, label, async () => await _videoHost.SetAspectAsync(value),
                            _aspect == value || (_aspect == "-1" && value == "fit"));
                    AddMenuItem(menu, "更多播放设置（音频 / 字幕）…", ShowMoreAsync);
                    break;
                case "chapter":
                    var chapters = await _videoHost.GetPropertyAsync("chapter-list");
                    // Anything other than an array adds no entries; index counts from 1 and
                    // numbers chapters that have no title.
                    if (chapters.ValueKind == JsonValueKind.Array)
                    {
                        int index = 0;
                        foreach (var chapter in chapters.EnumerateArray())
                        {
                            index++;
                            // A chapter without "time" throws here and ends in the outer catch.
                            double seek = chapter.GetProperty("time").GetDouble();
                            string title = chapter.TryGetProperty("title", out var value) ? value.GetString() : $"第 {index} 章";
                            AddMenuItem(menu, $"{EmbyItem.FormatTime(seek)}  {title}", async () => await _videoHost.SeekAsync(seek));
                        }
                    }
                    break;
                case "timer":
                    foreach (int minutes in new[] { 0, 15, 30, 60 })
                        AddMenuItem(menu, minutes == 0 ? "关闭定时" : $"{minutes} 分钟后暂停", async () =>
                        {
                            // Choosing 30 sets the deadline to UTC now plus 30 minutes and labels
                            // the button "30分钟"; choosing 0 clears it. Only the "off" entry can be
                            // checked, and only when no deadline is set.
                            _sleepDeadline = minutes == 0 ? null : DateTime.UtcNow.AddMinutes(minutes);
                            SleepButton.Content = minutes == 0 ? "定时" : $"{minutes}分钟";
                            await Task.CompletedTask;
                        }, minutes == 0 && _sleepDeadline is null);
                    break;
                case "episode":
                    // Lists only Episode items from the queue and checks the one that is playing.
                    foreach (var episode in _embyQueue.Where(queued => queued.Type == "Episode"))
                        AddMenuItem(menu, $"第{episode.SeasonNumber}季 · {episode.ContinueWatchingTitle}",
                            async () => await LoadEpisodePageAsync(episode.Id, true), episode.Id == _playingEmbyItem?.Id);

                    if (_isLocalPlayback)
                        for (int i = 0; i < _localQueue.Count; i++)
                        {
                            // The for variable is shared by every pass of the loop, so each
                            // closure captures its own copy; without it every entry would open the
                            // last index.
                            int position = i;
                            AddMenuItem(menu, Path.GetFileName(_localQueue[position]), async () =>
                            {
                                // The local window is rebuilt around the chosen position before
                                // the file is replaced.
                                RebuildLocalWindow(position);
                                await _videoHost.ReplaceAsync(_localQueue[position]);
                            }, position == _localIndex);
                        }
                    break;
            }

            // An empty menu gets one disabled placeholder so it never opens blank.
            if (menu.Items.Count == 0)
                AddMenuItem(menu, "当前媒体暂无可用选项", () => Task.CompletedTask, isEnabled: false);

            // The menu is recorded as active before it opens, so its Closed handler recognises it.
            _activePlayerMenu = menu;
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex) { PlaybackStatusText.Text = "选项读取失败：" + ex.Message; }
    }
}
