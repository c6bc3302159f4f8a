/*
 * Turns the loaded library into the visible cover grid: ApplyBrowseFilters groups items, filters
 * and sorts them into _items, and generation counters let a newer call, a reset or a session
 * change discard a slower call's result. Scroll handlers hide or restore the library heading and
 * report the top-edge state to the host through BrowserEdgeChanged. Dialog handlers run searches
 * and back up or restore the server connection through the community account, checking that the
 * account has not changed while a request was out. Poster drag handlers rewrite the saved custom
 * order used by sort index 4, and internal hooks drive playback keys and layout for an inspection
 * harness that writes a JSON report.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    /// <summary>
    /// Each call bumps _filterGeneration and captures the session and source before any await, then
    /// compares them after every await, so a newer call, ResetEmbyBrowseState or a reconnect makes
    /// this one return without touching _items. Being async void, it must catch its own exceptions,
    /// and it only reports a failure while it is still the latest call.
    /// </summary>
    private async void ApplyBrowseFilters()
    {
        if (_showMultiResumeGrid) return;
        if (_session is null && !MultiEmbyEnabled) return;
        var session = _session;
        var source = _allItems;
        var generation = ++_filterGeneration;
        try
        {
            // The favorites and unwatched filters need personal state, which hybrid browsing
            // loads separately before the grid can be filtered.
            if (HybridBrowsing && (_activeFilters.Contains("favorites") || _activeFilters.Contains("unwatched")))
            {
                var detailed = await LoadHybridPersonalAsync(source);
                source = detailed;
                if (generation != _filterGeneration || session != _session)
                {
                    return;
                }

                // Storing the detailed list lets later calls reuse it, and keeps source and
                // _allItems the same object so the reference check below passes.
                _allItems = detailed;
            }
            // Grouping is cached by reference: when source is the very list grouped last time,
            // _preparedGroups is reused. With several servers, items are grouped per
            // ServerAccountId so versions from different servers never merge; otherwise the
            // session's derived cache groups them asynchronously.
            var groups = ReferenceEquals(_preparedSource, source)
                ? _preparedGroups
                : MultiEmbyEnabled
                    ? source.GroupBy(static item => item.ServerAccountId).SelectMany(EmbyGrouping.Group).ToArray()
                    : await EmbyDerivedCache.GroupAsync(session!, source, "browse");
            // The reference check also drops the result when _allItems was replaced during the
            // await, so the cache never pairs groups with a list they were not built from.
            if (generation != _filterGeneration || session != _session || !ReferenceEquals(source, _allItems))
            {
                return;
            }
            _preparedSource = source;
            _preparedGroups = groups;
            // A group passes a filter when any of its RelatedVersions qualifies; filters combine
            // with AND, and with none active every group passes. Favorites and unwatched only
            // count versions whose PersonalStateKnown is true, so an unknown state never matches
            // either.
            var query = groups.Where(item =>
                (!_activeFilters.Contains("favorites") || item.RelatedVersions.Any(version => version.PersonalStateKnown && version.IsFavorite)) &&
                (!_activeFilters.Contains("unwatched") || item.RelatedVersions.Any(version => version.PersonalStateKnown && !version.IsPlayed)) &&
                (!_activeFilters.Contains("hdr") || item.RelatedVersions.Any(version => version.HasHdr)) &&
                (!_activeFilters.Contains("4k") || item.RelatedVersions.Any(version => version.Is4K)));
            // Maps each saved key to its first position; Distinct keeps ToDictionary from throwing
            // on a repeated key. For example ["b","a","b"] gives b→0 and a→1.
            var customPositions = _customMediaOrder.Distinct().Select((key, index) => (key, index)).ToDictionary(value => value.key, value => value.index);
            // Index 0 compares DateCreated as ordinal strings, newest first. Index 4 gives keys
            // missing from the custom order int.MaxValue, so groups not yet arranged sort after
            // all arranged ones, tied by DisplayTitle.
            query = WatchSortPicker.SelectedIndex switch
            {
                1 => query.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
                2 => query.OrderByDescending(item => item.Year).ThenBy(item => item.Name),
                3 => query.OrderBy(item => item.Year).ThenBy(item => item.Name),
                4 => query.OrderBy(item => customPositions.GetValueOrDefault(EmbyGrouping.Key(item), int.MaxValue)).ThenBy(item => item.DisplayTitle),
                _ => query.OrderByDescending(item => item.DateCreated, StringComparer.Ordinal)
            };
            // “倒序” reverses the chosen order; the custom drag order keeps its own sequence.
            if (_mediaReverse && WatchSortPicker.SelectedIndex != 4)
            {
                query = query.Reverse();
            }
            // _items is cleared and refilled rather than replaced, keeping the same collection
            // instance.
            _items.Clear();
            foreach (var item in query)
            {
                _items.Add(item);
            }

            // With nothing to show, the message checks active filters first, then a visible
            // submitted search, then falls back to an empty library.
            ItemCountText.Text = _items.Count > 0 ? $"{_items.Count:N0} 部" :
                _activeFilters.Count > 0 ? "当前筛选没有匹配内容" :
                SearchPanel.IsVisible && _submittedSearch.Length > 0 ? "搜索没有匹配内容" : "当前媒体库暂无内容";
        }
        catch (Exception ex)
        {
            if (generation == _filterGeneration)
            {
                ItemCountText.Text = "目录整理失败：" + ex.Message;
            }
        }
    }
    public event Action<bool>? BrowserEdgeChanged;
    // Tells the host shell whether the library currently reaches the top edge.
    private void SetBrowserEdge(bool enabled)
    {
        // The early return makes BrowserEdgeChanged fire only on a change of state, not on every
        // scroll event.
        if (_browserEdge == enabled) return;
        _browserEdge = enabled;
        BrowserEdgeChanged?.Invoke(enabled);
    }

    private void FloatingSearch_Click(object sender, RoutedEventArgs e)
    {
        var form = new FormDialog(this, _multiLibrary is not null ? "搜索此媒体库" : "搜索影视内容", 460);
        var query = form.Field("片名或关键词", SearchBox.Text);
        form.Submit.Content = "搜索";
        // Validation fails by throwing from the submit callback; the trimmed text is written into
        // SearchBox before SearchAsync runs.
        form.OnSubmit(async () =>
        {
            if (_session is null && !MultiEmbyEnabled) throw new InvalidOperationException("请先连接影视库。");
            if (string.IsNullOrWhiteSpace(query.Text)) throw new InvalidOperationException("请输入关键词。");
            SearchBox.Text = query.Text.Trim();
            SearchPanel.Visibility = Visibility.Visible;
            await SearchAsync();
        });
        // Focus waits for Loaded because the field is not in a shown window until ShowDialog runs.
        form.Loaded += (_, _) => query.Focus();
        form.ShowDialog();
    }
    // Hides the library heading once the cover grid has scrolled away from the top.
    private void UpdateLibraryChrome(object? sender, ScrollChangedEventArgs e)
    {
        // At most one check is queued at Background priority, so a burst of scroll events
        // collapses into a single layout update; the flag is cleared when the queued check runs.
        if (!MediaList.IsVisible || _libraryChromeQueued)
        {
            return;
        }
        _libraryChromeQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _libraryChromeQueued = false;
            if (!MediaList.IsVisible)
            {
                return;
            }
            // Scrolled more than one pixel hides the chrome; back at the top it is restored only
            // while the left mouse button is down, otherwise it stays as it was.
            if (MediaScrollOffset() > 1)
            {
                ApplyLibraryChrome(true);
            }
            else if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                ApplyLibraryChrome(false);
            }
        });
    }

    /// <summary>
    /// Hiding collapses heading and filters, sets the grid's top margin to 0 and moves the back
    /// button down to 48, then reports the edge state; VerifyLibraryTopEdge expects exactly these
    /// zero margins.
    /// </summary>
    private void ApplyLibraryChrome(bool hide)
    {
        if (hide == _libraryChromeHidden)
        {
            return;
        }
        _libraryChromeHidden = hide;
        LibraryHeading.Visibility = LibraryFilters.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        MediaList.Margin = new(0);
        LibraryGridPanel.Margin = new(20, hide ? 0 : 16, 20, 16);
        BackToLibraryButton.Margin = new(20, hide ? 48 : 16, 0, 0);
        SetBrowserEdge(hide);
    }

    /// <summary>
    /// Skips the equality check so the visible layout is always restored, whatever the current flag
    /// says.
    /// </summary>
    private void ResetLibraryChrome()
    {
        _libraryChromeHidden = false;
        SetBrowserEdge(false);
        LibraryGridPanel.Margin = new(20, 16, 20, 16);
        BackToLibraryButton.Margin = new(20, 16, 0, 0);
        LibraryHeading.Visibility = LibraryFilters.Visibility = Visibility.Visible;
        MediaList.Margin = new(0);
    }

    /// <summary>
    /// Bumping the search, browse, filter, directory and detail generations makes in-flight async
    /// work see a mismatch and drop its result instead of refilling the collections cleared here.
    /// </summary>
    private void ResetEmbyBrowseState()
    {
        ResetHomeWatchPreview();
        ResetHybrid();
        CancelWatchRefresh();
        CancelDetailRefresh();
        CancelSearchRequest();
        ++_searchGeneration;
        ++_browseGeneration;
        ++_filterGeneration;
        _sharedCatalog = null;
        _sharedCatalogIdentity = "";
        _detailLibraryNames.Clear();
        _episodeViewportKey = "";
        _episodeHorizontalOffset = 0;
        _episodeContextTime.Clear();
        _detailRefreshState.Clear();
        _inspectionCatalogs.Clear();
        _embyQueue = Array.Empty<EmbyItem>();
        _directDirectory = Array.Empty<EmbyItem>();
        _classifiedWorks = Array.Empty<EmbyItem>();
        _episodeContexts.Clear();
        _directorySession = null;
        ++_directoryGeneration;
        ++_detailGeneration;
        _detailItem = null;
        _scrollPositions.Clear();
        ResumeList.ItemsSource = _resumeItems;
        MultiResumeAll.Visibility = Visibility.Collapsed;
        _shelves.Clear();
        _allShelves = Array.Empty<EmbyShelf>();
        _libraries.Clear();
        _items.Clear();
        _favorites.Clear();
        _resumeItems.Clear();
        DetailPanel.Visibility = Visibility.Collapsed;
        BrowserPanel.Visibility = Visibility.Visible;
    }

    private async void EmbyCloud_Click(object sender, RoutedEventArgs e)
    {
        if (ExternalEmbyActive) { ExternalEmby_Click(sender, e); return; }
        if (DataContext is not MainViewModel main || !main.IsAuthenticated)
        {
            PlaybackStatusText.Text = "请先登录社区账号，再同步 Emby 配置。";
            return;
        }

        var form = new FormDialog(this, "远端管理", 540);
        // Index 0 restores from the cloud, index 1 backs up the current connection.
        var mode = form.Choice("操作", new[] { "从云端恢复", "备份当前连接" }, "");
        form.Text("云端配置包含访问令牌与账号。备份会更新此社区账号的 Emby 配置。");
        form.OnSubmit(async () =>
        {
            if (mode.SelectedIndex == 1)
            {
                if (_session is null) throw new InvalidOperationException("请先连接 Emby。");
                // Starts from the stored cloud config when present, otherwise a new one with a
                // single main route for the current server, then overrides URL, token, user ID and
                // display name from the live session so stored routes survive. PrimaryServerUrl
                // wins when set, so a session on another route still backs up the primary address.
                var backup = (_cloudConfig ?? new EmbyCloudConfig(1, _session.ServerUrl, _session.UserName, "", _session.AccessToken, _session.UserId, _session.UserName, new[] { new EmbyRoute("main", "主线路", _session.ServerUrl) }))
                    with
                    {
                        ServerUrl = _session.PrimaryServerUrl ?? _session.ServerUrl,
                        AccessToken = _session.AccessToken,
                        UserId = _session.UserId,
                        DisplayName = _session.UserName
                    };
                await main.Portal.BackupEmbyCloudAsync(backup);
                PlaybackStatusText.Text = "Emby 配置已备份到社区云端。";
            }
            else
            {
                // A running automatic restore is asked to cancel, and this restore refuses to
                // start while that request still occupies the field.
                _autoCloudRequest?.Cancel();
                if (_autoCloudRequest is not null)
                {
                    throw new InvalidOperationException("正在结束自动恢复，请稍后重试。");
                }
                // Captured before the network call so the account can be compared afterwards; 0
                // when there is no profile.
                var uid = main.Profile?.Uid ?? 0;
                var config = await main.Portal.GetEmbyCloudAsync() ?? throw new InvalidOperationException("云端没有 Emby 配置。");
                // The network round trip can outlive this dialog. Do not install stale credentials
                // in a session after the community account changed or logged out while it was open.
                if (!main.IsAuthenticated || main.Profile?.Uid != uid)
                {
                    return;
                }
                InstallCloudConfig(config);
                _cloudSuppressedUid = 0;
                using var request = new CancellationTokenSource();
                // Publishing the request lets a later restore cancel this one.
                _autoCloudRequest = request;
                try
                {
                    // This explicit restore owns the connection attempt while it runs.
                    await ConnectCloudConfigAsync(config, request.Token);
                    // A cancel that ConnectCloudConfigAsync did not observe still throws here, so
                    // _autoCloudDoneUid is not recorded.
                    request.Token.ThrowIfCancellationRequested();
                    if (main.IsAuthenticated && main.Profile?.Uid == uid)
                    {
                        _autoCloudDoneUid = uid;
                    }
                }
                finally
                {
                    // Only clears the field while it still holds this request, so a newer request
                    // is never erased.
                    if (ReferenceEquals(_autoCloudRequest, request))
                    {
                        _autoCloudRequest = null;
                    }
                }
            }
        });
        form.ShowDialog();
    }

    private void PopulateRoutes()
    {
        if (_cloudConfig is null)
        {
            return;
        }
        EmbyRoutes.ItemsSource = _cloudConfig.Routes;
        // The route whose URL matches the session's server, or the config's URL when disconnected,
        // is selected, ignoring case and trailing slashes; no match leaves the selection empty.
        var selected = _session?.ServerUrl ?? _cloudConfig.ServerUrl;
        EmbyRoutes.SelectedItem = _cloudConfig.Routes.FirstOrDefault(r => r.Url.TrimEnd('/').Equals(selected.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        EmbyRoutes.Visibility = Visibility.Visible;
    }

    private void EmbyRouteChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EmbyRoutes.SelectedItem is EmbyRoute route)
        {
            ServerUrlBox.Text = route.Url;
        }
    }

    private void RestoreCloudSettings()
    {
        try
        {
            // With nothing stored, the JSON literal null deserializes to null, so _cloudConfig is
            // cleared without an exception.
            _cloudConfig = JsonSerializer.Deserialize<EmbyCloudConfig>(_cloudStore.Read() ?? "null");
            PopulateRoutes();
        }
        catch (JsonException)
        {
            // The throw happens before assignment, so _cloudConfig keeps its previous value while
            // the corrupt store is wiped.
            _cloudStore.Clear();
        }
    }
    /// <summary>
    /// Opens a fixed item, seeks to 60 seconds, unpauses and waits two seconds before checking that
    /// a duration loaded, then samples playback statistics ten seconds apart before testing the
    /// arrow keys.
    /// </summary>
    public async Task OpenControlsInspectionAsync()
    {
        var report = new Dictionary<string, object?>();
        try
        {
            await OpenEmbyItemAsync("184024", true);
            if (!_videoHost.IsReady) throw new InvalidOperationException("Player not ready");
            await _videoHost.SeekAsync(60, true);
            await _videoHost.SetPropertyAsync("pause", false);
            await Task.Delay(2000);
            if (_videoHost.ReadSnapshot().Duration <= 0) throw new InvalidOperationException("Video did not load");
            report["firstFramePosition"] = _videoHost.ReadSnapshot().Time;
            var before = await PerformanceSnapshot();
            await Task.Delay(10000);
            var after = await PerformanceSnapshot();
            report["performanceBefore"] = before;
            report["performanceAfter"] = after;

            var initial = _videoHost.ReadSnapshot();
            await KeyAsync(Key.Up);
            var up = _videoHost.ReadSnapshot().Volume;
            await KeyAsync(Key.Down);
            var down = _videoHost.ReadSnapshot().Volume;
            await KeyAsync(Key.Right);
            var forward = _videoHost.ReadSnapshot().Time;
            await KeyAsync(Key.Left);
            var backward = _videoHost.ReadSnapshot().Time;
            // Up must add 5 and Down remove 5, each clamped to 0–130 within 0.1. From 128, Up
            // expects 130 and Down then expects 125.
            report["keyboardVolumePassed"] = Math.Abs(up - Math.Clamp(initial.Volume + 5, 0, 130)) < 0.1 &&
                                         Math.Abs(down - Math.Clamp(up - 5, 0, 130)) < 0.1;
            // Right must land more than 8 seconds past the starting time, and Left must pull back
            // by more than 8.
            report["keyboardSeekPassed"] = forward > initial.Time + 8 && forward - backward > 8;
            VolumePopup_Click(VolumeButton, new RoutedEventArgs());
            report["independentVolumePopup"] = _volumePopup?.IsOpen == true;
            report["rewardClaimSubmitted"] = false;
        }
        catch (Exception ex)
        {
            // Failures are recorded instead of thrown, so the report file is always written,
            // replacing the previous run's.
            report["error"] = ex.GetType().Name + ": " + ex.Message;
        }
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor");
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "PlaybackControlsInspection.json"), JsonSerializer.Serialize(report));
    }

    /// <summary>
    /// Properties the host rejects with InvalidOperationException are left out, so the result may
    /// be partial or empty.
    /// </summary>
    private async Task<Dictionary<string, JsonElement>> PerformanceSnapshot()
    {
        var data = new Dictionary<string, JsonElement>();
        foreach (var name in new[] { "time-pos", "hwdec-current", "video-codec", "container-fps", "frame-drop-count", "decoder-frame-drop-count", "mistimed-frame-count", "vo-delayed-frame-count", "demuxer-cache-duration", "paused-for-cache" })
        {
            try { data[name] = await _videoHost.GetPropertyAsync(name); } catch (InvalidOperationException) { }
        }
        return data;
    }

    private void PosterDrag_Down(object sender, MouseButtonEventArgs e)
    {
        // Stored so PosterDrag_Move can measure how far the pointer travelled.
        _posterDragStart = e.GetPosition(this);
    }

    private bool IsGridPoster(Button button) =>
        LibraryGridPanel.IsVisible && button.IsDescendantOf(MediaList);

    /// <summary>
    /// A drag starts only in custom sort, with the left button held, on a poster inside the visible
    /// grid, and only after the pointer passes the system drag distance on either axis.
    /// </summary>
    private void PosterDrag_Move(object sender, MouseEventArgs e)
    {
        if (WatchSortPicker.SelectedIndex != 4 || e.LeftButton != MouseButtonState.Pressed
            || sender is not Button { DataContext: EmbyItem item } button || !IsGridPoster(button))
        {
            return;
        }

        var point = e.GetPosition(this);
        if (Math.Abs(point.X - _posterDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - _posterDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The payload is the dragged group's key under a custom format name that PosterDrag_Drop
        // reads back; DoDragDrop blocks until the drop ends.
        DragDrop.DoDragDrop(button, new DataObject("ObviRelMediaGroup", EmbyGrouping.Key(item)), DragDropEffects.Move);
        e.Handled = true;
    }

    private void PosterDrag_Drop(object sender, DragEventArgs e)
    {
        if (WatchSortPicker.SelectedIndex != 4 || sender is not Button { DataContext: EmbyItem item } button
            || !IsGridPoster(button) || e.Data.GetData("ObviRelMediaGroup") is not string source)
        {
            return;
        }

        // Every current group key is passed so MoveBefore sees groups in _allItems, not only those
        // already saved.
        var existing = EmbyGrouping.Group(_allItems).Select(EmbyGrouping.Key);
        _customMediaOrder = MediaCustomOrder.MoveBefore(_customMediaOrder, existing, source, EmbyGrouping.Key(item));
        // Saved before refiltering so the new order persists even if the rebuild fails.
        LocalPreferences.Save("watch.custom-media-order", _customMediaOrder);
        ApplyBrowseFilters();
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void SelectCustomSort()
    {
        // An empty order is seeded from what is on screen, so switching to custom sort keeps the
        // current arrangement; reverse is cleared because custom order ignores it.
        if (_customMediaOrder.Length == 0)
        {
            _customMediaOrder = _items.Select(EmbyGrouping.Key).ToArray();
            LocalPreferences.Save("watch.custom-media-order", _customMediaOrder);
        }
        _mediaReverse = false;
        LocalPreferences.Save("watch.media-reverse", false);
        WatchSortPicker.SelectedIndex = 4;
    }
    /// <summary>
    /// The first pass fills the grid with every shelf item and shows it; a later call with scrolled
    /// set only scrolls the grid to 360.
    /// </summary>
    internal void InspectDesktopLibrary(bool scrolled = false)
    {
        if (!scrolled)
        {
            _items.Clear();
            foreach (var item in _shelves.SelectMany(s => s.Items))
            {
                _items.Add(item);
            }

            ShowLibraryGrid();
            LibraryTitleText.Text = "媒体库 · 布局预览";
            ItemCountText.Text = $"{_items.Count} 部";
            return;
        }

        FindMediaScroll(MediaList)?.ScrollToVerticalOffset(360);
    }

    // Throws when the library grid still leaves space above its first row.
    internal void VerifyLibraryTopEdge()
    {
        // Position allows two pixels of slack, but both margins must be exactly zero, as
        // ApplyLibraryChrome(true) leaves them.
        var top = MediaList.TranslatePoint(new Point(0, 0), Window.GetWindow(this)).Y;
        if (Math.Abs(top) > 2 || LibraryGridPanel.Margin.Top != 0 || MediaList.Margin.Top != 0)
        {
            throw new InvalidOperationException($"Library still reserves top space: {top}");
        }
    }

    // Observational hook for the verification harness. It must not change model state or navigate.
    internal void InspectDesktopScroll(bool shelves)
        => BrowserScroll.ScrollToVerticalOffset(shelves ? 420 : 0);
}
