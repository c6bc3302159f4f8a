/*
 * Keeps a per-session directory of library items in memory and on disk, and uses it to drive the
 * detail page, the recognised-series shelf, resume history and per-series episode lists.
 * RestoreDirectDirectoryAsync seeds _directDirectory and the episode cache from disk when the
 * session changes. RefreshRecognizedDirectoryAsync then rebuilds both from the server and saves
 * them, and EpisodeContextAsync merges fetched episodes back in. After each await, the session and
 * generation counters are checked again, so a result that arrives late is discarded instead of
 * overwriting newer state.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>
    /// Rebuilds DetailVersions with one button per distinct key after EmbySourceOrdering.Sort, so
    /// key controls both de-duplication and which button counts as selected.
    /// </summary>
    private void RenderResources(IEnumerable<EmbyItem> resources, Func<EmbyItem, string> key, string selected, Action<EmbyItem> select)
    {
        DetailVersions.Children.Clear();
        var ordered = EmbySourceOrdering.Sort(resources).DistinctBy(key).ToArray();
        DetailVersionCount.Text = ordered.Length > 0 ? $"{ordered.Length} 个版本" : "";
        foreach (var item in ordered)
        {
            // && binds tighter than ||, so an item is active when its key matches, or when nothing
            // is selected and it is the first item; with selected empty and three versions, only
            // the first is highlighted.
            var active = key(item) == selected || selected.Length == 0 && item == ordered.FirstOrDefault();
            var header = new StackPanel();
            header.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(item.SourceLabel) ? "默认片源" : item.SourceLabel,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40
            });
            // Episodes look up their library name by series id and other items by their own id;
            // otherwise the name of the library matching LibraryId is used, then "Emby".
            var directoryLibraryId = item.Type == "Episode" ? item.SeriesId : item.Id;
            var libraryName = _detailLibraryNames.GetValueOrDefault(directoryLibraryId, _libraries.FirstOrDefault(l => l.Id == item.LibraryId)?.Name ?? "Emby");
            header.Children.Add(new TextBlock
            {
                Text = libraryName,
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = (Brush)FindResource("MutedText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 8, 0, 0)
            });
            var button = new Button
            {
                Content = header,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Width = 200,
                MinHeight = 78,
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 12, 12),
                Background = (Brush)FindResource(active ? "AccentSoft" : "PanelSoft"),
                BorderBrush = (Brush)FindResource(active ? "AccentColor" : "LineColor")
            };
            AutomationProperties.SetName(button, $"{item.SourceLabel} · {libraryName}");
            button.Click += (_, _) =>
            {
                // The key is stored before select runs, so the saved preference already reflects
                // this click when select executes.
                LocalPreferences.Save(DetailResourcePreference, key(item));
                select(item);
            };
            DetailVersions.Children.Add(button);
        }
    }

    private async Task RestoreDirectDirectoryAsync(EmbySession session)
    {
        // A call for the same session instance returns at once and keeps the caches; a new session
        // wipes them and bumps _directoryGeneration so an older refresh that is still running
        // drops its result.
        if (_directorySession == session) return;
        _directorySession = session;
        _directDirectory = Array.Empty<EmbyItem>();
        _episodeContexts.Clear();
        _episodeContextTime.Clear();
        _directoryGeneration++;
        var persisted = await EmbyLocalDirectory.ReadAsync(session);
        // If the session changed during the disk read, the directory stays empty for the new
        // session.
        if (_session != session) return;
        _directDirectory = persisted
            .Where(i => !_libraryLayout.Hidden.Contains(i.LibraryId))
            .Select(i => EmbyArtworkSession.Rebind(EmbyEpisodeIdentity.PlaybackEpisode(i), session))
            .ToArray();
        // Persisted episodes fill _episodeContexts but get no _episodeContextTime entry, so
        // EpisodeContextAsync treats them as stale and uses them only as a fallback when a fetch
        // fails.
        foreach (var episodeGroup in _directDirectory
            .Where(i => i.Type == "Episode" && !EmbyEpisodeIdentity.IsVirtual(i.SeriesId))
            .GroupBy(i => i.SeriesId))
            _episodeContexts[episodeGroup.Key] = episodeGroup.ToArray();
        // Keeps only groups that are inferred themselves or contain an inferred related version.
        _classifiedWorks = EmbyGrouping.Group(_directDirectory.Where(i => i.InferredEpisode || i.Type == "Series"))
            .Where(g => g.InferredEpisode || g.RelatedVersions.Any(v => v.InferredEpisode)).ToArray();
    }

    private async Task RefreshRecognizedDirectoryAsync(EmbySession session, int homeGeneration)
    {
        // Claims a new generation; results are applied only if no later restore or refresh has
        // claimed one since.
        var generation = ++_directoryGeneration;
        var visibleLibraries = _libraries.Where(l => !_libraryLayout.Hidden.Contains(l.Id)).ToArray();
        // The semaphore allows at most two library requests at once; a library whose request fails
        // falls back to its existing directory entries rather than vanishing.
        using var gate = new SemaphoreSlim(2);
        var loaded = await Task.WhenAll(visibleLibraries.Select(async library =>
        {
            await gate.WaitAsync();
            try { return (await _emby.GetLibraryItemsAsync(session, library.Id)).Select(i => EmbyEpisodeIdentity.PlaybackEpisode(i with { LibraryId = library.Id })).ToArray(); }
            catch { return _directDirectory.Where(i => i.LibraryId == library.Id).ToArray(); }
            finally { gate.Release(); }
        }));
        // Abandons the result if the session, the directory generation or the home generation
        // changed during the fetches.
        if (_session != session || generation != _directoryGeneration || homeGeneration != _homeGeneration) return;
        var latest = loaded.SelectMany(items => items).DistinctBy(i => i.Id).ToArray();
        var parents = latest.Where(i => i.Type == "Series").Select(i => i.Id).ToHashSet();
        // Fresh items come first so DistinctBy keeps them; previously fetched real episodes
        // survive only while their parent series is still present.
        _directDirectory = latest.Concat(_directDirectory.Where(i => i.Type == "Episode"
            && !i.InferredEpisode && parents.Contains(i.SeriesId))).DistinctBy(i => i.Id).ToArray();
        var classified = await EmbyDerivedCache.GroupAsync(session, _directDirectory.Where(i => i.InferredEpisode || i.Type == "Series").ToArray(), "classified");
        if (_session != session || generation != _directoryGeneration) return;
        _classifiedWorks = classified.Where(g => g.InferredEpisode || g.RelatedVersions.Any(v => v.InferredEpisode)).ToArray();
        if (_classifiedWorks.Length > 0)
        {
            // The virtual shelf holds at most 12 works, and any earlier shelf with the same id is
            // filtered out first, so there is never more than one.
            var classifiedShelf = new EmbyShelf(new(ClassifiedLibraryId, "已识别剧集", "virtual"));
            foreach (var item in _classifiedWorks.Take(12)) classifiedShelf.Items.Add(item);
            _allShelves = _allShelves.Where(s => s.Library.Id != ClassifiedLibraryId).Append(classifiedShelf).ToArray();
            ApplyLibraryLayout();
        }
        else
        {
            _allShelves = _allShelves.Where(s => s.Library.Id != ClassifiedLibraryId).ToArray();
            ApplyLibraryLayout();
        }
        // Resume entries are rebuilt from the refreshed directory before it is saved to disk.
        for (var i = 0; i < _resumeItems.Count; i++) _resumeItems[i] = RepairHistory(_resumeItems[i]);
        await EmbyLocalDirectory.SaveAsync(session, _directDirectory);
    }

    private EmbyItem RepairHistory(EmbyItem item)
    {
        var direct = _directDirectory.FirstOrDefault(i => i.Id == item.Id);
        // Metadata comes from the directory entry with the same id, while resume seconds,
        // position, last played date and played flag stay from the history item; with no match the
        // item is only passed through PlaybackEpisode.
        var repaired = direct is null ? item : direct with
        { ResumeSeconds = item.ResumeSeconds, ResumePositionMilliseconds = item.ResumePositionMilliseconds, LastPlayedDate = item.LastPlayedDate, IsPlayed = item.IsPlayed };
        return EmbyEpisodeIdentity.PlaybackEpisode(repaired);
    }

    private async Task<IReadOnlyList<EmbyItem>> EpisodeContextAsync(EmbySession session, string realSeriesId, CancellationToken token = default)
    {
        // Virtual series are never fetched from the server; their episodes come only from the
        // directory.
        if (EmbyEpisodeIdentity.IsVirtual(realSeriesId))
            return _directDirectory.Where(i => i.Type == "Episode" && i.SeriesId == realSeriesId).ToArray();
        // A cache hit needs a non-empty list fetched within ten minutes: fetched at 12:00 UTC, it
        // is served until 12:10.
        if (_episodeContexts.TryGetValue(realSeriesId, out var cached) && cached.Count > 0
            && _episodeContextTime.GetValueOrDefault(realSeriesId) > DateTime.UtcNow.AddMinutes(-10)) return cached;
        IReadOnlyList<EmbyItem> episodes;
        try { episodes = await _emby.GetEpisodesAsync(session, realSeriesId, token); }
        catch { if (cached is { Count: > 0 }) return cached; throw; }
        // A cancellation that arrives after a successful fetch still throws before any shared
        // state changes.
        token.ThrowIfCancellationRequested();
        if (session != _session)
            // Direct playback can finish after the user has already navigated to
            // another aggregate. The local directory write is session-bound, so
            // the episode response must not mutate the old aggregate's page either.
            return episodes;
        _episodeContexts[realSeriesId] = episodes;
        _episodeContextTime[realSeriesId] = DateTime.UtcNow;
        // Fetched episodes are placed first, so they replace older copies with the same id.
        _directDirectory = episodes.Concat(_directDirectory).DistinctBy(i => i.Id).ToArray();
        // Shelf entries can outlive the transient direct-directory snapshot.
        // Update both tiers for this parent, otherwise a successful fetch keeps
        // retrying because the next nominated poster no longer sees its context.
        foreach (var shelf in _allShelves)
        {
            for (var i = 0; i < shelf.Items.Count; i++)
            {
                var item = shelf.Items[i];
                // Collects the series ids of the item and its related versions, then the distinct
                // positive season numbers of their episodes in ascending order: seasons 2, 1, 2, 0
                // give [1, 2].
                var ids = item.RelatedVersions.Append(item).Where(v => v.Type == "Series").Select(v => v.Id).ToHashSet();
                var seasons = _directDirectory.Where(e => e.Type == "Episode" && ids.Contains(e.SeriesId))
                    .Select(e => e.SeasonNumber).Where(n => n > 0).Distinct().Order().ToArray();
                if (seasons.Length > 0 && !item.AvailableSeasons.SequenceEqual(seasons))
                    shelf.Items[i] = item with { AvailableSeasons = seasons };
            }
        }
        await EmbyLocalDirectory.SaveAsync(session, _directDirectory);
        return episodes;
    }

    /// <summary>
    /// May be raised off the UI thread, so the notice is updated through the dispatcher; nothing
    /// here hides it again.
    /// </summary>
    private void MetadataRateLimited(string message)
        => Dispatcher.InvokeAsync(() =>
        {
            MetadataRateNotice.Text = message;
            MetadataRateNotice.Visibility = Visibility.Visible;
        });

    /// <summary>
    /// Returns true when the request is handled (shown, superseded or reported via status) and
    /// false when the caller should use another detail path.
    /// </summary>
    private async Task<bool> TryShowDirectoryDetailAsync(EmbySession session, EmbyItem initial, int generation, CancellationToken token)
    {
        _publicDirectoryDetail = null;
        var hybrid = _hybrid;
        if (!HybridBrowsing || hybrid is null) return false;
        // Cancels when either the caller's token or the hybrid lifetime ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _hybridLifetime!.Token);
        EmbyPublicDetail? publicDetail;
        try { publicDetail = await hybrid.ReadPublicDetailAsync(initial.Type == "Episode" && initial.SeriesId.Length > 0 ? initial.SeriesId : initial.Id, linked.Token); }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { throw; }
        catch
        {
            // A fresh share failure must not impersonate a successful cached
            // detail with nominated artwork.
            if (hybrid.Snapshot is null) { ClearHybridPresentation(); return false; }
            // With a cached snapshot, items that have a DirectoryKind are handled with a status
            // message; other items return false.
            if (initial.DirectoryKind.Length > 0) DetailStatus.Text = "共享资料暂未就绪，请刷新后重试";
            return initial.DirectoryKind.Length > 0;
        }
        // A superseded request reports true, so the caller does not draw a fallback page over the
        // newer one.
        if (session != _session || !ReferenceEquals(hybrid, _hybrid)
            || generation != _detailGeneration)
            return true;
        if (publicDetail is null)
        {
            if (initial.DirectoryKind.Length > 0) DetailStatus.Text = "共享资料暂未就绪，请刷新后重试";
            return initial.DirectoryKind.Length > 0;
        }
        var remote = publicDetail.Catalog;
        _publicDirectoryDetail = remote;
        // Prefers the related entry matching the requested id, otherwise the first; an empty list
        // returns false.
        var selected = remote.Related.FirstOrDefault(i => i.Id == initial.Id) ?? remote.Related.FirstOrDefault();
        if (selected is null) return false;
        _detailItem = selected with { RelatedVersions = remote.Related };
        foreach (var (id, name) in remote.LibraryNames) _detailLibraryNames[id] = name;
        DetailTitle.Text = selected.DisplayTitle;
        DetailOverview.Text = selected.Overview;
        UpdateDetailInformation(selected);
        RenderDirectoryPeople(selected);
        UpdateDetailStateButtons(selected);
        // Episodes grouped by series id go to InstallSeasons; without any episodes, version
        // buttons and the play target are set directly.
        var episodeGroups = remote.Episodes.GroupBy(e => e.SeriesId).ToDictionary(g => g.Key, g => (IReadOnlyList<EmbyItem>)g.ToArray());
        if (episodeGroups.Count > 0) InstallSeasons(selected, remote.Related, episodeGroups);
        else { RenderVersionButtons(remote.Related); SetDetailPlay(selected); }
        _ = RefreshDetailBackdropAsync(selected, linked.Token);
        // Play stays disabled until HydrateDirectorySeasonAsync runs, and the Background-priority
        // yield lets the page render first.
        DetailPlayButton.IsEnabled = false;
        DetailStatus.Text = "个人观看状态正在更新…";
        UpdateDetailLayout();
        await Dispatcher.Yield(DispatcherPriority.Background);
        await HydrateDirectorySeasonAsync();
        return true;
    }

    private void InitializeArtworkScheduling()
    {
        // One gate is attached to the view, and any scroll movement over .01 in either direction
        // calls gate.Moved.
        var gate = new ArtworkLoadGate();
        ArtworkLoadGate.SetGate(this, gate);
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(UpdateLibraryChrome));
        // Scrolling up within 120 of the top, or pressing Home, calls ApplyLibraryChrome(false).
        MediaList.PreviewMouseWheel += (_, e) => { if (e.Delta > 0 && MediaScrollOffset() <= 120) ApplyLibraryChrome(false); };
        MediaList.PreviewKeyDown += (_, e) => { if (e.Key == Key.Home) ApplyLibraryChrome(false); };
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        { if (Math.Abs(e.VerticalChange) > .01 || Math.Abs(e.HorizontalChange) > .01) gate.Moved(); }));
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the event from reaching this
        // view after it is unloaded.
        Loaded += (_, _) => EmbyMetadataFallback.RateLimited += MetadataRateLimited;
        Unloaded += (_, _) => { EmbyMetadataFallback.RateLimited -= MetadataRateLimited; };
    }
}
