/*
 * Runs the playback side of the viewing screen. It builds a local file queue or steps through a
 * server item queue, starts items through the mpv host, and passes transport, volume, seek and
 * track controls to that host. A 400 ms timer polls the player's snapshot to update the slider,
 * labels and track pickers. While a server session is reporting, the same timer sends pause
 * events, periodic progress, and a stop near the end. Player call failures are caught and shown in
 * the status text instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
namespace PelleNor.Views;
public sealed partial class WatchView
{
private readonly WindowsCredentialStore _embyOwner = new("PelleNor/EmbyOwner");
private IReadOnlyList<EmbyItem> _preparedGroups = Array.Empty<EmbyItem>();
private readonly Dictionary<string, EmbyCatalog> _inspectionCatalogs = new();
private readonly WindowsCredentialStore _cloudStore = new("PelleNor/EmbyCloudConfig");
/// <summary>
/// Browse preferences are read once, when the view is built. The second argument is the default
/// used when nothing is stored.
/// </summary>
private string[] _customMediaOrder = LocalPreferences.Read<string[]>("watch.custom-media-order", Array.Empty<string>());
private bool _mediaReverse = LocalPreferences.Read("watch.media-reverse", false);
private int _homeSort = LocalPreferences.Read("watch.home-sort", 0);
private bool _homeReverse = LocalPreferences.Read("watch.home-reverse", false);
private readonly Dictionary<string, string> _detailLibraryNames = new();
private EmbyItem[] _directDirectory = Array.Empty<EmbyItem>();
private EmbyItem[] _classifiedWorks = Array.Empty<EmbyItem>();
private readonly Dictionary<string, IReadOnlyList<EmbyItem>> _episodeContexts = new();
private readonly Dictionary<string, DateTime> _episodeContextTime = new();
private string _submittedSearch = "";
private string _episodeViewportKey = "";
private readonly ObservableCollection<EmbyItem> _favorites = new();
private IReadOnlyList<EmbyUpdateCard> _homePreviewUpdates = Array.Empty<EmbyUpdateCard>();
private string _hybridIdentity = "";
private LibraryLayout _libraryLayout = LibraryLayout.Empty;
private IReadOnlyList<EmbyShelf> _allShelves = Array.Empty<EmbyShelf>();
private readonly DispatcherTimer _layoutTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
private EmbyServerAccount[] _externalEmby = Array.Empty<EmbyServerAccount>();
/// <summary>
/// The external server maps compare keys by exact ordinal match, so keys that differ only in case
/// are kept as separate entries.
/// </summary>
private readonly Dictionary<string, EmbyServerFeed> _externalFeeds = new(StringComparer.Ordinal);
private readonly Dictionary<string, string> _externalErrors = new(StringComparer.Ordinal);
private string _activeEmbyServer = "obvirel";
private IReadOnlyList<EmbyItem> _builtInResume = Array.Empty<EmbyItem>();
private IReadOnlyList<EmbyItem> _builtInFavorites = Array.Empty<EmbyItem>();
private IReadOnlyList<EmbyShelf> _builtInShelves = Array.Empty<EmbyShelf>();
private readonly Dictionary<string, EmbySession> _selectedExternalRoute = new(StringComparer.Ordinal);
private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
private readonly Dictionary<string, WatchRefreshState> _detailRefreshState = new();
private bool _refreshEntry = true;
private readonly MpvVideoHost _videoHost = new();
private readonly EmbyService _emby = new(new WindowsCredentialStore("PelleNor/EmbySession"), null);
/// <summary>
/// Drives PlaybackTimer_Tick. It is subscribed in the constructor but is not started here.
/// </summary>
private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
private readonly ObservableCollection<EmbyLibrary> _libraries = new();
private readonly ObservableCollection<EmbyItem> _items = new();
private readonly ObservableCollection<EmbyShelf> _shelves = new();
private readonly ObservableCollection<EmbyItem> _resumeItems = new();
private IReadOnlyList<EmbyItem> _allItems = Array.Empty<EmbyItem>();
private readonly HashSet<string> _activeFilters = new();
private readonly ObservableCollection<MpvTrack> _audioTracks = new();
private readonly ObservableCollection<MpvTrack> _subtitleTracks = new();
/// <summary>
/// The local queue and the server queue each keep their own index. A value of -1 means no position
/// in that queue, and the Previous and Next bounds checks treat it as nothing to step from.
/// </summary>
private readonly List<string> _localQueue = new();
private IReadOnlyList<EmbyItem> _embyQueue = Array.Empty<EmbyItem>();
private int _localIndex = -1;
private int _embyIndex = -1;
/// <summary>
/// MinValue makes the first timer tick rebuild the track lists at once, because more than 5 seconds
/// have passed since MinValue.
/// </summary>
private DateTime _lastTrackRefresh = DateTime.MinValue;
private DateTime _lastProgressReport = DateTime.MinValue;
private double _lastVolume = 100;
/// <summary>
/// The playback rate is taken from saved player preferences when the view is built.
/// </summary>
private double _rate = PlayerPreferences.Load().Speed;
private string _aspect = "-1";
private bool _windowForeground = true;
/// <summary>
/// Holds a single slot, so only one caller can hold this semaphore at a time.
/// </summary>
private readonly SemaphoreSlim _resumeExchange = new(1);
private readonly DispatcherTimer _watchDropTimer = new() { Interval = TimeSpan.FromSeconds(1) };
private readonly Canvas _watchDrops = new() { IsHitTestVisible = true };
private readonly Border _playerFeedback = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)), CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 12, 18, 12), IsHitTestVisible = false };
private string _watchKey = "";
private long _watchTick = Environment.TickCount64;
private string _dropId = "";
private readonly WatchDropDailyLimit _watchDailyLimit = new(null, null);
private readonly Dictionary<string, double> _scrollPositions = new();
private string _scrollLocation = "home";
private readonly Dictionary<string, double> _gridScrollPositions = new();
private EmbyItem[] _seasonEpisodes = Array.Empty<EmbyItem>();
private IReadOnlyList<EmbyItem> _seasonParents = Array.Empty<EmbyItem>();
private string _seasonVersion = "";
private IReadOnlyList<EmbySourceChoice> _sourceChoices = Array.Empty<EmbySourceChoice>();
private string _sharedCatalogIdentity = "";

public WatchView()
{
    InitializeComponent();
    ApplyWatchPalette();
    AppAppearance.InstallDark(PlayerPanel);
    InitializeArtworkScheduling();
    InitializeWatchRefresh();
    SearchBox.TextChanged += (_, _) =>
    {
        // When the search box is emptied, the pending search request is cancelled and the
        // remembered query is reset. The search panel's count text is replaced only while that
        // panel is shown.
        if (SearchBox.Text.Length == 0)
        {
            CancelSearchRequest();
            _submittedSearch = "";
            if (SearchPanel.IsVisible) ItemCountText.Text = "输入关键词后搜索";
        }
    };
    // Subscribing on Loaded and unsubscribing on Unloaded keeps the static appearance event from
    // updating a view that is off screen. The immediate refresh picks up any change that happened
    // while the view was unloaded.
    Loaded += (_, _) => { AppAppearance.Changed += RefreshWatchAppearance; RefreshWatchAppearance(); };
    Unloaded += (_, _) => AppAppearance.Changed -= RefreshWatchAppearance;
    SetResourceReference(BackgroundProperty, "AppBackground");
    InitializeHero();
    LibraryGridPanel.IsVisibleChanged += (_, _) => SetBrowserEdge(LibraryGridPanel.IsVisible && _libraryChromeHidden);
    InitializeBrowsePreferences();
    InitializeAutoCloud();
    InitializeLibraryOrderSync();
    // Every host status message goes to the player status line. Only messages with one particular
    // prefix are also copied to the playback status text.
    _videoHost.StatusChanged += message =>
    {
        PlayerStatusText.Text = message;
        if (message.StartsWith("媒体")) PlaybackStatusText.Text = message;
    };
    // Each picker and list is bound to its observable collection, so later Add or Clear calls on
    // those collections update the UI without rebinding.
    LibraryPicker.ItemsSource = _libraries;
    MediaList.ItemsSource = _items;
    ResumeList.ItemsSource = _resumeItems;
    FavoritesList.ItemsSource = _favorites;
    ShelfList.ItemsSource = _shelves;
    AudioTrackPicker.ItemsSource = _audioTracks;
    SubtitleTrackPicker.ItemsSource = _subtitleTracks;
    _timer.Tick += PlaybackTimer_Tick;
}

public async Task OpenMediaFilesAsync(IEnumerable<string> paths)
{
    // Paths that do not exist on disk are dropped. If none remain, the current queue and playback
    // are left untouched.
    var files = paths.Where(File.Exists).ToArray();
    if (files.Length == 0) return;
    // Server reporting is stopped before the queue is replaced, so the item being left is closed
    // out first.
    await StopEmbyReportAsync();
    _localQueue.Clear();
    _localQueue.AddRange(files);
    await PlayLocalAtIndexAsync(0);
}

private async void OpenLocal_Click(object sender, RoutedEventArgs e)
{
    var dialog = new Microsoft.Win32.OpenFileDialog
    {
        Title = "打开视频、音频或光盘镜像",
        Filter = "媒体文件|*.mkv;*.mp4;*.m4v;*.mov;*.avi;*.ts;*.m2ts;*.webm;*.mp3;*.flac;*.wav;*.m4a;*.aac;*.iso|所有文件|*.*",
        CheckFileExists = true,
        Multiselect = true
    };
    // A cancelled dialog leaves everything as it was. CheckFileExists means the chosen names are
    // not filtered again here, unlike OpenMediaFilesAsync.
    if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
    await StopEmbyReportAsync();
    _localQueue.Clear();
    _localQueue.AddRange(dialog.FileNames);
    _localIndex = 0;
    await PlayLocalAtIndexAsync(0);
}

private async Task PlayLocalAtIndexAsync(int index)
{
    // NewPlaybackGeneration runs before the range check, so an out-of-range index still calls it
    // and then returns without changing the queue position.
    NewPlaybackGeneration(); if (index < 0 || index >= _localQueue.Count) return;
    _localIndex = index;
    // Marking the playback as local and clearing the server playback fields makes Previous and
    // Next use the local queue. It also makes the timer's reporting checks, which require
    // _playback, skip this item.
    _isLocalPlayback = true;
    _playback = null;
    _playingEmbyItem = null;
    UpdatePlaybackSources();
    var path = _localQueue[index];
    // Only the .iso extension is checked, ignoring case, so a disc image under any other extension
    // is played as an ordinary file without the disc menu button.
    _isIso = Path.GetExtension(path).Equals(".iso", StringComparison.OrdinalIgnoreCase);
    DiscMenuButton.Visibility = _isIso ? Visibility.Visible : Visibility.Collapsed;
    NowPlayingText.Text = Path.GetFileName(path);
    PlaybackStatusText.Text = _isIso
        ? "正在打开 ISO 光盘镜像；mpv 会读取默认片目，可用“光盘菜单”打开导航菜单。"
        : "正在打开本地媒体…";
    try
    {
        // The order matters. The player surface is shown first, the file is then opened, and the
        // saved rate is applied only after PlayAsync, so it applies to the newly loaded media.
        await ShowPlayerAsync();
        await _videoHost.PlayAsync(path);
        await ApplyPlaybackRateAsync();
        SetPlayerBusy(false);
    }
    catch (Exception ex)
    {
        PlayerStatusText.Text = PlaybackStatusText.Text = "本地播放失败：" + ex.Message;
        SetPlayerBusy(false, PlaybackStatusText.Text);
    }
}

private async void PlayPause_Click(object sender, RoutedEventArgs e)
{
    try { await _videoHost.TogglePauseAsync(); }
    catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
}

private async void Stop_Click(object sender, RoutedEventArgs e)
{
    NewPlaybackGeneration();
    await StopEmbyReportAsync();
    try { await _videoHost.StopAsync(); }
    catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
}

private async void SeekBack_Click(object sender, RoutedEventArgs e) => await SeekRelativeAsync(-10);
private async void SeekForward_Click(object sender, RoutedEventArgs e) => await SeekRelativeAsync(30);
/// <summary>
/// Both seek buttons pass an offset with the flag false, giving -10 seconds back and +30 seconds
/// forward. The position slider passes its absolute value with the flag true.
/// </summary>
private async Task SeekRelativeAsync(double seconds)
{
    try { await _videoHost.SeekAsync(seconds, false); }
    catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
}

private async void Previous_Click(object sender, RoutedEventArgs e)
{
    // Stepping back needs a current index above zero. For the server queue, the index must also
    // still be within the queue, so a queue that has shrunk below the index does nothing.
    if (_isLocalPlayback) { if (_localIndex > 0) await PlayLocalAtIndexAsync(_localIndex - 1); }
    else if (_embyIndex > 0 && _embyIndex < _embyQueue.Count) await PlayEmbyItemAsync(_embyQueue[_embyIndex - 1]);
}

private async void Next_Click(object sender, RoutedEventArgs e)
{
    // Index -1 fails the check for the server queue, so Next does nothing until a queue item has
    // been played. At the last item, index + 1 equals Count and the call is skipped.
    if (_isLocalPlayback) { if (_localIndex + 1 < _localQueue.Count) await PlayLocalAtIndexAsync(_localIndex + 1); }
    else if (_embyIndex >= 0 && _embyIndex + 1 < _embyQueue.Count) await PlayEmbyItemAsync(_embyQueue[_embyIndex + 1]);
}

private async void DiscMenu_Click(object sender, RoutedEventArgs e)
{
    try { await _videoHost.ShowDiscMenuAsync(); }
    catch (Exception ex) { PlaybackStatusText.Text = "光盘菜单不可用：" + ex.Message; }
}

private async void OpenSubtitle_Click(object sender, RoutedEventArgs e)
{
    var dialog = new Microsoft.Win32.OpenFileDialog
    {
        Title = "加载外挂字幕",
        Filter = "字幕文件|*.srt;*.ass;*.ssa;*.vtt;*.sup;*.sub|所有文件|*.*",
        CheckFileExists = true
    };
    if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
    try
    {
        await _videoHost.AddSubtitleAsync(dialog.FileName);
        PlaybackStatusText.Text = "已添加字幕：" + Path.GetFileName(dialog.FileName);
        // Resetting the refresh time makes the next timer tick, within about 400 ms, rebuild the
        // track pickers so they include the added file.
        _lastTrackRefresh = DateTime.MinValue;
    }
    catch (Exception ex) { PlaybackStatusText.Text = "加载字幕失败：" + ex.Message; }
}

private async void OpenAudio_Click(object sender, RoutedEventArgs e)
{
    var dialog = new Microsoft.Win32.OpenFileDialog
    {
        Title = "加载外挂音轨",
        Filter = "音频文件|*.aac;*.ac3;*.dts;*.flac;*.m4a;*.mka;*.mp3;*.ogg;*.opus;*.wav|所有文件|*.*",
        CheckFileExists = true
    };
    if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
    try
    {
        await _videoHost.AddAudioAsync(dialog.FileName);
        PlaybackStatusText.Text = "已添加音轨：" + Path.GetFileName(dialog.FileName);
        _lastTrackRefresh = DateTime.MinValue;
    }
    catch (Exception ex) { PlaybackStatusText.Text = "加载音轨失败：" + ex.Message; }
}

private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
{
    // Changes are ignored until the host is ready. In bitstream mode only a hint is shown and
    // _lastVolume keeps its old value.
    if (!_videoHost.IsReady) return;
    if (_videoHost.IsBitstream) { ShowPlayerFeedback("源码直通：请在功放上调节音量"); return; }
    try
    {
        _lastVolume = VolumeSlider.Value;
        // The label is checked for null in case this handler fires before the label field has been
        // assigned.
        if (VolumeLabel is not null) VolumeLabel.Text = $"{_lastVolume:0}%";
        _videoHost.SetVolume(_lastVolume);
    }
    catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
}

private async void Mute_Click(object sender, RoutedEventArgs e)
{
    try
    {
        // The mute state is read from the host's current snapshot and inverted, so the button
        // follows the player even if mute was changed elsewhere.
        var muted = !_videoHost.ReadSnapshot().Muted;
        await _videoHost.SetMuteAsync(muted);
        MuteButton.Content = muted ? "取消静音" : "静音";
    }
    catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
}

/// <summary>
/// While _seeking is set, the timer stops moving the slider and ValueChanged shows the dragged time
/// instead. The actual seek waits for mouse up.
/// </summary>
private void PositionSlider_MouseDown(object sender, MouseButtonEventArgs e) => _seeking = true;
private async void PositionSlider_MouseUp(object sender, MouseButtonEventArgs e)
{
    // A mouse up without a matching press on the slider does nothing. The flag is cleared before
    // the await so the timer can resume updating.
    if (!_seeking) return;
    _seeking = false;
    try { await _videoHost.SeekAsync(PositionSlider.Value, true); }
    catch (Exception ex) { PlaybackStatusText.Text = ex.Message; }
}
private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
{
    if (_seeking) PositionText.Text = EmbyItem.FormatTime(PositionSlider.Value);
}

private async void AudioTrackPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // While _suppressTrackSelection is set, selection changes are ignored and nothing is sent to
    // the player.
    if (_suppressTrackSelection || AudioTrackPicker.SelectedItem is not MpvTrack track) return;
    try { await _videoHost.SelectTrackAsync(track); }
    catch (Exception ex) { PlaybackStatusText.Text = "切换音轨失败：" + ex.Message; }
}

private async void SubtitleTrackPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    if (_suppressTrackSelection || SubtitleTrackPicker.SelectedItem is not MpvTrack track) return;
    try
    {
        // A subtitle entry with Id 0 disables subtitles instead of selecting a track.
        if (track.Id == 0) await _videoHost.DisableSubtitlesAsync();
        else await _videoHost.SelectTrackAsync(track);
    }
    catch (Exception ex) { PlaybackStatusText.Text = "切换字幕失败：" + ex.Message; }
}

private async void PlaybackTimer_Tick(object? sender, EventArgs e)
{
    // The overlay is positioned on every tick, even while a previous poll is still running or the
    // player is not ready.
    PositionPlayerOverlay();
    // Each poll awaits the player, and a poll can outlast the 400 ms interval. _polling keeps
    // ticks from overlapping, and the finally block always clears it.
    if (_polling || !_videoHost.IsReady) return;
    _polling = true;
    try
    {
        await _videoHost.RefreshAudioAsync();
        var snapshot = _videoHost.ReadSnapshot();
        // _playback is captured before the awaits. If a different item starts during them, the
        // check below returns before this snapshot can be reported against the new item.
        var sampledPlayback = _playback;
        UpdatePipControls(snapshot);
        VolumeButton.ToolTip = _videoHost.AudioStatus;
        if (Environment.TickCount64 >= _feedbackExpires) _playerFeedback.Visibility = Visibility.Collapsed;
        VolumeLabel.Text = _videoHost.IsBitstream ? "源码"
            : snapshot.Muted ? "静音" : $"{snapshot.Volume:0}%";
        // The slider maximum is at least 1, so an unknown duration of 0 still gives a valid range.
        // For example, duration 0 and time 3 give a maximum of 1 and a value of 1.
        if (!_seeking && PlayerTransport.IsVisible)
        { PositionSlider.Maximum = Math.Max(1, snapshot.Duration); PositionSlider.Value = Math.Clamp(snapshot.Time, 0, PositionSlider.Maximum); PositionText.Text = EmbyItem.FormatTime(snapshot.Time); }
        DurationText.Text = EmbyItem.FormatTime(snapshot.Duration);
        PlayPauseIcon.Kind = snapshot.Paused ? "play" : "pause";
        PlayPauseButton.ToolTip = snapshot.Paused ? "继续播放（空格）" : "暂停（空格）";
        UpdatePlayerActions();
        await CheckSleepTimerAsync();
        MuteButton.Content = snapshot.Muted ? "取消静音" : "静音";
        // Track lists are rebuilt at most once every 5 seconds, or sooner after _lastTrackRefresh
        // is reset.
        if (DateTime.Now - _lastTrackRefresh > TimeSpan.FromSeconds(5))
        {
            _lastTrackRefresh = DateTime.Now;
            await RefreshTracksAsync();
        }
        if (!ReferenceEquals(sampledPlayback, _playback)) return;
        // When ObserveResumeFrame reports true, a Pause event is sent and the progress timestamp
        // is reset, which pushes the next periodic report 12 seconds later.
        if (_reportStarted && ObserveResumeFrame(snapshot))
        {
            _lastProgressReport = DateTime.Now;
            ReportAsync("Pause", snapshot);
        }
        if (_playback is not null && _reportStarted && DateTime.Now - _lastProgressReport > TimeSpan.FromSeconds(12))
        {
            _lastProgressReport = DateTime.Now;
            // HTTP 回报绝不占用 UI 线程：轮询是 400 ms 定时器，
            // 网络停顿曾足以使整个窗体卡死并致进程退出。
            ReportProgressInBackgroundAsync(snapshot);
        }
        // Playback counts as finished when a reported, unpaused item is within 0.5 seconds of its
        // duration. For example, with a duration of 1800, a time of 1799.6 stops reporting. A
        // paused item at the end is not closed here.
        if (_playback is not null && _reportStarted && snapshot.Duration > 0 && !snapshot.Paused && snapshot.Time >= snapshot.Duration - 0.5)
            await StopEmbyReportAsync();
    }
    catch (Exception ex)
    {
        // Any failure while reading or reporting ends only this tick. The timer keeps running and
        // tries again on the next tick.
        PlaybackStatusText.Text = "播放器状态读取失败：" + ex.Message;
    }
    finally
    {
        _polling = false;
    }
}
}
