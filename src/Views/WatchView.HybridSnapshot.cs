/*
 * The code fills the home screen's resume, followed and update rows, and switches the browser
 * between a server-only view and a hybrid view built from a merged catalogue snapshot. It also
 * tracks the catalogue download through a floating indicator and a progress window. Every hybrid
 * call links to one shared lifetime token that ResetHybrid cancels. Refresh and detail results are
 * used only if the catalogue and session are unchanged after the await, so a stale reply is
 * dropped. The player info menu reads track, chapter and audio state from the video host, and the
 * public Open*Inspection methods open particular screens for testing.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>
    /// Returns an empty array unless uid matches the uid stored for the automatic cloud login. In
    /// multi-server mode it joins up to 8 resume items with the followed and updated cards.
    /// Otherwise it gives up to 8 resume items that are not hidden, followed by the update entries.
    /// </summary>
    internal HomeWatchEntry[] HomeWatchEntries(long uid)
    {
        if (uid <= 0 || _autoCloudUid != uid) return [];
        if (MultiEmbyEnabled)
            return _resumeItems
                .Take(8)
                .Select(item => HomeWatchFromItem(item, HomeWatchKind.Resume, item.ServerLabel, 0))
                .Concat(HomeMultiCards(HomeWatchKind.Following)
                    .Select(card => HomeWatchFromItem(card.Item, HomeWatchKind.Following, card.Label, card.EpisodeCount)))
                .Concat(HomeMultiCards(HomeWatchKind.Update)
                    .Select(card => HomeWatchFromItem(card.Item, HomeWatchKind.Update, card.Label, card.EpisodeCount)))
                .ToArray();
        if (_session is null) return [];
        // The virtual recently-added shelf is preferred. When it is missing or empty, the preview
        // recent list is used only if it was captured for the current session, so a previous
        // session's preview never appears.
        var recent = _allShelves.FirstOrDefault(group => group.Library.Id == "obvirel.virtual.recently-added");
        IEnumerable<EmbyItem> contentSource = recent?.Items is { Count: > 0 } items
            ? items
            : _homePreviewSession == _session ? _homePreviewRecent ?? [] : [];
        // Preview cards bring their own label and episode count. Without them, up to 10 recent
        // items become update entries, and the episode count is left at its default.
        IEnumerable<HomeWatchEntry> updates = _homePreviewUpdates.Count > 0
            ? _homePreviewUpdates.Select(card =>
                HomeWatchFromItem(card.Item, HomeWatchKind.Update, card.Label, card.EpisodeCount))
            : contentSource
                .Take(10)
                .Select(item => HomeWatchFromItem(item, HomeWatchKind.Update, "ObviRel"));
        return
        [
            .. HomeResumeItems
                .Where(item => !ResumeHidden(item))
                .Take(8)
                .Select(item => HomeWatchFromItem(item, HomeWatchKind.Resume, "ObviRel")),
            .. updates
        ];
    }
    /// <summary>
    /// Hybrid mode is always off while an external server is active or the preference is off; the
    /// preference defaults to on. Otherwise it needs an authenticated cloud model, or the offline
    /// inspection mode.
    /// </summary>
    private bool HybridEnabled => !ExternalEmbyActive &&
        LocalPreferences.Read("watch.hybrid.enabled", true) &&
        (_cloudModel?.IsAuthenticated == true || (_hybridInspection && App.IsOfflineChatInspection));
    /// <summary>
    /// Browsing in hybrid mode also needs a snapshot to exist, not just the feature to be enabled.
    /// </summary>
    private bool HybridBrowsing => HybridEnabled && _hybrid?.Snapshot is not null;

    /// <summary>
    /// The installation UI is torn down first. Cancelling the lifetime token then stops every
    /// in-flight hybrid call linked to it, before the catalogue and its identity are dropped.
    /// </summary>
    private void ResetHybrid()
    {
        ResetDirectoryInstallation();
        _hybridLifetime?.Cancel();
        _hybridLifetime?.Dispose();
        _hybridLifetime = null;
        _hybrid = null;
        _hybridIdentity = "";
        _hybridPresentation = false;
    }

    /// <summary>
    /// Classified works are emptied so they are rebuilt from the new directory. The directory is
    /// also tagged with the session it belongs to.
    /// </summary>
    private void ApplyHybridSnapshot(EmbyHybridSnapshot snapshot)
    {
        _hybridPresentation = true;
        _libraries.Clear();
        foreach (var library in snapshot.Libraries) _libraries.Add(library);
        _directDirectory = snapshot.Items;
        _directorySession = _session;
        _classifiedWorks = Array.Empty<EmbyItem>();
        // Shelves are rebuilt only if some already exist. Shelves for known library ids are reused
        // so their loaded items survive, new libraries get fresh shelves, and the virtual
        // recently-added shelf always comes first.
        if (_allShelves.Count > 0)
        {
            var old = _builtInShelves.ToDictionary(s => s.Library.Id, StringComparer.Ordinal);
            _allShelves = new[] { new EmbyShelf(new("obvirel.virtual.recently-added", "最近添加", "virtual")) }
                .Concat(snapshot.Libraries.Select(l => old.GetValueOrDefault(l.Id) ?? new(l)))
                .ToArray();
        }
        MergeRefreshedShelves(snapshot.Items);
        // The merged shelves become the built-in set, so the next snapshot reuses them by id.
        _builtInShelves = _allShelves;
        if (MultiEmbyEnabled) ApplyMultiEmbyPresentation();
        else ApplyLibraryLayout();
    }

    /// <summary>
    /// Returns true when a hybrid snapshot is available to show, and false when hybrid mode is off,
    /// the refresh went stale, or there is no snapshot.
    /// </summary>
    private async Task<bool> RefreshHybridAsync(EmbySession session, CancellationToken token)
    {
        var hybrid = _hybrid;
        if (hybrid is null || !HybridEnabled) return false;
        // Assumes the lifetime source is set whenever _hybrid is set. Cancelling either the
        // caller's token or the lifetime token stops the refresh.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _hybridLifetime!.Token);
        var changed = await hybrid.RefreshAsync(linked.Token);
        // The catalogue or session may have been replaced during the await. A result from the old
        // one is thrown away and reported as false.
        if (hybrid != _hybrid || session != _session || linked.IsCancellationRequested) return false;
        // For an unchanged refresh with no snapshot, any hybrid view shown earlier is cleared. The
        // return value only says whether a snapshot exists.
        if (!changed) { if (hybrid.Snapshot is null) ClearHybridPresentation(); return hybrid.Snapshot is not null; }
        // Download progress is connected before the snapshot is applied, so progress from this
        // catalogue's directory reaches the UI.
        ConnectDirectoryInstallation(hybrid);
        ApplyHybridSnapshot(hybrid.Snapshot!);
        ReloadLibraryOrder();
        return true;
    }
    /// <summary>
    /// Does nothing unless a hybrid snapshot is on screen. Otherwise it hides the hero, empties
    /// items, shelves and episode caches, closes the detail panel and shows the browser, because
    /// all of that came from the snapshot.
    /// </summary>
    private void ClearHybridPresentation()
    {
        if (!_hybridPresentation) return;
        _heroCount = 0; _heroSession = null; _currentHeroImage = null;
        HomeHero.Visibility = Visibility.Collapsed; SetHeroBackground(null);
        _hybridPresentation = false;
        _directDirectory = Array.Empty<EmbyItem>(); _classifiedWorks = Array.Empty<EmbyItem>();
        _episodeContexts.Clear(); _episodeContextTime.Clear(); _allItems = Array.Empty<EmbyItem>(); _items.Clear();
        _allShelves = Array.Empty<EmbyShelf>(); _shelves.Clear();
        _detailItem = null; CancelDetailRefresh();
        DetailPanel.Visibility = Visibility.Collapsed; BrowserPanel.Visibility = Visibility.Visible;
    }

    private async Task<EmbyCatalog?> HybridDetailAsync(EmbySession session, EmbyItem initial, CancellationToken token)
    {
        if (!HybridBrowsing || _hybrid is not { } hybrid) return null;
        // An episode is looked up through its series id when it has one, so the detail describes
        // the whole series.
        var id = initial.Type == "Episode" && initial.SeriesId.Length > 0 ? initial.SeriesId : initial.Id;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _hybridLifetime!.Token);
        // Cancellation is rethrown only when the linked token fired; any other failure returns
        // null. A session or catalogue change during the await is turned into cancellation, so
        // callers stop rather than fall back.
        try
        {
            var detail = await hybrid.DetailAsync(id, linked.Token);
            if (session != _session || hybrid != _hybrid) throw new OperationCanceledException(linked.Token);
            return detail;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    private async Task<EmbyItem[]> LoadHybridPersonalAsync(IEnumerable<EmbyItem> source)
    {
        var items = source.ToArray();
        // With no session or lifetime token, the input items come back unchanged.
        if (_session is not { } session || _hybridLifetime is null) return items;
        var token = _hybridLifetime.Token;
        // Only items whose personal state is still unknown are requested.
        var own = await _emby.GetHybridUserDataAsync(session, items.Where(i => !i.PersonalStateKnown).Select(i => i.Id), token);
        // After cancellation or a session change the items are returned without enrichment, so
        // another session's user data is never applied.
        if (token.IsCancellationRequested || session != _session) return items;
        // Positions are in 100-nanosecond ticks, so dividing by 10,000,000 gives seconds;
        // 18,000,000,000 ticks becomes 1800 s. Items missing from the reply are kept as they were.
        return items.Select(i => !own.TryGetValue(i.Id, out var v) ? i : i with
        {
            PersonalStateKnown = true, IsFavorite = JsonData.Flag(v,"IsFavorite"), IsPlayed = JsonData.Flag(v,"Played"),
            ResumeSeconds = JsonData.Number(v,"PlaybackPositionTicks")/10_000_000d, LastPlayedDate = JsonData.Text(v,"LastPlayedDate")
        }).ToArray();
    }

    /// <summary>
    /// Because this handler is async void, every exception is caught and shown in the playback
    /// status text. The menu items are header-only, and the one action added is the diagnostics
    /// entry.
    /// </summary>
    private async void PlayerInfo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !_videoHost.IsReady) return;
        try
        {
            // Tracks are refreshed first so the audio and subtitle counts match the current media.
            await RefreshTracksAsync();
            var chapters = await _videoHost.GetPropertyAsync("chapter-list");
            var snapshot = _videoHost.ReadSnapshot();
            var menu = BrowseMenu(button);
            menu.Placement = PlacementMode.Bottom;
            void AddMenu(string text) => menu.Items.Add(new MenuItem { Header = text });
            AddMenu(NowPlayingText.Text);
            menu.Items.Add(new Separator());
            if (_playback is not null) AddMenu("当前片源\u3000" + _playback.Variant.Name);
            // With no playback variant the method counts as Local; unknown method names are shown
            // as they are.
            var method = _playback?.Variant.Method ?? "Local";
            var methodName = method switch
            {
                "DirectPlay" => "直接播放",
                "DirectStream" => "直接串流",
                "Transcode" => "转码",
                "Local" => "本地播放",
                _ => method
            };
            AddMenu("播放方式\u3000" + methodName);
            AddMenu("封装格式\u3000" + (_playingEmbyItem?.Container.ToUpperInvariant() ?? "本地媒体"));
            await _videoHost.RefreshAudioAsync();
            AddMenu("音频输出\u3000" + _videoHost.AudioStatus);
            AddMenu("音轨\u3000" + _audioTracks.Count);
            // Only subtitle tracks with a positive id are counted.
            AddMenu("字幕\u3000" + _subtitleTracks.Count(track => track.Id > 0));
            // A chapter-list value that is not a JSON array counts as zero chapters.
            AddMenu("章节\u3000" + (chapters.ValueKind == JsonValueKind.Array ? chapters.GetArrayLength() : 0));
            AddMenu("时长\u3000" + EmbyItem.FormatTime(snapshot.Duration));
            menu.Items.Add(new Separator());
            MenuAction(menu, "详细解码信息…", PlayerDiagnostics_Click);
            // Any player menu that is already open is closed before this one replaces it, so only
            // one is tracked.
            _activePlayerMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
            _activePlayerMenu = menu;
            // The open flag follows the menu, and closing it shows the player controls again.
            menu.Opened += (_, _) => { _playerMenuOpen = true; };
            menu.Closed += (_, _) => { _playerMenuOpen = false; RevealPlayerControls(); };
            RevealPlayerControls();
            menu.IsOpen = true;
        }
        catch (Exception ex)
        {
            PlaybackStatusText.Text = ex.Message;
        }
    }

    public void OpenHoverInspection()
    {
        // ContextIdle priority delays this until the pending layout work is done, so the tooltip
        // can be placed under the search button, which keeps it afterwards.
        Dispatcher.BeginInvoke(() =>
        {
            var tip = new ToolTip { Content = "搜索影视内容", Placement = PlacementMode.Bottom,
                PlacementTarget = SearchToggleButton, Style = (Style)FindResource(typeof(ToolTip)), IsOpen = true };
            SearchToggleButton.ToolTip = tip;
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    public async Task OpenAggregatedInspectionAsync(bool play)
    {
        // A pending restore task is reused, so concurrent callers share one restore.
        await (_restoreTask ??= RestoreEmbyAsync());
        _session ??= _emby.RestoreSession();
        if (_session is null) return;
        // Search results are grouped first, then the first Series entry is opened. With play set,
        // the detail's episode is played and the source menu is opened.
        var series = EmbyGrouping.Group(await _emby.SearchAsync(_session, "交锋", default))
            .FirstOrDefault(item => item.Type == "Series");
        if (series is null) return;
        await ShowDetailAsync(series);
        if (play && DetailPlayButton.Tag is EmbyItem episode)
        {
            await PlayEmbyItemAsync(episode, null);
            if (FindPlayerButton(PlayerTransport, "source") is { } sourceMenu)
                PlayerMenu_Click(sourceMenu, new RoutedEventArgs());
        }
    }
    public async Task OpenSearchInspectionAsync()
    {
        ToggleSearch_Click(this, new RoutedEventArgs());
        SearchBox.Text = "交锋";
        await SearchAsync();
    }
    public async Task OpenSpeedMenuInspectionAsync(string tag = "speed")
    {
        // A tag of "speed" searches the transport bar, and any other tag searches the header.
        // "throughput" opens the routes popup whether or not a button was found.
        await OpenEmbyItemAsync("184024", true);
        var root = tag == "speed" ? (DependencyObject)PlayerTransport : PlayerHeader;
        var button = FindPlayerButton(root, tag);
        if (tag == "throughput") { ShowRoutesPopup(true); return; }
        if (button is not null)
        {
            if (tag == "info") PlayerInfo_Click(button, new RoutedEventArgs());
            else if (tag == "pip") MiniPlayer_Click(button, new RoutedEventArgs());
            else PlayerMenu_Click(button, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree for a Button whose string Tag equals tag. It returns
    /// the first match or null, so the controls must already be realized.
    /// </summary>
    private static Button? FindPlayerButton(DependencyObject root, string tag)
    {
        if (root is Button { Tag: string text } button && text == tag) return button;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindPlayerButton(VisualTreeHelper.GetChild(root, i), tag) is { } child) return child;
        return null;
    }

    public async Task OpenRoutesInspectionAsync()
    {
        await (_restoreTask ??= RestoreEmbyAsync());
        _session ??= _emby.RestoreSession();
        if (_session is not null) ShowRoutesPopup(false);
    }

    /// <summary>
    /// Libraries load only when a session exists, but the layout dialog opens either way.
    /// </summary>
    public async Task OpenLayoutInspectionAsync()
    {
        _session ??= _emby.RestoreSession();
        if (_session is not null) await LoadLibrariesAsync(false);
        LibraryLayout_Click(this, new RoutedEventArgs());
    }

    public void OpenSettingsInspection() => new PlayerSettingsWindow(_videoHost) { Owner = Window.GetWindow(this) }.Show();

    internal void InspectDirectoryInstallation(Services.DirectoryInstallationProgress status) => ShowDirectoryProgress(status);

    /// <summary>
    /// Returns early for a catalogue and directory pair it has already handled, so the progress
    /// handler is not added twice. The handler runs on the UI thread and ignores events once either
    /// object has been replaced.
    /// </summary>
    private void ConnectDirectoryInstallation(EmbyHybridCatalog hybrid)
    {
        var directory = hybrid.Directory;
        if (ReferenceEquals(_installationOwner, hybrid) && ReferenceEquals(_installationDirectory, directory)) return;
        _installationOwner = hybrid;
        _installationDirectory = directory;
        _installationPresented = false;
        directory.ProgressChanged += status => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(_hybrid, hybrid) && ReferenceEquals(_installationOwner, hybrid) && ReferenceEquals(_installationDirectory, directory)) ShowDirectoryProgress(status);
        });
        // An empty directory version means nothing has downloaded yet. The initial waiting status
        // shows the indicator and opens the window once.
        if (hybrid.Directory.Version.Length == 0)
            ShowDirectoryProgress(new("等待连接服务器", 0, 0, true));
    }

    /// <summary>
    /// The indicator is hidden but kept for reuse; only the window is closed and released.
    /// </summary>
    private void ResetDirectoryInstallation()
    {
        _installationOwner = null;
        _installationDirectory = null;
        _installationPresented = false;
        _installationStatus = null;
        _installationWindow?.Close();
        _installationWindow = null;
        if (_installationIndicator is not null) _installationIndicator.Visibility = Visibility.Collapsed;
    }

    private void ShowDirectoryProgress(Services.DirectoryInstallationProgress status)
    {
        _installationStatus = status;
        // The indicator is created lazily and only when the root content is a Grid. A row and
        // column span of 20 with z-index 100 place it above all cells at the bottom left.
        if (_installationIndicator is null && Content is Grid root)
        {
            _installationIndicator = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(16), Padding = new(12, 8, 12, 8) };
            _installationIndicator.SetResourceReference(StyleProperty, "FlatButton");
            _installationIndicator.SetResourceReference(BackgroundProperty, "PanelBackground");
            _installationIndicator.SetResourceReference(ForegroundProperty, "PrimaryText");
            _installationIndicator.SetResourceReference(BorderBrushProperty, "LineColor");
            _installationIndicator.BorderThickness = new(1);
            Panel.SetZIndex(_installationIndicator, 100);
            Grid.SetRowSpan(_installationIndicator, 20);
            Grid.SetColumnSpan(_installationIndicator, 20);
            _installationIndicator.Click += (_, _) => OpenDirectoryInstallation();
            root.Children.Add(_installationIndicator);
        }
        if (_installationIndicator is not null)
        {
            _installationIndicator.Visibility = status.Complete ? Visibility.Collapsed : Visibility.Visible;
            // The percentage uses integer arithmetic, Done*100 / max(1, Total); 37 of 120 gives
            // 3700/120 = 30%. While Total is 0, the phase text is shown instead.
            _installationIndicator.Content = status.Complete
                ? "数据库已就绪 · 查看"
                : status.Failed
                    ? "数据库下载失败 · 重试"
                    : status.Total > 0
                        ? $"影视库下载 {status.Done * 100 / Math.Max(1, status.Total):0}% · 查看"
                        : $"影视库 · {status.Phase}";
        }
        UpdateDirectoryInstallation();
        // Only the first Initial status opens the window automatically; later ones just update it.
        if (!status.Initial || _installationPresented) return;
        _installationPresented = true;
        OpenDirectoryInstallation();
    }

    /// <summary>
    /// Each window control may be absent, so only the existing ones are updated. The bar stays
    /// indeterminate while the total is unknown and nothing has failed, and its Maximum is never
    /// below 1.
    /// </summary>
    private void UpdateDirectoryInstallation()
    {
        if (_installationStatus is not { } status) return;
        if (_installationClose is not null) _installationClose.Content = status.Complete ? "完成" : "收起，后台继续";
        if (_installationRetry is not null) _installationRetry.Visibility = status.Failed ? Visibility.Visible : Visibility.Collapsed;
        if (_installationPhase is not null) _installationPhase.Text = status.Phase;
        if (_installationCount is not null) _installationCount.Text = status.Total > 0 ? $"已校验 {status.Done:N0} / {status.Total:N0} 个作品" : "正在准备下载";
        if (_installationProgress is not null)
        {
            _installationProgress.IsIndeterminate = status.Total == 0 && !status.Failed;
            _installationProgress.Maximum = Math.Max(1, status.Total);
            _installationProgress.Value = status.Done;
        }
    }

    /// <summary>
    /// Renders the progress window's content at 96 DPI into a PNG file at path, creating the folder
    /// first. Nothing is written while the window is closed.
    /// </summary>
    internal void SaveInstallationPreview(string path)
    {
        if (_installationWindow?.Content is not FrameworkElement element) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        PlayerPolishPreview.Save(element, path);
    }
}
