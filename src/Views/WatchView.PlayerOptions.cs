/*
 * Builds, on demand, a dark pop-up menu for whichever player button was clicked, fills it
 * according to the button's Tag, and wires each entry to one of the player actions (source,
 * variant, rate, aspect, seek, sleep, episode); the open menu is remembered in _activePlayerMenu,
 * and its opening and closing drive _playerMenuOpen through PlayerMenu_Opened and
 * PlayerMenu_Closed. It also prepares the hybrid catalogue: it hashes the session and cloud
 * profile into an identity, rebuilds the EmbyHybridCatalog when that identity changes, loads it
 * under a lifetime token, and applies the result only if the session and catalogue are still
 * current once loading ends.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
   private async void PlayerMenu_Click(object sender, RoutedEventArgs e)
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
        // The open flag follows the menu, and closing it shows the player controls again.
        // (PlayerMenu_Closed hides them instead once the pointer has left the view.)
        menu.Opened += PlayerMenu_Opened;
        menu.Closed += PlayerMenu_Closed;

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
                        AddMenuItem(menu, label, SelectSourceAction(source), source.Item.Id == _playingEmbyItem?.Id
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
                                        PlayVariantAction(otherItem, variant));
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
                            SetRateAction(value), Math.Abs(_rate - value) < 0.01);
                    break;
                case "aspect":
                    foreach (var (label, value) in new[] { ("适应画面", "fit"), ("填满屏幕", "fill"), ("拉伸铺满", "stretch") })
                        AddMenuItem(menu, label, SetAspectAction(value),
                            _aspect == value || (_aspect == "-1" && value == "fit"));
                    AddMenuItem(menu, "更多播放设置（音频 / 字幕）…", PlayerSettingsAction(button, e));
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
                            AddMenuItem(menu, $"{EmbyItem.FormatTime(seek)}  {title}", SeekAction(seek));
                        }
                    }
                    break;
                case "timer":
                    foreach (int minutes in new[] { 0, 15, 30, 60 })
                        // Choosing 30 sets the deadline to UTC now plus 30 minutes and labels the
                        // button "30m"; choosing 0 clears it. Only the "off" entry can be checked,
                        // and only when no deadline is set.
                        AddMenuItem(menu, minutes == 0 ? "关闭定时" : $"{minutes} 分钟后暂停", SleepAction(minutes),
                            minutes == 0 && _sleepDeadline is null);
                    break;
                case "episode":
                    // Lists only Episode items from the queue and checks the one that is playing.
                    foreach (var episode in _embyQueue.Where(queued => queued.Type == "Episode"))
                        AddMenuItem(menu, $"第{episode.SeasonNumber}季 · {episode.ContinueWatchingTitle}",
                            PlayEmbyItemAction(episode), episode.Id == _playingEmbyItem?.Id);

                    if (_isLocalPlayback)
                        for (int i = 0; i < _localQueue.Count; i++)
                        {
                            // The for variable is shared by every pass of the loop, so each
                            // closure captures its own copy; without it every entry would open the
                            // last index.
                            int position = i;
                            AddMenuItem(menu, Path.GetFileName(_localQueue[position]), PlayLocalAction(position), position == _localIndex);
                        }
                    break;
            }

            // An empty menu gets one disabled placeholder so it never opens blank.
            if (menu.Items.Count == 0)
                AddMenuItem(menu, "当前媒体暂无可用选项", () => Task.CompletedTask, isEnabled: false);

            // The menu is recorded as active before it opens, so the next menu can close it.
            _activePlayerMenu = menu;
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex) { PlaybackStatusText.Text = "选项读取失败：" + ex.Message; }
    }
    /// <summary>
    /// Returns true only when a new snapshot was applied; when the hybrid feature is off it resets
    /// and returns false.
    /// </summary>
    private async Task<bool> PrepareHybridCatalogAsync(EmbySession session, CancellationToken token)
    {
        if (!HybridEnabled)
        {
            ResetHybrid();
            return false;
        }
        // The uid is 0 when there is no profile; a change in server, user, token or uid changes
        // the hash and rebuilds the catalogue.
        long uid = _cloudModel.Profile?.Uid ?? 0L;
        string identity = EmbyCatalogStore.Hash(string.Join("|",
            session.ServerUrl, session.UserId, session.AccessToken, uid));
        if (_hybridIdentity != identity)
        {
            // Fallback tokens contain the cloud config's access token only when its user id
            // matches the session's user.
            ResetHybrid();
            _hybridIdentity = identity;
            _hybridLifetime = new();
            _hybrid = new EmbyHybridCatalog(_emby, _cloudModel.Portal, session, uid,
                routes: _cloudConfig?.Routes.Select(route => route.Url),
                legacyTokens: _cloudConfig?.UserId == session.UserId
                    ? [_cloudConfig.AccessToken]
                    : Array.Empty<string>());
        }
        // Local copies let the checks after the await detect that the catalogue or its lifetime
        // was replaced.
        var hybrid = _hybrid;
        var lifetime = _hybridLifetime.Token;
        try
        {
            bool changed = await hybrid.LoadAsync(lifetime);
            // Results are discarded if the session changed, the catalogue was replaced or the
            // lifetime was cancelled during loading.
            if (session != _session || !ReferenceEquals(hybrid, _hybrid)
                || lifetime.IsCancellationRequested)
                return false;
            if (!changed)
            {
                // When nothing changed, the presentation stays as it is unless there is no
                // snapshot at all.
                if (hybrid.Snapshot is null)
                    ClearHybridPresentation();
                return false;
            }
            // Connects the directory installation, applies the snapshot, then reloads the library
            // order.
            ConnectDirectoryInstallation(hybrid);
            ApplyHybridSnapshot(hybrid.Snapshot!);
            ReloadLibraryOrder();
            return true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        { return false; }
        catch
        {
            // Other errors are swallowed; the presentation is cleared only when this catalogue is
            // still current and has no snapshot, so an earlier snapshot stays shown.
            if (ReferenceEquals(hybrid, _hybrid) && hybrid.Snapshot is null)
                ClearHybridPresentation();
            return false;
        }
    }
}
