/*
 * Plays an Emby item, renders a season's episodes and runs the home hero banner, all sharing the
 * view's session, playback and hero fields. Playback activates the item's server, fills in unknown
 * personal state, resolves versions and builds an episode queue. It then negotiates a source,
 * starts the player, publishes `_playback` and sends Start. Progress and Stop reports read that
 * same `_playback` record and go out only while the resume session matches `_session`. Episodes
 * render in pages of 30 with progress bars and watched marks. The hero is restored from a
 * per-session artwork cache, refreshed with recent titles that have landscape artwork, and faded
 * as the browser scrolls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    /// <summary>
    /// After each await, a ResumeCurrent check against the owner captured at the start ends this
    /// call before it touches shared playback fields. A null or empty mediaSourceId plays whichever
    /// variant the server returned.
    /// </summary>
    private async Task PlayEmbyItemAsync(EmbyItem item, string? mediaSourceId = null)
    {
        if (!await ActivateItemServerAsync(item, true, true))
        {
            return;
        }
        CancelWatchRefresh();
        NewPlaybackGeneration();
        if (_session is not { } session)
        {
            return;
        }
        // Captured once so that every later ResumeCurrent call compares against the owner that
        // existed when this request began.
        var resumeOwner = ResumeOwner;
        // The finally block clears this flag on every exit, including the early returns inside the
        // try.
        _preparingPlayback = true;
        try
        {
        await RestoreDirectDirectoryAsync(session);
        item = RepairHistory(item);
        // Unknown personal state is fetched first so the resume position and played flag come from
        // the server. If that lookup fails, playback stops here instead of starting without a
        // known resume point.
        if (!item.PersonalStateKnown)
        {
            try
            {
                var detail = await _emby.GetItemDetailAsync(session, item.Id);
                item = item with { PersonalStateKnown = true, ResumeSeconds = detail.ResumeSeconds, IsPlayed = detail.IsPlayed, IsFavorite = detail.IsFavorite };
            }
            catch
            {
                _preparingPlayback = false;
                PlaybackStatusText.Text = "无法核验当前资源的个人状态，请重试。";
                return;
            }
        }
        PlaybackStatusText.Text = "正在读取聚合片源…";
        item = await ResolvePlaybackVersionsAsync(session, item);
        // Non-episodes get a one-item queue. An episode reuses the current queue only if it has
        // more than one entry and already holds this id; a queue of just [E1] is reloaded even
        // when E1 is played again. A reload is sorted by season, then index number.
        if (item.Type != "Episode")
        {
            _embyQueue = [item];
        }
        else if (_embyQueue.Count <= 1 || !_embyQueue.Any(candidate => candidate.Id == item.Id))
        {
            try
            {
                _embyQueue = item.SeriesId.Length > 0
                    ? (await LoadVersionEpisodeQueueAsync(session, item)).OrderBy(episode => episode.SeasonNumber).ThenBy(episode => episode.IndexNumber).ToArray()
                    : [item];
                // A loaded queue that lacks this id, or any exception while loading, falls back to
                // a single-item queue so playback still proceeds.
                if (!_embyQueue.Any(candidate => candidate.Id == item.Id))
                {
                    _embyQueue = [item];
                }
            }
            catch (Exception)
            {
                _embyQueue = [item];
            }
        }
        // Every branch above leaves this item's id in the queue, so the index found here is never
        // -1.
        _embyIndex = Array.FindIndex(_embyQueue.ToArray(), candidate => candidate.Id == item.Id);
        if (!ResumeCurrent(session, resumeOwner))
        {
            return;
        }
        // Sent while `_playback` still refers to the previous source, so the Stop report describes
        // what was playing before this request.
        await StopEmbyReportAsync();
        _isLocalPlayback = false;
            PlaybackStatusText.Text = "正在向 Emby 请求播放源…";
        // Updated before each step so that the catch block can name the step that failed.
        var stage = "播放源协商";
        try
        {
            if (!ResumeCurrent(session, resumeOwner))
            {
                return;
            }
            var playback = await _emby.GetPlaybackAsync(session, item);
            if (!ResumeCurrent(session, resumeOwner))
            {
                return;
            }
            // An explicitly chosen version must be among the returned variants. If it is missing,
            // the exception reaches the catch block and becomes a status message.
            if (mediaSourceId is { Length: > 0 })
            {
                var selected = playback.Variants.FirstOrDefault(variant => variant.MediaSourceId == mediaSourceId)
                    ?? throw new InvalidOperationException("所选版本暂不可用，请重新打开片源菜单。");
                playback = playback with { Variant = selected };
            }
            if (_diagnosticNoReports)
            {
                _diagnosticVariant = VariantProbe(playback);
            }
            stage = "启动播放器";
            await ShowPlayerAsync();
            NowPlayingText.Text = item.Type == "Episode" && item.SeriesName.Length > 0 ? item.ContinueWatchingTitle : item.Name;
            stage = "加载媒体";
            await PlayRemoteAsync(playback.Variant.Url, playback.ResumeSeconds);
            if (!ResumeCurrent(session, resumeOwner))
            {
                return;
            }
            // The playback record and item are published only after the media has loaded and this
            // request is still current.
            SetPlayerBusy(false);
            _playback = playback;
            _playingEmbyItem = item;
            UpdatePlaybackSources();
            // ISO detection uses the container name, compared case-insensitively.
            _isIso = item.Container.Equals("iso", StringComparison.OrdinalIgnoreCase);
            DiscMenuButton.Visibility = Visibility.Collapsed;
            PlaybackStatusText.Text = PlaybackDescription(item, playback);
            // Setting `_reportStarted` lets a later StopEmbyReportAsync send Stop. The progress
            // timer restarts from now.
            _reportStarted = true;
            _preparingPlayback = false;
            _lastProgressReport = DateTime.Now;
            await ReportAsync("Start", _videoHost.ReadSnapshot());
        }
        catch (Exception error)
        {
            // Clearing `_playback` keeps progress and Stop reports from being sent for a source
            // that never started. The same message is shown in the player and the browser status.
            _preparingPlayback = false;
            _playback = null;
            PlaybackFailure.Record(stage, error);
            PlaybackStatusText.Text = "Emby " + stage + "失败：" + PlaybackFailure.Describe(error);
            SetPlayerBusy(false, PlaybackStatusText.Text);
            BrowserStatusText.Text = PlaybackStatusText.Text;
        }
        }
        finally
        {
            _preparingPlayback = false;
        }
    }

    /// <summary>
    /// Only the variant name is used; the item argument is ignored.
    /// </summary>
    private static string PlaybackDescription(EmbyItem item, EmbyPlayback playback) => playback.Variant.Name;

    /// <summary>
    /// A resume checkpoint is queued even when the network report is skipped. The report itself
    /// needs a matching resume session, which ReportAsync("Start") establishes, and the status
    /// error is marshalled through the Dispatcher.
    /// </summary>
    private async Task ReportProgressInBackgroundAsync(MpvSnapshot snapshot)
    {
        if (_diagnosticNoReports || _session is not { } session || _playback is not { } playback)
        {
            return;
        }
        QueueResumeCheckpoint(snapshot);
        // `_reportInProgress` lets only one TimeUpdate run at a time. Ticks that arrive while one
        // is in flight are dropped rather than queued.
        if (_reportInProgress || !ReferenceEquals(_resumePlaybackSession, _session))
        {
            return;
        }
        _reportInProgress = true;
        try
        {
            await _emby.ReportPlaybackAsync(session, playback, "TimeUpdate", snapshot.Time, snapshot.Paused);
        }
        catch (Exception error)
        {
            await Dispatcher.InvokeAsync(() => PlaybackStatusText.Text = "Emby 进度同步稍后重试：" + error.Message);
        }
        finally
        {
            _reportInProgress = false;
        }
    }

    /// <summary>
    /// Start begins resume tracking from its snapshot. Other events go through only if the recorded
    /// resume session is the current session. Failures set the status text and are not rethrown, so
    /// callers continue.
    /// </summary>
    private async Task ReportAsync(string eventName, MpvSnapshot snapshot)
    {
        if (_diagnosticNoReports || _session is not { } session || _playback is not { } playback)
        {
            return;
        }

        // Start is the only event that can set the resume session; every other event depends on
        // it.
        if (eventName == "Start")
        {
            BeginResumePlayback(snapshot);
        }
        else
        {
            if (!ReferenceEquals(_resumePlaybackSession, _session))
            {
                return;
            }
            QueueResumeCheckpoint(snapshot);
        }

        try
        {
            await _emby.ReportPlaybackAsync(session, playback, eventName, snapshot.Time, snapshot.Paused);
        }
        catch (Exception error)
        {
            PlaybackStatusText.Text = "Emby 播放状态同步失败：" + error.Message;
        }
    }

    /// <summary>
    /// Clearing `_reportStarted` first means one started playback sends at most one Stop. The
    /// snapshot is taken before reporting, so the resume frame and the home row both get the
    /// position where playback ended.
    /// </summary>
    private async Task StopEmbyReportAsync()
    {
        if (!_reportStarted || _session is null || _playback is not { } stoppedPlayback)
        {
            return;
        }
        _reportStarted = false;
        var snapshot = _videoHost.ReadSnapshot();
        ObserveResumeFrame(snapshot);
        if (_playingEmbyItem is { } item)
        {
            UpdateHomePlayback(item, snapshot.Time);
        }
        await ReportAsync("Stop", snapshot);
        // `_playback` is cleared only if no newer playback replaced it during the awaited report.
        if (ReferenceEquals(_playback, stoppedPlayback))
        {
            _playback = null;
        }
    }

    /// <summary>
    /// Episodes are shown 30 per page. The clamp keeps the page valid: 65 episodes give (65-1)/30 =
    /// 2, so pages 0 to 2, and an empty list gives page 0.
    /// </summary>
    private void RenderDetailSeason(IEnumerable<EmbyItem> episodes)
    {
        var all = episodes.ToArray();
        _episodeSegment = Math.Clamp(_episodeSegment, 0, Math.Max(0, (all.Length - 1) / 30));
        // The key combines item, season, version and page. Re-rendering the same key keeps the
        // saved horizontal offset; any other key scrolls to an in-progress episode, or to 0.
        var viewportKey = $"{_detailItem?.Id}|{_detailSeason}|{_seasonVersion}|{_episodeSegment}";
        var preserveOffset = viewportKey == _episodeViewportKey;
        var offset = preserveOffset ? _episodeHorizontalOffset : 0d;
        _episodeViewportKey = viewportKey;
        DetailEpisodes.Children.Clear();
        var pager = new WrapPanel();
        for (var start = 0; start < all.Length; start += 30)
        {
            var segment = start / 30;
            // Labels are 1-based and the last one is capped: with 65 episodes, start 60 shows
            // "61–65". The current page is fully opaque.
            var button = new Button { Content = $"{start + 1}–{Math.Min(start + 30, all.Length)}", Margin = new Thickness(0, 0, 8, 8), Opacity = segment == _episodeSegment ? 1 : .6 };
            // Captures the full array, so switching pages re-renders without reloading episodes.
            button.Click += (_, _) => { _episodeSegment = segment; RenderDetailSeason(all); };
            pager.Children.Add(button);
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var episode in all.Skip(_episodeSegment * 30).Take(30))
        {
            var card = new StackPanel { Width = 240 };
            var imageGrid = new Grid();
            imageGrid.Children.Add(new RemoteImage { SourceUrl = episode.LandscapeUrl ?? "", MetadataItem = episode, MetadataLandscape = true, Stretch = System.Windows.Media.Stretch.UniformToFill });
            // The bar width is 240 times the watched fraction: 600 of 2400 seconds gives 60 px.
            // The clamp caps it at full width.
            if (episode.ResumeSeconds > 0 && episode.RuntimeSeconds > 0)
            {
                imageGrid.Children.Add(new System.Windows.Controls.Border { Height = 3, Width = 240 * Math.Clamp(episode.ResumeSeconds / episode.RuntimeSeconds, 0, 1), Background = (System.Windows.Media.Brush)FindResource("AccentColor"), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left });
            }
            if (episode.IsPlayed)
            {
                imageGrid.Children.Add(new System.Windows.Controls.Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(130, 0, 0, 0)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8), Child = new TextBlock { Text = "✓", Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            }
            card.Children.Add(new RoundedBorder { Height = 135, CornerRadius = new CornerRadius(12), Background = (System.Windows.Media.Brush)FindResource("PanelSoft"), Child = imageGrid });
            // Empty parts are dropped before joining. An index of 0 or less shows the
            // special-episode label.
            card.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { episode.IndexNumber > 0 ? $"第 {episode.IndexNumber} 集" : "特别篇", DetailRuntime(episode.RuntimeSeconds), episode.IsPlayed ? "已观看" : "" }.Where(t => t.Length > 0)), FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("MutedText"), Margin = new Thickness(0, 7, 0, 0) });
            // A title is added only when ReleaseName returns false and the name is not blank.
            if (!EmbyMetadataFallback.ReleaseName(episode) && episode.Name.Trim().Length > 0)
            {
                card.Children.Add(new TextBlock { Text = episode.Name, FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, MaxHeight = 38, Margin = new Thickness(0, 7, 0, 0) });
            }
            if (episode.Overview.Length > 0)
            {
                card.Children.Add(new TextBlock { Text = episode.Overview, FontSize = 12, LineHeight = 18, TextWrapping = TextWrapping.Wrap, MaxHeight = 36, Foreground = (System.Windows.Media.Brush)FindResource("MutedText"), Margin = new Thickness(0, 7, 0, 0) });
            }
            var button = new Button { FontWeight = FontWeights.Normal, Content = card, Padding = new Thickness(0), Margin = new Thickness(0, 0, 14, 0), Style = (Style)FindResource("FlatButton") };
            button.Click += async (_, _) =>
            {
                await PlayEmbyItemAsync(episode);
            };
            panel.Children.Add(button);
        }
        var scroll = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        DetailEpisodes.Children.Add(EpisodeRail.Wrap(scroll, value => _episodeHorizontalOffset = value));
        // The pager appears only when there is more than one page.
        if (all.Length > 30)
        {
            pager.Margin = new Thickness(0, 8, 0, 0);
            DetailEpisodes.Children.Add(pager);
        }
        // The target is the first unwatched, partly watched episode on this page. Its offset is
        // its position in the page times 254 (240 card width plus 14 margin): index 34 gives 34 %
        // 30 = 4, so 1016 px.
        var preferred = all.Skip(_episodeSegment * 30).Take(30).FirstOrDefault(e => e.ResumeSeconds > 0 && !e.IsPlayed);
        scroll.Loaded += (_, _) => scroll.ScrollToHorizontalOffset(preserveOffset ? offset : preferred is null ? 0 : Array.IndexOf(all, preferred) % 30 * 254);
    }

    private void InitializeHero()
    {
        // Opening a hero item shows its detail. New artwork updates the background, is stored as
        // the current hero image and drives the poster tone.
        HomeHero.Open += async item => await ShowDetailAsync(item);
        HomeHero.ArtworkChanged += bitmap =>
        {
            SetHeroBackground(bitmap);
            _currentHeroImage = bitmap;
            ApplyPosterTone(bitmap, false);
        };
    }

    private void UpdateHeroLayout()
    {
        if (HomeHero is null || BrowserBody is null)
        {
            return;
        }
        // The landing layout needs the home panel visible, at least one hero item, and a hero that
        // belongs to the current session.
        var landing = LibraryHomePanel.Visibility == Visibility.Visible && _heroCount > 0 && _session == _heroSession;
        HomeHero.Visibility = landing ? Visibility.Visible : Visibility.Collapsed;
        foreach (var key in new[] { "PrimaryText", "MutedText", "AccentColor" })
        {
            if (landing)
            {
                // Over the hero, the toolbar gets white text and a fixed accent colour. Removing
                // the keys lets the toolbar fall back to inherited resources.
                WatchToolbar.Resources[key] = new System.Windows.Media.SolidColorBrush(key == "AccentColor" ? System.Windows.Media.Color.FromRgb(0x75, 0xD8, 0xE9) : System.Windows.Media.Colors.White);
            }
            else
            {
                WatchToolbar.Resources.Remove(key);
            }
        }
        WatchToolbar.Visibility = LibraryGridPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        WatchToolbar.Margin = new Thickness(20, LibraryGridPanel.Visibility == Visibility.Visible ? 78 : 8, 20, 0);
        // The body sits 22 px down under the hero and 150 px down otherwise.
        BrowserBody.Margin = new Thickness(20, landing ? 22 : 150, 20, 24);
        // Reapplies the scroll-driven fades right away. It passes null event args, so the handler
        // must never read e.
        HeroScroll_Changed(this, null!);
    }

    private void HeroScroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        if (HomeHero is null || WatchToolbar is null)
        {
            return;
        }
        var landing = HomeHero.Visibility == Visibility.Visible;
        // The offset adds the media list's own scroll to the browser scroll when that list is
        // visible.
        var offset = Math.Max(0, BrowserScroll.VerticalOffset + (MediaList.IsVisible ? MediaScrollOffset() : 0));
        HomeHero.Blend(offset);
        // The toolbar fades linearly, so an offset of 50 gives 0.5 and 100 hides it. Past 80 it
        // stops taking clicks while still faintly visible.
        WatchToolbar.Opacity = Math.Clamp(1 - offset / 100, 0, 1);
        WatchToolbar.IsHitTestVisible = offset <= 80;
        if (LibraryGridPanel.Visibility != Visibility.Visible)
        {
            SetBrowserEdge(BrowserPanel.IsVisible && offset > 100);
        }
        // On the landing layout the background fades in over the first 220 px, so 110 gives 0.5.
        HeroBackground.Opacity = landing ? Math.Clamp(offset / 220, 0, 1) : 0;
    }

    /// <summary>
    /// Runs once per session. Resetting `_heroCount` hides the hero until cached items are
    /// presented. A fresh artwork cache is built for the session, and its restored items are shown
    /// without being saved again.
    /// </summary>
    private async Task RestoreHeroAsync(EmbySession session)
    {
        if (_heroSession == session)
        {
            return;
        }
        _heroSession = session;
        _heroCount = 0;
        _artworkCache = new WatchArtworkCache(session) { Scheduler = ArtworkLoadGate.GetGate(this) ?? ArtworkLoadGate.Shared };
        await RestoreDirectDirectoryAsync(session);
        WatchLandscape.SetCache(this, _artworkCache);
        UpdateHeroLayout();
        await PresentHeroAsync(session, _artworkCache.Restore(), persist: false);
    }

    /// <summary>
    /// Artwork is loaded one item at a time, and only items that have artwork are kept. The result
    /// is dropped if the session changed meanwhile or nothing loaded, so an empty result never
    /// clears a hero already shown.
    /// </summary>
    private async Task PresentHeroAsync(EmbySession session, IReadOnlyList<EmbyItem> items, bool persist, CancellationToken token = default)
    {
        var cache = _artworkCache;
        if (cache is null)
        {
            return;
        }
        var ready = new List<(EmbyItem Item, BitmapSource Artwork)>();
        foreach (var item in items)
        {
            var artwork = await cache.LandscapeAsync(item, false, token, retainMemory: !persist);
            if (artwork is not null)
            {
                ready.Add((item, artwork));
            }
        }
        if (_session != session || _heroSession != session || ready.Count == 0)
        {
            return;
        }
        HomeHero.SetItems(ready);
        _heroCount = ready.Count;
        UpdateHeroLayout();
        // Only refreshed sets are saved, so RestoreHeroAsync can show them again later.
        if (persist)
        {
            await cache.SaveAsync(ready.Select(value => value.Item).ToArray());
        }
    }

    private async Task RefreshHeroAsync(EmbySession session, int generation, CancellationToken token = default)
    {
        var cache = _artworkCache;
        if (cache is null)
        {
            return;
        }
        // Hybrid mode takes the eight newest grouped entries from the direct directory.
        // DateCreated is compared as an ordinal string.
        if (HybridBrowsing)
        {
            var mergedVersions = PelleNor.Models.EmbyGrouping.Group(_directDirectory.OrderByDescending(item => item.DateCreated, StringComparer.Ordinal));
            await PresentHeroAsync(session, mergedVersions.Take(8).ToArray(), persist: true, token);
            return;
        }
        var selected = new List<EmbyItem>();
        // For each category, libraries whose names contain both the marker and the category are
        // read 200 items per pass. Reading stops after two distinct groups with artwork, or when
        // every library is exhausted.
        foreach (var category in new[] { "国语剧", "欧美剧", "日韩剧", "动漫" })
        {
            var candidates = new List<EmbyItem>();
            var libraries = _libraries.Where(library => library.Name.Contains("纯净") && library.Name.Contains(category)).ToList();
            var chosen = new HashSet<string>();
            var start = 0;
            while (libraries.Count > 0 && chosen.Count < 2)
            {
                foreach (var library in libraries.ToArray())
                {
                    try
                    {
                        var page = await _emby.GetLibraryItemsRecentAsync(session, library.Id, start, token);
                        candidates.AddRange(page);
                        // A page shorter than 200, or a failed request, removes that library from
                        // later passes.
                        if (page.Count < 200) libraries.Remove(library);
                    }
                    catch (Exception)
                    {
                        libraries.Remove(library);
                    }
                }
                // Candidates build up across passes, so each pass regroups everything loaded so
                // far. The chosen keys stop a group from being picked twice.
                foreach (var group in PelleNor.Models.EmbyGrouping.Group(candidates.OrderByDescending(item => item.DateCreated, StringComparer.Ordinal)))
                {
                    // Stops if the session changed or a newer home load raised the generation.
                    if (_session != session || generation != _homeGeneration)
                    {
                        return;
                    }
                    if (chosen.Contains(PelleNor.Models.EmbyGrouping.Key(group)))
                    {
                        continue;
                    }
                    // Each related version is tried in turn, or the group itself when it has none,
                    // and the first one with artwork is taken.
                    foreach (var item in group.RelatedVersions.DefaultIfEmpty(group))
                    {
                        if (await cache.LandscapeAsync(item, false, token, false) is null)
                        {
                            continue;
                        }
                        selected.Add(item);
                        chosen.Add(PelleNor.Models.EmbyGrouping.Key(group));
                        break;
                    }
                    if (chosen.Count == 2)
                    {
                        break;
                    }
                }
                start += 200;
            }
        }
        // The hero is replaced only if this refresh is still current and found at least one item.
        if (_session == session && generation == _homeGeneration && selected.Count > 0)
        {
            await PresentHeroAsync(session, selected, persist: true, token);
        }
    }
}
