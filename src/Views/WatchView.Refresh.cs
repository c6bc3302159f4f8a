/*
 * Restores a stalled player and keeps the library directory, shelves and open series' episodes up
 * to date in the background. RecoverPlaybackAsync samples the player twice, four seconds apart,
 * and rebuilds the session only on a confirmed stall. It then reapplies preferences, rate, tracks,
 * volume, mute and pause, re-checking the generation and token after each await. Timer ticks and
 * window, visibility and scroll events all lead to CheckWatchRefreshAsync, which runs only while
 * RefreshIdle holds. The _watchRefresh slot lets only one directory or episode refresh run at a
 * time.
 */
#pragma warning disable CA1001 // UI event handlers intentionally self-dispose; Unloaded owns this user control.
using System.Text.Json;
using System.Windows;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// generation and cancel identify one recovery attempt, and IsPlaybackRecoverable is re-checked
    /// after every await so a newer attempt or a user action ends this one. The method owns cancel:
    /// finally always disposes it and clears _recovery only if it still points at this source.
    /// </summary>
    private async Task RecoverPlaybackAsync(long generation, CancellationTokenSource cancel)
    {
        try
        {
            // Let pending window events run before sampling.
            await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle, cancel.Token);
            // A pending playback, a loading host or an active seek would all look like a frozen
            // clock, so recovery stops.
            if (!IsPlaybackRecoverable(generation, cancel) || _preparingPlayback || _videoHost.IsLoading) return;
            if (await PlaybackFlagAsync("seeking")) return;

            // A user may pause/close PiP while this watchdog is waiting.
            var before = _videoHost.ReadSnapshot();
            // With a known duration, a paused player is not stalled; with no duration the stall
            // test is skipped and the session is rebuilt at once.
            if (before.Duration > 0 && before.Paused) return;

            var start = before.Time;
            // Starts as the background pause flag and is overwritten by the sampled state when the
            // stall test runs; it is reapplied after the rebuild.
            var paused = _backgroundPaused;
            if (before.Duration > 0)
            {
                // Four seconds of frozen/black playback is a confirmed stall,
                // not a normal 500 ms presentation frame.
                await Task.Delay(4000, cancel.Token);
                if (!IsPlaybackRecoverable(generation, cancel) || _preparingPlayback || _videoHost.IsLoading) return;
                if (await PlaybackFlagAsync("seeking")) return;
                var after = _videoHost.ReadSnapshot();
                // A stall is rejected if paused, if time moved more than 0.25 s with video output
                // present, at end of file, or while paused for cache. Example: start 10.0 and
                // after 10.1 is frozen; after 14.0 with output present is healthy; after 14.0 with
                // output missing still counts as stalled.
                if (after.Paused || after.Time > start + .25
                    && !await MissingVideoOutputAsync()
                    || await PlaybackFlagAsync("eof-reached")
                    || await PlaybackFlagAsync("paused-for-cache")) return;
                // The resume point never moves backwards, so the rebuilt player restarts at the
                // furthest known position.
                _backgroundPosition = Math.Max(_backgroundPosition, after.Time);
                paused = after.Paused;
            }

            if (!IsPlaybackRecoverable(generation, cancel)) return;
            // Remember the current track selection before rebuilding.
            var tracks = await _videoHost.GetTracksAsync();
            // The raw list is read only while the host is ready; otherwise default is not an array
            // and external tracks are not re-added.
            var trackData = _videoHost.IsReady ? await _videoHost.GetPropertyAsync("track-list") : default;
            if (!IsPlaybackRecoverable(generation, cancel)) return;
            var volume = _videoHost.ReadSnapshot().Volume;
            var muted = _videoHost.ReadSnapshot().Muted;
            PlaybackStatusText.Text = "正在恢复播放会话…";
            // A ready host is reused by the play calls below; only a host that is not ready is
            // reinitialized.
            if (!_videoHost.IsReady) _videoHost.Reinitialize();

            // Use the session's current account/tokens; a library switch may
            // have replaced them while playback was frozen.
            if (_isLocalPlayback && _localIndex >= 0 && _localIndex < _localQueue.Count)
                await _videoHost.PlayAsync(_localQueue[_localIndex], _backgroundPosition);
            else if (_session is { } emby && _playingEmbyItem is { } item && _playback is { } old)
            {
                // The item copy carries the saved position, so the new playback context starts
                // there.
                var fresh = await _emby.GetPlaybackAsync(
                    emby, item with { ResumeSeconds = _backgroundPosition }, cancel.Token);
                if (!IsPlaybackRecoverable(generation, cancel)) return;
                // Keeps the same media source as before, falling back to the fresh default when
                // that source is gone.
                var variant = fresh.Variants.FirstOrDefault(v => v.MediaSourceId == old.Variant.MediaSourceId)
                              ?? fresh.Variant;
                await PlayRemoteAsync(variant.Url, _backgroundPosition);
                // _playback changes only after PlayRemoteAsync returns, so a throw leaves the old
                // context in place.
                _playback = fresh with { Variant = variant };
            }
            else return;

            if (!IsPlaybackRecoverable(generation, cancel)) return;
            await ApplyPreferencesAsync();
            await ApplyPlaybackRateAsync(); // fresh mpv state resets speed
            if (!IsPlaybackRecoverable(generation, cancel)) return;
            // External tracks are not stored in the remote playback context;
            // re-add them from the old track list.
            if (trackData.ValueKind == JsonValueKind.Array)
            {
                // Only tracks that were both external and selected are re-added; entries without a
                // filename are skipped.
                foreach (var t in trackData.EnumerateArray().Where(t => JsonData.Flag(t, "external") &&
                    JsonData.Flag(t, "selected")))
                {
                    var file = JsonData.Text(t, "external-filename");
                    if (file.Length == 0) continue;
                    if (JsonData.Text(t, "type") == "sub") await _videoHost.AddSubtitleAsync(file);
                    else if (JsonData.Text(t, "type") == "audio") await _videoHost.AddAudioAsync(file);
                }
            }
            // With no subtitle selected before, subtitles are turned off so the rebuilt session
            // matches that state.
            if (!tracks.Any(t => t.Type == "sub" && t.IsSelected)) await _videoHost.DisableSubtitlesAsync();
            foreach (var track in tracks.Where(t => t.IsSelected))
            {
                // The list is re-read each pass because added files and earlier selections can
                // change it. Matching uses type, language, title, codec and channel count, not the
                // old track object.
                var currentTracks = await _videoHost.GetTracksAsync();
                if (!IsPlaybackRecoverable(generation, cancel)) return;
                var match = currentTracks.FirstOrDefault(t => t.Type == track.Type && t.Language == track.Language
                    && t.Title == track.Title && t.Codec == track.Codec && t.ChannelCount == track.ChannelCount);
                if (match is not null) await _videoHost.SelectTrackAsync(match);
            }
            if (!IsPlaybackRecoverable(generation, cancel)) return;
            // Volume, mute and pause come last, after all track changes, leaving the player in its
            // earlier state.
            _videoHost.SetVolume(volume);
            await _videoHost.SetMuteAsync(muted);
            await _videoHost.SetPropertyAsync("pause", paused);
            PlaybackStatusText.Text = "播放会话已恢复。";
            SetPlayerBusy(false);
        }
        catch (OperationCanceledException)
        {
            // Superseded by the user or by another PiP handoff.
        }
        catch (Exception ex)
        {
            // Shown only if this attempt is still current, so a stale failure never overwrites a
            // newer status.
            if (IsPlaybackRecoverable(generation, cancel))
                PlaybackStatusText.Text = "自动恢复未完成，请手动重试播放：" + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_recovery, cancel)) _recovery = null;
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Returns true only when a codec string is reported but the output parameters are not an
    /// object or cannot be read. No codec, or an error reading it, counts as not missing, so the
    /// stall test then relies on time alone.
    /// </summary>
    private async Task<bool> MissingVideoOutputAsync()
    {
        try
        {
            var codec = await _videoHost.GetPropertyAsync("video-codec");
            if (codec.ValueKind != JsonValueKind.String) return false;
            try
            {
                var outParams = await _videoHost.GetPropertyAsync("video-out-params");
                return outParams.ValueKind != JsonValueKind.Object;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only a JSON true counts; any other value or an InvalidOperationException yields false.
    /// </summary>
    private async Task<bool> PlaybackFlagAsync(string name)
    {
        try { return (await _videoHost.GetPropertyAsync(name)).ValueKind == JsonValueKind.True; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Idle means loaded and visible, this window or the installation window active, no playback
    /// being prepared or shown, no PiP window, no home refresh, and the quiet period passed.
    /// </summary>
    private bool RefreshIdle => IsLoaded && IsVisible
        && (_refreshWindow?.IsActive == true || _installationWindow?.IsActive == true)
        && !_preparingPlayback && PlayerPanel.Visibility != Visibility.Visible
        && _pipWindow is null && !_refreshingHome && DateTimeOffset.UtcNow >= _watchQuietUntil;

    /// <summary>
    /// Each call adds another set of handlers. Unloaded unhooks the window captured in Loaded, so
    /// _refreshWindow must stay the same between them.
    /// </summary>
    private void InitializeWatchRefresh()
    {
        _refreshTimer.Tick += async (_, _) => await CheckWatchRefreshAsync();
        Loaded += (_, _) =>
        {
            _refreshWindow = Window.GetWindow(this);
            if (_refreshWindow is not null)
            {
                _refreshWindow.Activated += WatchActivated;
                _refreshWindow.Deactivated += WatchDeactivated;
            }
            _watchQuietUntil = DateTimeOffset.UtcNow.AddSeconds(3);
            _refreshTimer.Start();
            // The first check waits 3.1 s, just past the 3 s quiet period set above.
            _ = FirstWatchRefreshAsync();
        };
        Unloaded += (_, _) =>
        {
            _refreshTimer.Stop();
            CancelWatchRefresh();
            ResetHybrid();
            if (_refreshWindow is not null)
            {
                _refreshWindow.Activated -= WatchActivated;
                _refreshWindow.Deactivated -= WatchDeactivated;
            }
        };
        IsVisibleChanged += (_, _) =>
        {
            // Becoming visible marks an entry, which the due checks receive as _refreshEntry, and
            // restarts the quiet period before the delayed first check.
            if (!IsVisible) CancelWatchRefresh();
            else { _refreshEntry = true; _watchQuietUntil = DateTimeOffset.UtcNow.AddSeconds(3); _ = FirstWatchRefreshAsync(); _ = RefreshResumeOnEntryAsync(); _ = RefreshMultiEmbyAsync(true); }
        };
        AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler((_, e) =>
        {
            // Any real scroll pushes the quiet period 350 ms ahead and cancels a running refresh,
            // so shelves are not replaced during scrolling.
            if (Math.Abs(e.VerticalChange) + Math.Abs(e.HorizontalChange) > .01)
            {
                _watchQuietUntil = DateTimeOffset.UtcNow.AddMilliseconds(350);
                CancelWatchRefresh();
            }
        }));
    }

    private void WatchActivated(object? sender, EventArgs e) { _refreshEntry = true; _ = FirstWatchRefreshAsync(); _ = RefreshResumeOnEntryAsync(); _ = RefreshMultiEmbyAsync(true); }

    /// <summary>
    /// Checked later on the dispatcher, not inside the event; refresh is cancelled only if neither
    /// window is active by then.
    /// </summary>
    private void WatchDeactivated(object? sender, EventArgs e) => _ = Dispatcher.BeginInvoke(() =>
    {
        if (_refreshWindow?.IsActive != true && _installationWindow?.IsActive != true) CancelWatchRefresh();
    });

    private async Task FirstWatchRefreshAsync()
    {
        // 3100 ms is longer than the 3 s quiet period, so RefreshIdle can already be true when
        // this check runs.
        await Task.Delay(3100); // Let input/layout/scroll settle first.
        await CheckWatchRefreshAsync();
    }

    private void CancelWatchRefresh()
    {
        // Detail refresh is cancelled only when the view is hidden or its window inactive; a
        // scroll leaves it running.
        _watchRefresh?.Cancel(); _homeRequest?.Cancel();
        if (!IsVisible || _refreshWindow?.IsActive == false) CancelDetailRefresh();
    }
    private async Task WaitRefreshIdleAsync(CancellationToken token)
    {
        // Polls every 250 ms; cancellation throws OperationCanceledException, which callers catch
        // as a silent stop.
        while (!RefreshIdle) { token.ThrowIfCancellationRequested(); await Task.Delay(250, token); }
    }

    private async Task CheckWatchRefreshAsync()
    {
        // A non-null _watchRefresh means another refresh holds the single slot.
        if (ExternalEmbyActive || !RefreshIdle || _watchRefresh is not null || _session is not { } session || App.IsOfflineChatInspection) return;
        // The manual flag is consumed only after the guards pass, so a request made while busy
        // waits for a later tick.
        var manual = _manualRefreshPending;
        _manualRefreshPending = false;
        // Without a hybrid source, a manual refresh only reloads libraries and skips the stored
        // schedule.
        if (manual && (!HybridEnabled || _hybrid is null))
        {
            await LoadLibrariesAsync(selectFirst: false);
            return;
        }
        if (HybridEnabled && _hybrid is { } hybrid)
        {
            if (!manual && !hybrid.SummaryDue(_refreshEntry) && !hybrid.DirectoryDue(_refreshEntry)) return;
            using var refresh = new CancellationTokenSource();
            _watchRefresh = refresh;
            try
            {
                // If the hybrid summary refresh returns false and the session is unchanged,
                // libraries are fetched directly and the home shelves rebuilt.
                if ((manual || hybrid.SummaryDue(_refreshEntry)) && !await RefreshHybridAsync(session, refresh.Token) && session == _session)
                {
                    var libraries = await _emby.GetLibrariesAsync(session, refresh.Token);
                    if (session != _session || refresh.IsCancellationRequested) return;
                    _libraries.Clear();
                    foreach (var library in libraries) _libraries.Add(library);
                    await LoadLibraryHomeAsync();
                }
                // Syncs only while the same hybrid is current and has a snapshot; a lost snapshot
                // clears the hybrid display, and a changed version reloads the open directory.
                if (_hybrid == hybrid && hybrid.Snapshot is not null && (manual || hybrid.DirectoryDue(_refreshEntry)))
                {
                    var oldVersion = hybrid.Directory.Version;
                    await hybrid.SyncDirectoryAsync(refresh.Token);
                    if (hybrid.Snapshot is null) ClearHybridPresentation();
                    else if (oldVersion != hybrid.Directory.Version) await RefreshOpenDirectoryAsync(refresh.Token);
                }
                // Cleared only on success, so a cancelled or failed run leaves the next check
                // treated as an entry.
                _refreshEntry = false;
            }
            catch (OperationCanceledException) when (refresh.IsCancellationRequested) { }
            catch { }
            finally { if (ReferenceEquals(_watchRefresh, refresh)) _watchRefresh = null; }
            return;
        }
        // State is keyed by server, user and profile uid (0 without a profile), so accounts never
        // share a schedule.
        var uid = _cloudModel?.Profile?.Uid ?? 0;
        var key = "watch.refresh." + WatchRefreshPolicy.Identity(session.ServerUrl, session.UserId, uid);
        var state = LocalPreferences.Read(key, new WatchRefreshState(null, "", null, 0, null, false));
        // When not due, only the open series' episodes are refreshed.
        if (!WatchRefreshPolicy.Due(state, DateTimeOffset.UtcNow, _refreshEntry))
        {
            _refreshEntry = false;
            await RefreshVisibleEpisodesAsync();
            return;
        }
        using var request = new CancellationTokenSource();
        _watchRefresh = request;
        var token = request.Token;
        try
        {
            // Pending is stored before any network call; a run cancelled before the final save
            // leaves it set, which forces a full sync next time.
            LocalPreferences.Save(key, state with { Pending = true });
            var signature = await _emby.GetRefreshSignatureAsync(session, token);
            token.ThrowIfCancellationRequested();
            if (!IsRefreshCurrent(session, uid, token)) return;
            // Full sync when the server signature changed, an earlier run was left pending, or a
            // periodic full sync is due; otherwise only the schedule is saved.
            var full = signature != state.Signature || state.Pending || WatchRefreshPolicy.FullDue(state, DateTimeOffset.UtcNow);
            if (full)
            {
                var items = await LoadCatalogItemsAsync(session, uid, token);
                token.ThrowIfCancellationRequested();
                if (!IsRefreshCurrent(session, uid, token)) return;
                // Saved through EmbyLocalDirectory before waiting for idle, so cancellation during
                // the wait still keeps the saved copy.
                await EmbyLocalDirectory.SaveAsync(session, items);
                // Publish the fetched directory to the shelves only in the next
                // quiet interval.
                await WaitRefreshIdleAsync(token);
                if (!IsRefreshCurrent(session, uid, token)) return;
                // Episode lists already loaded come first, so DistinctBy keeps them over fetched
                // items with the same id.
                _directDirectory = _episodeContexts.Values.SelectMany(e => e)
                    .Concat(items).DistinctBy(i => i.Id).ToArray();
                _directorySession = session;
                // Groups inferred episodes and series, keeping groups that are inferred episodes
                // or have an inferred-episode version.
                _classifiedWorks = EmbyGrouping.Group(items.Where(i => i.InferredEpisode || i.Type == "Series"))
                    .Where(g => g.InferredEpisode || g.RelatedVersions.Any(v => v.InferredEpisode)).ToArray();
                MergeRefreshedShelves(items);
                _sharedCatalog = null; _sharedCatalogIdentity = "";
            }
            if (!IsRefreshCurrent(session, uid, token)) return;
            // Success stores the new signature, keeps the earlier full-sync time unless this run
            // was full, and clears Pending.
            LocalPreferences.Save(key, new WatchRefreshState(
                DateTimeOffset.UtcNow, signature,
                full ? DateTimeOffset.UtcNow : state.FullSync, 0, null, false));
            _refreshEntry = false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception)
        {
            // A failure is recorded only for the still-current identity, so a stale run cannot
            // delay another account's schedule.
            if (IsRefreshCurrent(session, uid, token))
                LocalPreferences.Save(key, WatchRefreshPolicy.Failed(state, DateTimeOffset.UtcNow));
        }
        finally { if (ReferenceEquals(_watchRefresh, request)) _watchRefresh = null; }
        // Runs after finally has freed _watchRefresh, so the episode refresh can take the slot.
        if (RefreshIdle) await RefreshVisibleEpisodesAsync();
    }

    /// <summary>
    /// Rebuilds only shelves without a ServerAccountId. The classified shelf uses _classifiedWorks;
    /// the recently-added virtual shelf takes non-episodes from all libraries and keeps 20. Other
    /// shelves filter by library and keep 12, newest first by ordinal DateCreated.
    /// </summary>
    private void MergeRefreshedShelves(EmbyItem[] items)
    {
        foreach (var shelf in _allShelves.Where(shelf => shelf.ServerAccountId is null))
        {
            var fresh = shelf.Library.Id == ClassifiedLibraryId ? _classifiedWorks
                : EmbyGrouping.Group(items.Where(i => i.Type != "Episode" && (shelf.Library.Id == "obvirel.virtual.recently-added" || i.LibraryId == shelf.Library.Id)))
                    .ToArray();
            var latest = fresh.OrderByDescending(i => i.DateCreated, StringComparer.Ordinal)
                .Take(shelf.Library.Id == "obvirel.virtual.recently-added" ? 20 : 12);
            // Sorting runs after Take, so it reorders only the newest items: 1 by title, 2 by year
            // descending, otherwise date order; _homeReverse then flips the result.
            latest = _homeSort switch
            {
                1 => latest.OrderBy(i => i.DisplayTitle, StringComparer.CurrentCultureIgnoreCase),
                2 => latest.OrderByDescending(i => i.Year),
                _ => latest
            };
            var ordered = (_homeReverse ? latest.Reverse() : latest).ToArray();
            // Equal serialized content skips the shelf, so an unchanged shelf is not cleared and
            // refilled.
            if (JsonSerializer.Serialize(shelf.Items) == JsonSerializer.Serialize(ordered)) continue;
            shelf.Items.Clear();
            foreach (var item in ordered) shelf.Items.Add(item);
            shelf.Status = ordered.Length == 0 ? "暂无内容" : "";
        }
    }

    /// <summary>
    /// Refreshes the open series' episodes at most every 10 minutes per series, using the same
    /// single slot as the directory refresh.
    /// </summary>
    private async Task RefreshVisibleEpisodesAsync()
    {
        if (!RefreshIdle || _watchRefresh is not null || _session is not { } session
            || !DetailPanel.IsVisible || _detailItem is not { } parent) return;
        // A series uses its own id; an episode or season uses its SeriesId; empty or virtual ids
        // are skipped.
        var id = parent.Type == "Series" ? parent.Id : parent.SeriesId;
        if (id.Length == 0 || EmbyEpisodeIdentity.IsVirtual(id)
            || _episodeContextTime.GetValueOrDefault(id) > DateTime.UtcNow.AddMinutes(-10)) return;
        var detailKey = WatchRefreshPolicy.Identity(session.ServerUrl, session.UserId,
            _cloudModel?.Profile?.Uid ?? 0) + "|" + id;
        var detailState = _detailRefreshState.GetValueOrDefault(detailKey, new WatchRefreshState(null,
            "", null, 0, null, false));
        // A recent failure sets RetryAfter, and no request is made until that time passes.
        if (detailState.RetryAfter > DateTimeOffset.UtcNow) return;
        using var request = new CancellationTokenSource();
        _watchRefresh = request;
        // If another detail is opened meanwhile, _detailGeneration changes and the fetched
        // episodes are discarded.
        var generation = _detailGeneration;
        var uid = _cloudModel?.Profile?.Uid ?? 0;
        try
        {
            var episodes = await _emby.GetEpisodesAsync(session, id, request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (session != _session || uid != (_cloudModel?.Profile?.Uid ?? 0)
                || generation != _detailGeneration) return;
            await WaitRefreshIdleAsync(request.Token);
            _episodeContexts[id] = episodes;
            _episodeContextTime[id] = DateTime.UtcNow;
            _detailRefreshState.Remove(detailKey);
            // Only this series' episodes are replaced in the combined list; other series' entries
            // stay.
            _seasonEpisodes = _seasonEpisodes.Where(e => e.SeriesId != id).Concat(episodes).DistinctBy(e => e.Id).ToArray();
            RenderSeasonSelection();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception)
        {
            // A failure is recorded only while session and profile are unchanged, giving the
            // detail key a retry delay.
            if (session == _session && uid == (_cloudModel?.Profile?.Uid ?? 0))
                _detailRefreshState[detailKey] = WatchRefreshPolicy.Failed(detailState, DateTimeOffset.UtcNow);
        }
        finally { if (ReferenceEquals(_watchRefresh, request)) _watchRefresh = null; }
    }
}
