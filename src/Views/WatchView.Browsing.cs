/*
 * Drives the browsing side of the watch view: connecting to and disconnecting from an Emby server,
 * loading libraries and their items, searching, showing the resume list, opening a series as an
 * episode list, and opening items for playback or detail. Most async paths capture the session and
 * a generation counter before awaiting. They drop their result if either changed meanwhile, so an
 * older, slower request never overwrites a newer view. Results funnel through ShowItems, which
 * keeps the full set and reapplies filters. Cancellation sources for manual connects and searches
 * are kept in fields so a newer request can cancel the older one.
 */
using System.Net;
using System.Net.Http;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    /// <summary>
    /// Re-reads the open public directory detail and merges it into the view while keeping the
    /// season, episode segment, version and scroll position. Does nothing unless refresh is idle
    /// and a detail item, hybrid source and prior directory detail all exist.
    /// </summary>
    async Task RefreshOpenDirectoryAsync(CancellationToken token)
    {
        if (!RefreshIdle || _detailItem is not { } item || _hybrid is not { } hybrid || _publicDirectoryDetail is not { } prior) return;
        // Snapshots the view state before the read, because the user may switch item, season,
        // segment or version while it runs.
        var generation = _detailGeneration;
        var season = _detailSeason;
        var segment = _episodeSegment;
        var version = _seasonVersion;
        var scroll = DetailPanel.VerticalOffset;
        var detail = await hybrid.ReadPublicDetailAsync(item.Id, token);
        // Discards the result if the read returned nothing, another detail opened, the hybrid
        // source was replaced, a refresh started, or the season, version or segment changed while
        // waiting.
        if (detail is null || generation != _detailGeneration || !ReferenceEquals(hybrid, _hybrid) ||
            !RefreshIdle || season != _detailSeason || version != _seasonVersion || segment != _episodeSegment) return;
        // Only items whose personal state is known are indexed. Ids must be unique across Related
        // and Episodes, because ToDictionary throws on a duplicate key.
        var known = prior.Related.Concat(prior.Episodes).Where(i => i.PersonalStateKnown)
            .ToDictionary(i => i.Id, StringComparer.Ordinal);
        // Copies favorite and progress from the prior copy with the same Id onto the freshly read
        // item, so the refresh keeps the user's state. Items missing from the map pass through as
        // read.
        EmbyItem Known(EmbyItem i) => known.TryGetValue(i.Id, out var old) ? i with { IsFavorite = old.IsFavorite, ResumeSeconds = old.ResumeSeconds } : i;
        var next = detail.Catalog with
        {
            Related = detail.Catalog.Related.Select(Known).ToArray(),
            Episodes = detail.Catalog.Episodes.Select(Known).ToArray()
        };
        _publicDirectoryDetail = next;
        _seasonParents = next.Related;
        _seasonEpisodes = next.Episodes.ToArray();
        // If the selected season is absent after the refresh, falls back to the first episode's
        // season, or the type's default value when there are no episodes.
        _detailSeason = _seasonEpisodes.Any(i => i.SeasonNumber == season) ? season : _seasonEpisodes.Select(i => i.SeasonNumber).FirstOrDefault();
        _episodeSegment = segment;
        _seasonVersion = version;
        // Library names are merged by key rather than replaced, so names from earlier reads stay
        // available.
        foreach (var row in next.LibraryNames) _detailLibraryNames[row.Key] = row.Value;
        RenderSeasonSelection();
        // Re-applies the offset captured before the read, after rendering has rebuilt the content.
        DetailPanel.ScrollToVerticalOffset(scroll);
    }

    /// <summary>
    /// Rebuilds the cast strip from scratch, with one 84-wide card per person showing a photo, a
    /// name and a role, each text trimmed with an ellipsis.
    /// </summary>
    void RenderDirectoryPeople(EmbyItem item)
    {
        DetailPeople.Children.Clear();
        foreach (var person in item.People)
        {
            var card = new StackPanel { Width = 84, Margin = new Thickness(0, 0, 16, 0) };
            // A corner radius of half the 64-pixel size, together with ClipToBounds, renders the
            // square image as a circle.
            card.Children.Add(new RoundedBorder { Width = 64, Height = 64, CornerRadius = new CornerRadius(32), ClipToBounds = true,
                Child = new RemoteImage { Width = 64, Height = 64, SourceUrl = person.ImageUrl, Stretch = System.Windows.Media.Stretch.UniformToFill } });
            card.Children.Add(new TextBlock { Text = person.Name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            card.Children.Add(new TextBlock { Text = person.Role, FontSize = 10, Opacity = .65, TextTrimming = TextTrimming.CharacterEllipsis });
            DetailPeople.Children.Add(card);
        }
    }

    /// <summary>
    /// Opens an item by Id, playing it by default or showing its detail when play is false. Any
    /// failure appears as a status message and is not thrown.
    /// </summary>
    public async Task OpenEmbyItemAsync(string id, bool play = true)
    {
        try
        {
            // Yields until the dispatcher has run Loaded-priority work, so the view is loaded
            // before any session work starts.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            // Attempts the automatic cloud restore only when there is no session yet. _session is
            // re-read afterwards because the restore may set it.
            if (_session is null) await AutoRestoreCloudAsync();
            var session = _session;
            if (session is null) { BrowserStatusText.Text = "请先连接 Emby。"; return; }
            var item = await _emby.GetItemDetailAsync(session, id);
            // Abandons the open if the session changed during the fetch or the cloud model is not
            // authenticated.
            if (_session != session || _cloudModel?.IsAuthenticated != true) return;
            if (play) await PlayEmbyItemAsync(item);
            else await ShowDetailAsync(item);
        }
        catch (Exception exception) { BrowserStatusText.Text = "打开影片失败：" + exception.Message; }
    }

    /// <summary>
    /// Runs setup only on the first Loaded event, since WPF can raise Loaded more than once. In
    /// offline chat inspection mode, _restoreTask is set to a completed task, so code awaiting it
    /// does not wait.
    /// </summary>
    async void WatchRoot_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        _timer.Start();
        StartWatchDropTimer();
        if (App.IsOfflineChatInspection) { _restoreTask = Task.CompletedTask; return; }
        RestoreCloudSettings();
        await AutoRestoreCloudAsync();
    }

    /// <summary>
    /// Restores the saved resume session and loads its libraries.
    /// </summary>
    async Task RestoreEmbyAsync()
    {
        try
        {
            _session = RestoreResumeSession();
            if (_session is null) return;
            ServerUrlBox.Text = _session.ServerUrl;
            PopulateRoutes();
            EmbyUsernameBox.Text = _session.UserName;
            await LoadLibrariesAsync(true);
            PlaybackStatusText.Text = "已连接 Emby：" + _session.UserName + "。";
            UpdateConnection();
        }
        catch (Exception exception)
        {
            // Only Unauthorized or Forbidden marks the stored session as rejected, which drops it
            // and logs out. Any other error keeps the credentials so a later refresh can retry.
            var sessionRejected = exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };
            if (sessionRejected) { _session = null; _emby.Logout(); }
            UpdateConnection();
            BrowserStatusText.Text = exception.Message;
            // The playback status text is left untouched during local playback.
            if (!_isLocalPlayback) PlaybackStatusText.Text = sessionRejected ? "Emby 会话已失效，请重新连接。" : "Emby 暂时无法连接，已保留登录信息，请刷新重试。";
        }
    }

    /// <summary>
    /// A new connect cancels any connect already in flight. The finally clears _manualConnection
    /// only if it still holds this request, so a newer connect stays reachable.
    /// </summary>
    async void ConnectEmby_Click(object sender, RoutedEventArgs e)
    {
        using var request = new CancellationTokenSource();
        _manualConnection?.Cancel(); _manualConnection = request;
        ConnectButton.IsEnabled = false;
        PlaybackStatusText.Text = "正在连接 Emby 并读取媒体库…";
        try
        {
            EmbySession session;
            // When the typed user name matches the cloud config's login, the cloud config is
            // imported with the typed password. Otherwise a plain username and password
            // authentication runs.
            session = _cloudConfig is not null && EmbyUsernameBox.Text.Trim() ==
                _cloudConfig.LoginName
                ? await _emby.ImportCloudAsync(_cloudConfig with
                {
                    Password = EmbyPasswordBox.Password
                }, ServerUrlBox.Text, request.Token)
                : await _emby.AuthenticateAsync(ServerUrlBox.Text, EmbyUsernameBox.Text, EmbyPasswordBox.Password,
                    request.Token);
            // Stops here if a newer connect or a disconnect cancelled this one during the await.
            // The filtered catch swallows that cancellation.
            request.Token.ThrowIfCancellationRequested();
            // Browse state is reset only when the resume scope of the new session differs from the
            // previous one.
            if (_session is { } prior && EmbyResumeDates.Scope(prior) != EmbyResumeDates.Scope(session)) ResetEmbyBrowseState();
            _session = session;
            ServerUrlBox.Text = _session.ServerUrl; PopulateRoutes(); EmbyPasswordBox.Clear();
            await LoadLibrariesAsync(true);
            PlaybackStatusText.Text = "Emby 已连接：" + _session.UserName + "。访问令牌已保存到 Windows 凭据管理器。";
            UpdateConnection();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception exception)
        {
            PlaybackStatusText.Text = "Emby 连接失败：" + exception.Message;
            BrowserStatusText.Text = PlaybackStatusText.Text;
        }
        finally { if (ReferenceEquals(_manualConnection, request)) _manualConnection = null; ConnectButton.IsEnabled = true; }
    }

    /// <summary>
    /// Cancels pending automatic and manual connects and records the current cloud Uid (0 when
    /// none) in _cloudSuppressedUid. It then stops reporting and any playback, clears every browse
    /// collection and logs out.
    /// </summary>
    async void DisconnectEmby_Click(object sender, RoutedEventArgs e)
    {
        _autoCloudRequest?.Cancel(); _manualConnection?.Cancel();
        _cloudSuppressedUid = _cloudModel?.Profile?.Uid ?? 0;
        // Whether playback was active is captured before the awaits below.
        var stopCurrentPlayback = _playback is not null;
        await StopEmbyReportAsync();
        if (stopCurrentPlayback)
        {
            // A failure to stop the video host is shown, but the logout still proceeds.
            try { await _videoHost.StopAsync(); }
            catch (Exception exception) { PlaybackStatusText.Text = exception.Message; }
        }
        ResetEmbyBrowseState();
        _emby.Logout(); _session = null;
        _libraries.Clear(); _items.Clear(); _shelves.Clear();
        _resumeItems.Clear(); _favorites.Clear();
        UpdateConnection();
        PlaybackStatusText.Text = "Emby 已退出；Windows 凭据管理器中的访问令牌已清除。";
    }

    /// <summary>
    /// The library list is replaced only if both the session and _autoCloudUid are unchanged after
    /// the fetch.
    /// </summary>
    async Task LoadLibrariesAsync(bool selectFirst)
    {
        ReloadLibraryOrder();
        if (_session is null) return;
        var session = _session;
        var owner = _autoCloudUid;
        // A successful hybrid load supplies the libraries, so the regular Emby request is skipped.
        if (await PrepareHybridCatalogAsync(session, default)) { UpdateConnection(); await LoadLibraryHomeAsync(); return; }
        if (session != _session) return;
        var loaded = await _emby.GetLibrariesAsync(session);
        if (session != _session || owner != _autoCloudUid) return;
        _libraries.Clear();
        foreach (var library in loaded) _libraries.Add(library);
        UpdateConnection();
        await LoadLibraryHomeAsync();
    }

    async void LibraryPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching library leaves episode mode and drops any running search and active filters
        // before loading.
        if (LibraryPicker.SelectedItem is not EmbyLibrary library || _session is null) return;
        _showingEpisodes = false;
        CancelSearchRequest();
        _activeFilters.Clear();
        ShowLibraryGrid();
        BackToLibraryButton.ClearValue(VisibilityProperty);
        LibraryTitleText.Text = library.Name;
        await LoadLibraryItemsAsync(library);
    }

    async Task LoadLibraryItemsAsync(EmbyLibrary library)
    {
        if (_session is null) return;
        // Incrementing the counter makes any older library load or series open ignore its own
        // result.
        var generation = ++_browseGeneration;
        var session = _session;
        ChangeBrowseLocation("library|" + library.Id);
        ItemCountText.Text = "正在读取媒体…";
        try
        {
            // Hybrid browsing filters the in-memory directory by library, except the virtual
            // recently-added id, which keeps every item. The classified library uses cached works.
            // Any other library is fetched, with inferred episodes excluded.
            var items = HybridBrowsing ? _directDirectory.Where(i => library.Id == "obvirel.virtual.recently-added" || i.LibraryId == library.Id).ToArray()
                : library.Id == ClassifiedLibraryId ? _classifiedWorks : (await _emby.GetLibraryItemsAsync(session, library.Id)).Where(i => !EmbyEpisodeIdentity.PlaybackEpisode(i).InferredEpisode).ToArray();
            // Also skips the result if the library grid is no longer visible.
            if (generation != _browseGeneration || session != _session || LibraryGridPanel.Visibility != Visibility.Visible) return;
            ShowItems(items);
            RestoreBrowserPosition();
            // N0 adds group separators, so 1234 items shows as 1,234 under an English culture.
            ItemCountText.Text = $"{items.Length:N0} 项 · 双击打开或播放";
        }
        catch (Exception exception) { if (generation == _browseGeneration) ItemCountText.Text = "读取媒体库失败：" + exception.Message; }
    }

    void ShowItems(IEnumerable<EmbyItem> items)
    {
        // Keeps the unfiltered set so filters can be reapplied without refetching.
        _allItems = items.ToArray();
        ApplyBrowseFilters();
    }

    async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SearchAsync();
    }

    /// <summary>
    /// Bumping the generation also invalidates a search that is already past its cancellation
    /// point.
    /// </summary>
    void CancelSearchRequest() { _searchRequest?.Cancel(); _searchGeneration++; }

    async Task SearchAsync()
    {
        // In multi-library mode, a search restarts paging at page 0 instead of running a text
        // query.
        if (_multiLibrary is not null)
        {
            _multiPage = 0;
            await ReadMultiLibraryPageAsync(0);
            return;
        }
        if (_session is null && !MultiEmbyEnabled) { PlaybackStatusText.Text = "请先连接 Emby 服务器。"; return; }
        _showMultiResumeGrid = false;
        MediaList.ItemsSource = _items;
        CancelSearchRequest();
        using var request = new CancellationTokenSource(); _searchRequest = request;
        // browse is one past the current browse generation, and results apply only when
        // _browseGeneration equals it. For example, a value of 7 now means results show only at 8.
        var session = _session; var term = SearchBox.Text.Trim(); var generation = ++_searchGeneration; var browse = _browseGeneration + 1;
        _filterGeneration++;
        _submittedSearch = term;
        // An empty term acts as clearing the search.
        if (term.Length == 0) { _searchRequest = null; ClearSearch_Click(this, new RoutedEventArgs()); return; }
        LibraryTitleText.Text = "搜索结果";
        ShowLibraryGrid();
        BackToLibraryButton.ClearValue(VisibilityProperty);
        ItemCountText.Text = "正在搜索…";
        try
        {
            var hybrid = HybridBrowsing ? _directDirectory.Where(i => i.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                i.DisplayTitle.Contains(term, StringComparison.CurrentCultureIgnoreCase)).ToArray() : Array.Empty<EmbyItem>();
            // With several servers, all of them are searched. Otherwise local hybrid matches win,
            // and the server is queried only when there are none.
            var items = MultiEmbyEnabled
                ? await SearchAllEmbyAsync(term, request.Token)
                : hybrid.Length != 0 ? hybrid : await _emby.SearchAsync(session, term, request.Token);
            if (_session != session || generation != _searchGeneration || browse != _browseGeneration || SearchPanel.Visibility != Visibility.Visible) return;
            ShowItems(items);
            SaveRecentSearch(term);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // For a failed but still-current search, shows local directory matches on name or
            // series name, and keeps the current list when none match.
            if (_session == session && generation == _searchGeneration && browse == _browseGeneration && SearchPanel.IsVisible)
            {
                var hybridFallback = _directDirectory.Where(i => i.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                    || i.SeriesName.Contains(term, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                if (hybridFallback.Length != 0) ShowItems(hybridFallback);
                ItemCountText.Text = "搜索失败，已保留可用结果，可重新搜索：" + exception.Message;
            }
        }
        finally { if (ReferenceEquals(_searchRequest, request)) _searchRequest = null; }
    }

    async void ContinueWatching_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) { PlaybackStatusText.Text = "请先连接 Emby 服务器。"; return; }
        LibraryTitleText.Text = "继续观看";
        BackToLibraryButton.ClearValue(VisibilityProperty);
        ItemCountText.Text = "正在读取续播列表…";
        // With several servers, the combined resume view takes over.
        if (MultiEmbyEnabled)
        {
            MultiResumeAll_Click(sender, e);
            return;
        }
        var session = _session;
        var owner = ResumeOwner;
        try
        {
            // Shows the synced list only if the session and resume owner are unchanged after the
            // read.
            var items = await ReadSyncedResumeAsync(session);
            if (!ResumeCurrent(session, owner)) return;
            ApplyResumeList(items);
            ShowItems(_resumeItems.ToArray());
            ItemCountText.Text = $"{_resumeItems.Count:N0} 部待续播";
        }
        catch (OperationCanceledException) when (!ResumeCurrent(session, owner)) { }
        catch (Exception exception) { ItemCountText.Text = "读取续播列表失败：" + exception.Message; }
    }

    async void PlaySelected_Click(object sender, RoutedEventArgs e)
    {
        if (MediaList.SelectedItem is EmbyItem item) await OpenItemAsync(item);
        else PlaybackStatusText.Text = "先从左侧选择一项媒体。";
    }

    async void MediaList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (MediaList.SelectedItem is EmbyItem item) await OpenItemAsync(item);
    }

    /// <summary>
    /// Series open as an episode list and every other type plays directly. The type comparison
    /// ignores case.
    /// </summary>
    async Task OpenItemAsync(EmbyItem item)
    {
        if (_session is null) { PlaybackStatusText.Text = "请先连接 Emby 服务器。"; return; }
        if (item.Type.Equals("Series", StringComparison.OrdinalIgnoreCase)) await OpenSeriesAsync(item);
        else await PlayEmbyItemAsync(item);
    }

    async Task OpenSeriesAsync(EmbyItem series)
    {
        if (_session is null) return;
        var generation = ++_browseGeneration;
        var session = _session;
        ItemCountText.Text = "正在读取《" + series.Name + "》的剧集…";
        try
        {
            // Episodes of every version in the metadata are merged into a single list by
            // EmbyCatalog.MergeEpisodes.
            var cache = await LoadVersionMetadataAsync(session, series);
            var filtered = EmbyCatalog.MergeEpisodes(cache.Groups.Values.SelectMany(items => items));
            if (generation != _browseGeneration || session != _session) return;
            // An empty merge only reports the situation and leaves the current view as it is.
            if (filtered.Count == 0) { ItemCountText.Text = "此剧集没有可播放的单集。"; return; }
            _showingEpisodes = true;
            DetailPanel.Visibility = Visibility.Collapsed;
            BrowserPanel.Visibility = Visibility.Visible;
            ShowLibraryGrid();
            BackToLibraryButton.ClearValue(VisibilityProperty);
            LibraryTitleText.Text = series.Name;
            ShowItems(filtered);
            ItemCountText.Text = $"{filtered.Count:N0} 集 · 选择后播放";
        }
        catch (Exception exception) { if (generation == _browseGeneration) ItemCountText.Text = "读取剧集失败：" + exception.Message; }
    }

    async void BackToLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Outside episode mode, Back returns to the library home. From episodes it reloads the
        // selected library, and with none selected it only clears episode mode.
        if (!_showingEpisodes) { ShowLibraryHome(); return; }
        var library = LibraryPicker.SelectedItem as EmbyLibrary;
        _showingEpisodes = false;
        BackToLibraryButton.ClearValue(VisibilityProperty);
        if (library is not null)
        {
            LibraryTitleText.Text = library.Name;
            await LoadLibraryItemsAsync(library);
        }
    }
}
