/*
 * The members of the watch view that its other pieces call but none of them holds: the browse
 * preferences and auto-cloud hooks the constructor installs, the season area of the detail page
 * (InstallSeasons, RenderSeasonSelection, HydrateDirectorySeasonAsync), the cloud configuration
 * install and connect that the restore paths hand on to, the playback source picker, the resume
 * checkpoint queue that ExchangeResumeDatesAsync drains, the home preview sections, the route
 * throughput test, and the Inspect entry points the preview modes drive.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

    /// <summary>
    /// The signed-in uid while it is the one the automatic cloud restore ran for; null otherwise.
    /// </summary>
    private long? AutoCloudKey => _cloudModel is { IsAuthenticated: true, Profile: { } profile } && profile.Uid == _autoCloudUid ? profile.Uid : null;

    private bool IsPlaybackRecoverable(long generation, CancellationTokenSource cancel)
    {
        var operation = new PlayerOperation(generation, cancel);
        return PlayerOperationCurrent(ref operation);
    }

    private bool IsRefreshCurrent(EmbySession session, long uid, CancellationToken token)
    {
        var request = new CloudRequest(session, uid, token);
        return CloudRequestCurrent(ref request);
    }

    /// <summary>
    /// Restores the saved sort and poster size, and keeps both saved as they change.
    /// </summary>
    private void InitializeBrowsePreferences()
    {
        WatchSortPicker.SelectedIndex = Math.Clamp(LocalPreferences.Read("watch.media-sort", 0), 0, 4);
        PosterSizePicker.SelectedIndex = Math.Clamp(LocalPreferences.Read("watch.poster-size", 1), 0, 2);
        ApplyPosterSize();
        WatchSortPicker.SelectionChanged += (_, _) => { LocalPreferences.Save("watch.media-sort", WatchSortPicker.SelectedIndex); ApplyBrowseFilters(); };
        PosterSizePicker.SelectionChanged += (_, _) => { LocalPreferences.Save("watch.poster-size", PosterSizePicker.SelectedIndex); ApplyPosterSize(); };
        UpdateSearchHistory();
    }

    private void ApplyPosterSize()
    {
        var width = new[] { 132d, 164d, 208d }[Math.Max(0, PosterSizePicker.SelectedIndex)];
        Resources["PosterWidth"] = width;
        Resources["PosterHeight"] = width * 1.5;
    }

    /// <summary>
    /// A change of account, sign-in or section, and the view becoming visible again, each run the
    /// automatic cloud restore, which itself decides whether anything is due.
    /// </summary>
    private void InitializeAutoCloud()
    {
        MainViewModel? model = null;
        void Changed(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(MainViewModel.Profile) or nameof(MainViewModel.IsAuthenticated) or nameof(MainViewModel.CurrentSection))
                _ = AutoRestoreCloudAsync();
        }
        Loaded += (_, _) =>
        {
            if (model is not null) model.PropertyChanged -= Changed;
            model = _cloudModel;
            if (model is not null) model.PropertyChanged += Changed;
        };
        Unloaded += (_, _) => { if (model is not null) model.PropertyChanged -= Changed; model = null; };
        IsVisibleChanged += (_, _) => { if (IsVisible && _loaded) _ = AutoRestoreCloudAsync(); };
    }

    private void RefreshWatchAppearance()
    {
        ApplyWatchPalette();
        ApplyPosterTone(DetailPanel.IsVisible ? DetailArtwork.Source as BitmapSource : _currentHeroImage, DetailPanel.IsVisible);
        UpdateDetailLayout();
    }

    private void SetHeroBackground(BitmapSource? image) => HeroBackground.Source = image;

    private Button LayoutButton(string text, Action onClick)
    {
        var button = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0), Style = (Style)FindResource("FlatButton") };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Keeps the cloud configuration on this machine and shows its routes.
    /// </summary>
    private void InstallCloudConfig(EmbyCloudConfig config)
    {
        _cloudStore.Save(JsonSerializer.Serialize(config));
        _cloudConfig = config;
        PopulateRoutes();
        UpdateConnection();
    }

    /// <summary>
    /// Signs in with the cloud configuration on the fastest of its routes and loads the libraries;
    /// browse state is reset only when the new session belongs to another server or user.
    /// </summary>
    private async Task ConnectCloudConfigAsync(EmbyCloudConfig config, CancellationToken token)
    {
        PlaybackStatusText.Text = "正在连接云端 Emby 线路…";
        var session = await _emby.ImportCloudAsync(config, (EmbyRoutes.SelectedItem as EmbyRoute)?.Url ?? config.ServerUrl, token);
        token.ThrowIfCancellationRequested();
        if (_session is { } prior && EmbyResumeDates.Scope(prior) != EmbyResumeDates.Scope(session)) ResetEmbyBrowseState();
        _session = session;
        ServerUrlBox.Text = session.ServerUrl; EmbyUsernameBox.Text = session.UserName; PopulateRoutes();
        UpdateConnection();
        await LoadLibrariesAsync(true);
        PlaybackStatusText.Text = "Emby 已从云端恢复：" + session.UserName + "。";
    }

    /// <summary>
    /// Measures the playing media's own route through its relay and writes the result into target.
    /// </summary>
    private async Task MeasureRouteThroughputAsync(TextBlock target, CancellationToken token)
    {
        if (_isLocalPlayback || _mediaRelay is not { } relay) { target.Text = "速度测试需要正在播放的 Emby 影片。"; return; }
        target.Text = "速度测试中…";
        try
        {
            var result = await relay.MeasureSpeedAsync(token);
            target.Text = $"速度：{result.MegabitsPerSecond:0.0} Mbit/s（{result.MegabytesPerSecond:0.0} MB/s）· 首字节 {result.FirstByteMilliseconds:0} ms";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { target.Text = "速度测试失败：" + error.Message; }
    }

    /// <summary>
    /// Lists the playing item's sources (its variants and its other versions) in the source picker
    /// and selects the one playing; local playback has none.
    /// </summary>
    private void UpdatePlaybackSources()
    {
        _suppressTrackSelection = true;
        try
        {
            _sourceChoices = _playingEmbyItem is { } item && _playback is { } playback ? EmbyVersions.Choices(item, playback) : [];
            PlaybackSourcePicker.ItemsSource = _sourceChoices;
            PlaybackSourcePicker.SelectedItem = _sourceChoices.FirstOrDefault(choice => choice.Item.Id == _playingEmbyItem?.Id && choice.MediaSourceId == _playback?.Variant.MediaSourceId);
            PlaybackSourcePicker.IsEnabled = _sourceChoices.Count > 1;
        }
        finally { _suppressTrackSelection = false; }
    }

    /// <summary>
    /// Choosing another available source plays it from the current position.
    /// </summary>
    private async void PlaybackSourcePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTrackSelection || PlaybackSourcePicker.SelectedItem is not EmbySourceChoice { IsAvailable: true } source
            || source.Item.Id == _playingEmbyItem?.Id && source.MediaSourceId == _playback?.Variant.MediaSourceId) return;
        await PlayEmbyItemAsync(source.Item with { ResumeSeconds = _videoHost.ReadSnapshot().Time }, source.MediaSourceId);
    }

    /// <summary>
    /// Queues the played-at time of the current built-in item under its position, so the portal
    /// learns when it was watched even if the server's own date lags. One row per item is kept; a
    /// frame with nothing new since the last queued one writes nothing.
    /// </summary>
    private void QueueResumeCheckpoint(MpvSnapshot snapshot)
    {
        if (_resumePlayedAt <= 0 || _playback is not { } playback || _resumePlaybackSession is not { SourceAccountId: "obvirel" } session
            || _resumePlaybackOwner <= 0 || !ResumeCurrent(session, _resumePlaybackOwner)) return;
        var position = EmbyResumeDates.Milliseconds(snapshot.Time);
        if (position == _lastQueuedPosition && _resumePlayedAt == _lastQueuedAt) return;
        var key = ResumeQueueKey(_resumePlaybackOwner, EmbyResumeDates.Scope(session));
        var rows = LocalPreferences.Read(key, Array.Empty<EmbyResumeDate>());
        LocalPreferences.Save(key, rows.Where(row => row.Id != playback.ItemId).Append(new EmbyResumeDate(playback.ItemId, position, _resumePlayedAt)).ToArray());
        (_lastQueuedPosition, _lastQueuedAt) = (position, _resumePlayedAt);
    }

    /// <summary>
    /// Reads one section of the home preview and applies it only while this preview request, its
    /// session and owner are still current and the rows changed; a failure brings the next preview
    /// forward to 20 seconds.
    /// </summary>
    private async Task RefreshWatchSectionAsync<T>(Func<Task<IReadOnlyList<T>>> read, Func<IEnumerable<T>> current, Action<IReadOnlyList<T>> apply)
    {
        var request = _homePreviewRequest; var session = _session; var owner = _autoCloudUid;
        bool Current() => request is { IsCancellationRequested: false } && ReferenceEquals(_homePreviewRequest, request) && _session == session && _autoCloudUid == owner;
        try
        {
            var rows = await read();
            if (Current() && !rows.SequenceEqual(current())) apply(rows);
        }
        catch (OperationCanceledException) when (request?.IsCancellationRequested == true) { }
        catch (Exception) { if (Current()) _homePreviewDue = DateTimeOffset.UtcNow.AddSeconds(20); }
    }

    /// <summary>
    /// The season area of a series or episode detail: versions holds the work's versions (series,
    /// or the matched episodes of an episode) and episodesBySeries the episodes of each series.
    /// The saved resource preference, else an episode's own series, picks the first version; an
    /// episode opens its own season and page, any other item its latest resumed season.
    /// </summary>
    private void InstallSeasons(EmbyItem item, IReadOnlyList<EmbyItem> versions, Dictionary<string, IReadOnlyList<EmbyItem>> episodesBySeries)
    {
        _seasonParents = versions;
        _seasonEpisodes = episodesBySeries.Values.SelectMany(episodes => episodes).DistinctBy(episode => episode.Id).ToArray();
        var preferred = LocalPreferences.Read(DetailResourcePreference, "");
        _seasonVersion = versions.FirstOrDefault(version => EmbyResourceIdentity.Key(version) == preferred) is { } saved ? SeasonKey(saved)
            : item.Type == "Episode" ? item.SeriesId : "";
        var resumed = _seasonEpisodes.Where(episode => episode.ResumeSeconds > 0 && !episode.IsPlayed).MaxBy(episode => EmbyResumeDates.Date(episode.LastPlayedDate));
        _detailSeason = item.Type == "Episode" ? item.SeasonNumber
            : resumed?.SeasonNumber ?? _seasonEpisodes.Select(episode => episode.SeasonNumber).DefaultIfEmpty().OrderBy(season => season <= 0).ThenBy(season => season).First();
        _episodeSegment = item.Type == "Episode"
            ? EmbyCatalog.EpisodePage(_seasonEpisodes.Where(episode => episode.SeasonNumber == item.SeasonNumber && episode.SeriesId == item.SeriesId), item.Id) : 0;
        RenderSeasonSelection();
    }

    /// <summary>
    /// The series an entry of _seasonParents stands for: a series itself, or an episode's series.
    /// </summary>
    private static string SeasonKey(EmbyItem version) => version.Type == "Episode" ? version.SeriesId : version.Id;

    /// <summary>
    /// Draws the season buttons, the versions that hold the selected season (best source first),
    /// and that version's episodes, and points the play button at the episode to continue: the
    /// open episode, else the one in progress, else the first unwatched, else the first.
    /// </summary>
    private void RenderSeasonSelection()
    {
        var seasons = _seasonEpisodes.Select(episode => episode.SeasonNumber).Distinct().Order().ToArray();
        DetailSeasons.Children.Clear();
        foreach (var season in seasons)
        {
            var button = new Button { Content = BangumiSeasonTitle(season), Margin = new Thickness(0, 0, 8, 8), Style = (Style)FindResource("FlatButton"),
                BorderBrush = (Brush)FindResource(season == _detailSeason ? "AccentColor" : "LineColor") };
            button.Click += (_, _) => { _detailSeason = season; _seasonVersion = ""; _episodeSegment = 0; RenderSeasonSelection(); };
            DetailSeasons.Children.Add(button);
        }
        var versions = EmbySourceOrdering.Sort(_seasonParents.Where(version => _seasonEpisodes.Any(episode => episode.SeriesId == SeasonKey(version) && episode.SeasonNumber == _detailSeason)))
            .DistinctBy(SeasonKey).ToArray();
        var selected = versions.FirstOrDefault(version => SeasonKey(version) == _seasonVersion) ?? versions.FirstOrDefault();
        DetailVersions.Children.Clear();
        DetailVersionCount.Text = versions.Length > 0 ? $"{versions.Length} 个版本" : "";
        foreach (var version in versions)
        {
            var button = new Button { Content = version.SourceLabel.Length > 0 ? version.SourceLabel : "默认片源", Width = 200, MinHeight = 48, Margin = new Thickness(0, 0, 12, 12),
                Background = (Brush)FindResource(version == selected ? "AccentSoft" : "PanelSoft"), BorderBrush = (Brush)FindResource(version == selected ? "AccentColor" : "LineColor") };
            button.Click += (_, _) =>
            {
                LocalPreferences.Save(DetailResourcePreference, EmbyResourceIdentity.Key(version));
                _seasonVersion = SeasonKey(version); _episodeSegment = 0; RenderSeasonSelection();
            };
            DetailVersions.Children.Add(button);
        }
        var episodes = selected is null ? [] : _seasonEpisodes.Where(episode => episode.SeasonNumber == _detailSeason && episode.SeriesId == SeasonKey(selected))
            .OrderBy(episode => episode.IndexNumber > 0 ? episode.IndexNumber : int.MaxValue).ToArray();
        DetailSeasonHeader.Visibility = seasons.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailEpisodeCount.Text = $"{episodes.Length} 集";
        RenderDetailSeason(episodes);
        SetDetailPlay(episodes.FirstOrDefault(episode => _detailItem is { Type: "Episode" } open && (episode.Id == open.Id || episode.IndexNumber > 0 && episode.IndexNumber == open.IndexNumber))
            ?? episodes.FirstOrDefault(episode => episode.ResumeSeconds > 0 && !episode.IsPlayed)
            ?? episodes.FirstOrDefault(episode => !episode.IsPlayed) ?? episodes.FirstOrDefault());
    }

    /// <summary>
    /// Fills in the personal state (favorite, played, resume) of a public directory detail from
    /// the session's own user data, then redraws the versions and seasons with it and re-enables
    /// play. A newer detail, or leaving it, drops the result.
    /// </summary>
    private async Task HydrateDirectorySeasonAsync()
    {
        if (_hybrid is not { } hybrid || _publicDirectoryDetail is not { } catalog || _detailItem is not { } detail || _session is not { } session) return;
        _hybridPersonalRequest?.Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_hybridLifetime?.Token ?? default);
        _hybridPersonalRequest = request;
        var generation = ++_hybridSeasonGeneration;
        var detailGeneration = _detailGeneration;
        try
        {
            // The session's own user data is read from its server into the local store, which
            // HydratePersonalAsync then merges into the catalog.
            var ids = catalog.Related.Concat(catalog.Episodes).Select(item => item.Id).ToArray();
            await _emby.GetHybridUserDataAsync(session, ids, request.Token);
            var hydrated = await hybrid.HydratePersonalAsync(catalog, ids, request.Token);
            if (generation != _hybridSeasonGeneration || detailGeneration != _detailGeneration || !ReferenceEquals(_publicDirectoryDetail, catalog)) return;
            _publicDirectoryDetail = hydrated;
            var selected = hydrated.Related.FirstOrDefault(item => item.Id == detail.Id) ?? detail;
            _detailItem = selected with { RelatedVersions = hydrated.Related };
            UpdateDetailStateButtons(selected);
            DetailStatus.Text = "";
            if (hydrated.Episodes.Count == 0) { RenderVersionButtons(hydrated.Related); SetDetailPlay(selected); return; }
            _seasonParents = hydrated.Related;
            _seasonEpisodes = hydrated.Episodes.ToArray();
            RenderSeasonSelection();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception error) { if (generation == _hybridSeasonGeneration) DetailStatus.Text = "个人观看状态更新失败：" + error.Message; }
        finally { if (ReferenceEquals(_hybridPersonalRequest, request)) _hybridPersonalRequest = null; }
    }

    /// <summary>
    /// Shows the home page over a loaded hybrid catalog, as the hybrid preview captures it.
    /// </summary>
    internal async Task InspectHybridHomeAsync(EmbySession session, EmbyHybridCatalog hybrid)
    {
        _hybridInspection = true;
        _session = session;
        if (!ReferenceEquals(_hybrid, hybrid)) { ResetHybrid(); _hybrid = hybrid; _hybridLifetime = new(); }
        ApplyHybridSnapshot(hybrid.Snapshot ?? throw new InvalidOperationException("Summary unavailable"));
        CloseDetail_Click(this, new RoutedEventArgs());
        await LoadLibraryHomeAsync();
    }

    internal void InspectHybridSeason(int season)
    {
        _detailSeason = season; _seasonVersion = ""; _episodeSegment = 0;
        RenderSeasonSelection();
    }

    /// <summary>
    /// Opens the detail of a catalog's main item through the ordinary detail path, with the catalog
    /// standing in for the lookups an offline inspection cannot make.
    /// </summary>
    internal async Task InspectPrecisionDetailAsync(EmbySession session, EmbyCatalog catalog)
    {
        _session = session;
        _inspectionCatalogs[catalog.Main.Id] = catalog;
        foreach (var (id, name) in catalog.LibraryNames) _detailLibraryNames[id] = name;
        await ShowDetailAsync(catalog.Main);
    }

    internal void InspectPrecisionScroll(double offset) => DetailPanel.ScrollToVerticalOffset(offset);

    /// <summary>
    /// Shows the home page with the catalog's versions as the hero carousel.
    /// </summary>
    internal async Task InspectPrecisionHomeAsync(EmbySession session, EmbyCatalog catalog)
    {
        if (DetailPanel.IsVisible) CloseDetail_Click(this, new RoutedEventArgs());
        _session = session;
        ShowLibraryHome();
        await RestoreHeroAsync(session);
        await PresentHeroAsync(session, catalog.Related, persist: false);
    }

    /// <summary>
    /// Scrolls the home page past the hero, where the blurred hero background is fully shown.
    /// </summary>
    internal void InspectPrecisionHomeScroll() => BrowserScroll.ScrollToVerticalOffset(HomeHero.ActualHeight);

    /// <summary>
    /// The first entry must not create the native player window, and the toolbar must sit at the
    /// top of the page.
    /// </summary>
    internal async Task InspectStartupAsync()
    {
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        UpdateLayout();
        Require(_videoHost.Parent is null && !PlayerPanel.IsVisible, "Native player created while browsing");
        Require(WatchToolbar.Margin.Top == 8, "Toolbar is not at the top of the page");
    }

    /// <summary>
    /// The player panel must appear only once a file is opened, and then hold the native player.
    /// </summary>
    internal async Task InspectPlayerStartupAsync(string fixturePath)
    {
        Require(!PlayerPanel.IsVisible, "Player visible before playback");
        await OpenMediaFilesAsync([fixturePath]);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        Require(PlayerPanel.IsVisible && _videoHost.Parent is not null, "Player not shown for playback");
    }
}
