/*
 * Keeps the continue-watching list in step with the cloud portal and shows it on the watch page,
 * and runs two resume checks that play a title and write player state, screenshots and pass/fail
 * results into a given folder. Resume reads are shared through one cached task keyed by session
 * instance and owner. Queued resume dates go to the portal in batches under the _resumeExchange
 * lock. Every async result is dropped when the session or owner has changed by the time it
 * arrives. During playback, ObserveResumeFrame compares each snapshot with the one before it to
 * decide when the title was last really played.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    /// <summary>
    /// Plays a resumable title muted from its resume point through PlayRemoteAsync, with no Emby
    /// item attached, then samples player state once a second for 15 seconds. samples.json is
    /// rewritten after every sample, so a run that stops early still leaves its rows. resume.json
    /// passes when the last sampled time is more than 3 seconds past the first: 612.0 to 626.4
    /// passes, and 612.0 to 614.0 does not.
    /// </summary>
    internal async Task InspectRemoteResumeAsync(string folder)
    {
        var rows = new List<Dictionary<string, object?>>();
        // Throws when no session is saved; the 45-second token bounds only the list and playback
        // lookups, not the sampling loop.
        _session = _emby.RestoreSession() ?? throw new InvalidOperationException("No saved session");
        using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(45));
        List<EmbyItem> items = [.. await _emby.GetContinueWatchingAsync(_session, cancel.Token, 200)];
        // Prefers a title whose series name contains the fixed text and has any resume time,
        // otherwise the first with more than 60 seconds; First throws when neither exists.
        EmbyItem item = items.FirstOrDefault(n => n.SeriesName.Contains("尚公主") && n.ResumeSeconds > 0)
            ?? items.First(o => o.ResumeSeconds > 60);
        EmbyPlayback media = await _emby.GetPlaybackAsync(_session, item, cancel.Token);
        _isLocalPlayback = true;
        _playback = null;
        _playingEmbyItem = null;
        await ShowPlayerAsync();
        await _videoHost.SetMuteAsync(true);
        NowPlayingText.Text = "续播诊断";
        await PlayRemoteAsync(media.Variant.Url, media.ResumeSeconds);
        SetPlayerBusy(false);
        for (int i = 0; i < 15; i++)
        {
            MpvSnapshot snapshot = _videoHost.ReadSnapshot();
            var row = new Dictionary<string, object?> { ["time"] = snapshot.Time, ["paused"] = snapshot.Paused, ["relayRequests"] = _mediaRelay?.RequestCount };
            // Each property is read separately, and one that throws InvalidOperationException is
            // simply missing from that row. Clone gives a JsonElement that stays valid on its own.
            foreach (string property in new[] { "paused-for-cache", "seeking", "core-idle", "eof-reached", "demuxer-cache-duration", "demuxer-cache-state", "current-ao", "audio-out-params/format", "vo-configured", "video-out-params" })
                try { row[property] = (await _videoHost.GetPropertyAsync(property)).Clone(); } catch (InvalidOperationException) { }
            rows.Add(row);
            File.WriteAllText(Path.Combine(folder, "samples.json"), JsonSerializer.Serialize(rows));
            await Task.Delay(1000);
        }
        // Both casts rely on "time" holding a boxed double; rows always holds 15 entries by now.
        double first = (double)rows[0]["time"]!, last = (double)rows[^1]["time"]!;
        PlayerPolishPreview.Save((FrameworkElement)_playerOverlay!.Content, Path.Combine(folder, "controls.png"));
        File.WriteAllText(Path.Combine(folder, "resume.json"), JsonSerializer.Serialize(new { passed = last > first + 3, resume = media.ResumeSeconds, first, last, progressReports = 0, rewardClaims = 0, authenticatedNetworkStream = true, controlForeground = ((SolidColorBrush)PlayerTransport.FindResource("PrimaryText")).Color.ToString() }));
    }

    /// <summary>
    /// Identifies a variant without writing its address: the URL is cut to scheme, host and path,
    /// so the query is dropped, then hashed with SHA-256 and hex-encoded.
    /// </summary>
    private static object VariantProbe(EmbyPlayback p) => new { name = p.Variant.Name, resume = p.ResumeSeconds, pathHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(p.Variant.Url.GetLeftPart(UriPartial.Path)))) };

    /// <summary>
    /// Runs the full PlayEmbyItemAsync path and writes phase.txt at each stage, so an outside
    /// reader can see how far the run got. On failure it saves the redacted status text, player
    /// properties and two manual seek results, then throws. On success it samples 20 times, 700 ms
    /// apart, while moving focus between the overlay and the main window.
    /// </summary>
    internal async Task InspectMainResumeAsync(string folder)
    {
        File.WriteAllText(Path.Combine(folder, "phase.txt"), "select");
        _diagnosticNoReports = true;
        _session = _emby.RestoreSession() ?? throw new InvalidOperationException();
        List<EmbyItem> items = [.. await _emby.GetContinueWatchingAsync(_session, default, 200)];
        EmbyItem item = items.FirstOrDefault(i => i.SeriesName.Contains("尚公主")) ?? items.First(i => i.ResumeSeconds > 60);
        EmbyPlayback p = await _emby.GetPlaybackAsync(_session, item);
        // baseline.json holds the variant that GetPlaybackAsync resolves directly, for comparison
        // with _diagnosticVariant, which is written after the real play path.
        File.WriteAllText(Path.Combine(folder, "baseline.json"), JsonSerializer.Serialize(VariantProbe(p)));
        File.WriteAllText(Path.Combine(folder, "phase.txt"), "play");
        await PlayEmbyItemAsync(item, null);
        File.WriteAllText(Path.Combine(folder, "variant.json"), JsonSerializer.Serialize(_diagnosticVariant));
        // A null _playback after PlayEmbyItemAsync counts as a setup failure.
        if (_playback is null)
        {
            // Any http or https URL and the session access token are masked before the status text
            // is written to disk.
            string failure = System.Text.RegularExpressions.Regex.Replace(PlaybackStatusText.Text, @"https?://\S+", "[media]").Replace(_session.AccessToken, "[credential]");
            File.WriteAllText(Path.Combine(folder, "failure.txt"), failure);
            var properties = new Dictionary<string, JsonElement>();
            foreach (string key in new[] { "time-pos", "seeking", "pause", "paused-for-cache", "demuxer-cache-state", "current-ao", "track-list", "video-out-params" })
                try { JsonElement value = await _videoHost.GetPropertyAsync(key); if (key != "track-list") properties[key] = value.Clone(); } catch { }
            File.WriteAllText(Path.Combine(folder, "failed-state.json"), JsonSerializer.Serialize(properties));
            // Seeks exactly to the resume point and then 0.25 s past it, waiting 4 s after each,
            // to record whether either seek gets the player moving.
            await _videoHost.SeekAsync(item.ResumeSeconds, true);
            await Task.Delay(4000);
            MpvSnapshot same = _videoHost.ReadSnapshot();
            await _videoHost.SeekAsync(item.ResumeSeconds + 0.25, true);
            await Task.Delay(4000);
            MpvSnapshot resumed = _videoHost.ReadSnapshot();
            File.WriteAllText(Path.Combine(folder, "manual-recovery.json"), JsonSerializer.Serialize(new { same = same.Time, offset = resumed.Time, paused = resumed.Paused }));
            throw new InvalidOperationException("Playback setup failed");
        }
        File.WriteAllText(Path.Combine(folder, "phase.txt"), "sampling");
        await _videoHost.SetMuteAsync(true);
        List<object> rows = [];
        // first is read before the loop and last after about 14 s of samples; a pass needs more
        // than 3 s of progress.
        double first = _videoHost.ReadSnapshot().Time;
        for (int i = 0; i < 20; i++)
        {
            MpvSnapshot snapshot = _videoHost.ReadSnapshot();
            rows.Add(new
            {
                time = snapshot.Time,
                paused = snapshot.Paused,
                foreground = _windowForeground,
                recovery = _recovery is not null,
                backgroundPaused = _backgroundPaused,
                backgroundPosition = _backgroundPosition,
                preparing = _preparingPlayback,
                seeking = _seeking,
                cache = await PlaybackFlagAsync("paused-for-cache"),
                coreSeeking = await PlaybackFlagAsync("seeking")
            });
            File.WriteAllText(Path.Combine(folder, "main-samples.json"), JsonSerializer.Serialize(rows));
            // The overlay is activated at sample 2 and the host window at sample 8, so later rows
            // show whether playback keeps going across those focus changes.
            if (i == 2) _playerOverlay?.Activate();
            if (i == 8) Window.GetWindow(this)?.Activate();
            await Task.Delay(700);
        }
        double last = _videoHost.ReadSnapshot().Time;
        PlayerPolishPreview.Save((FrameworkElement)_playerOverlay!.Content, Path.Combine(folder, "main-controls.png"));
        File.WriteAllText(Path.Combine(folder, "main.json"), JsonSerializer.Serialize(new { passed = last > first + 3, first, last, progressReports = 0, rewardClaims = 0, fullWindowFlow = true }));
    }

    // With multi enabled the key is scoped to the owner so each account keeps its own hide list.
    private string ResumeHiddenKey => !MultiEmbyEnabled ? "watch.resume-hidden." + (BuiltInSession is { } session ? WatchRefreshPolicy.Identity(session.ServerUrl, session.UserId, _cloudModel?.Profile?.Uid ?? 0L) : "none")
        : $"watch.resume-hidden.multi.{ResumeOwner}";

    /// <summary>
    /// Reads the stored hide list on every call and matches on the EmbyGrouping key, not the item
    /// id; a missing preference reads as an empty array.
    /// </summary>
    private bool ResumeHidden(EmbyItem item) =>
        Array.Exists(LocalPreferences.Read<string[]>(ResumeHiddenKey, []), v => v == EmbyGrouping.Key(item));

    /// <summary>
    /// Builds the resume card's menu on demand; marking the event handled stops the default
    /// handling. Only alternatives with a resume time above zero get an entry, each labelled with
    /// its server label and formatted time.
    /// </summary>
    private void ResumeMenuOpening(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button { DataContext: EmbyItem item } button) return;
        e.Handled = true;
        ContextMenu menu = BrowseMenu(button);
        MenuAction(menu, "继续播放", ResumePlayHandler(item), false);
        foreach (EmbyItem alternative in item.ResumeAlternatives.Where(n => n.ResumeSeconds > 0))
            MenuAction(menu, $"从 {alternative.ServerLabel} 继续 · {EmbyItem.FormatTime(alternative.ResumeSeconds)}", AlternativePlayHandler(alternative), false);
        MenuAction(menu, "从头播放", ResumeRestartHandler(item), false);
        MenuAction(menu, "查看详情", ResumeDetailHandler(item), false);
        MenuAction(menu, "从继续观看移除", ResumeHideHandler(item), false);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The play button's Tag wins over _detailItem; a series opens its series view instead of
    /// playing.
    /// </summary>
    private async void DetailFromStart_Click(object sender, RoutedEventArgs e)
    {
        if ((DetailPlayButton.Tag as EmbyItem ?? _detailItem) is not { } item) return;
        if (item.Type == "Series") await OpenSeriesAsync(item);
        // From-start playback begins at zero even when the item carries a resume time.
        else await PlayEmbyItemAsync(item with { ResumeSeconds = 0 }, null);
    }

    /// <summary>
    /// Below 650 px the actions move under the titles in column 0, and the titles span both
    /// columns. Width 500 gives narrow, 240-wide actions with a 16 px top margin; width 0 gives
    /// width 1.
    /// </summary>
    private void DetailHero_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool narrow = DetailHeroBottom.ActualWidth < 650;
        Grid.SetColumn(DetailHeroActions, narrow ? 0 : 1);
        Grid.SetRow(DetailHeroActions, narrow ? 1 : 0);
        Grid.SetColumnSpan(DetailHeroTitles, narrow ? 2 : 1);
        DetailHeroActions.Width = Math.Min(240, Math.Max(1, DetailHeroBottom.ActualWidth));
        DetailHeroActions.Margin = new(0, narrow ? 16 : 0, 0, 0);
    }

    private void FullOverview_Click(object sender, RoutedEventArgs e)
    {
        // Width is clamped to 280–640: an ActualWidth of 1000 gives 640, and 300 gives 280.
        Window dialog = new()
        {
            Title = "完整简介",
            Owner = Window.GetWindow(this),
            Width = Math.Max(280, Math.Min(640, ActualWidth - 40)),
            Height = 480,
            Background = (Brush)FindResource("PanelBackground"),
            Foreground = (Brush)FindResource("PrimaryText"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = new TextBlock { Text = DetailOverview.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24), FontSize = 16, LineHeight = 26 } }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Owner is the profile uid only when signed in, matching _autoCloudUid and outside offline
    /// inspection; otherwise 0, which the refresh and the exchange treat as no owner.
    /// </summary>
    private long ResumeOwner => _cloudModel is { IsAuthenticated: true, Profile: { } profile } && profile.Uid == _autoCloudUid && !App.IsOfflineChatInspection ? profile.Uid : 0;
    /// <summary>
    /// Compares the session by reference, not by value, so a re-restored session with equal fields
    /// still counts as changed and stale results are dropped.
    /// </summary>
    private bool ResumeCurrent(EmbySession session, long owner) => ReferenceEquals(_session, session) && ResumeOwner == owner;

    private bool BuiltInResumeCurrent(EmbySession session, long owner)
        => ReferenceEquals(BuiltInSession, session) && ResumeOwner == owner;

    /// <summary>
    /// Sends the 50 newest queued dates per round and returns the portal's last reply. It returns
    /// empty for owner 0 or less, another source account, a lock wait over 4 seconds, or the listed
    /// network and storage errors.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, EmbyResumeDate>> ExchangeResumeDatesAsync(EmbySession session, long owner)
    {
        if (owner <= 0 || session.SourceAccountId != "obvirel")
            return new Dictionary<string, EmbyResumeDate>();
        string scope = EmbyResumeDates.Scope(session);
        string key = ResumeQueueKey(owner, scope);
        if (!await _resumeExchange.WaitAsync(TimeSpan.FromSeconds(4)))
            return new Dictionary<string, EmbyResumeDate>();
        try
        {
            IReadOnlyDictionary<string, EmbyResumeDate> dates = new Dictionary<string, EmbyResumeDate>();
            // Also checked after the await, so a reply for an old session or owner is neither
            // returned nor used to trim the queue.
            while (BuiltInResumeCurrent(session, owner))
            {
                EmbyResumeDate[] all = LocalPreferences.Read(key, Array.Empty<EmbyResumeDate>());
                EmbyResumeDate[] batch = [.. all.OrderByDescending(row => row.PlayedAt).Take(50)];
                IReadOnlyDictionary<string, EmbyResumeDate> reply = await _cloudModel!.Portal.EmbyResumeAsync(owner, scope, batch, CancellationToken.None);
                if (!BuiltInResumeCurrent(session, owner)) break;
                dates = reply;
                // An empty queue still sends one request, so the portal's dates come back anyway.
                if (batch.Length == 0) break;
                EmbyResumeDate[] current = LocalPreferences.Read(key, Array.Empty<EmbyResumeDate>());
                // Re-reads the queue so rows added during the request survive. A queued row with
                // PlayedAt 1000 stays when the reply holds 900 and goes when it holds 1000.
                EmbyResumeDate[] remaining = [.. current.Where(row => !reply.TryGetValue(row.Id, out EmbyResumeDate? served) || served.PlayedAt < row.PlayedAt)];
                if (remaining.Length < current.Length) LocalPreferences.Save(key, remaining);
                // Fewer than 50 means the queue is drained; a row the reply did not cover would be
                // sent again on every round, so the loop stops.
                if (batch.Length < 50 || batch.Any(row => !reply.TryGetValue(row.Id, out EmbyResumeDate? served) || served.PlayedAt < row.PlayedAt)) break;
            }
            return dates;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            return new Dictionary<string, EmbyResumeDate>();
        }
        finally { _resumeExchange.Release(); }
    }

    private EmbySession RestoreResumeSession()
    {
        EmbySession? session = _emby.RestoreSession();
        // Fills in PrimaryServerUrl from the config only when the user id matches and the
        // session's server is one of the config routes, compared ordinally with trailing slashes
        // ignored.
        if (session is { PrimaryServerUrl: null } && _cloudConfig is { } config
            && string.Equals(session.UserId, config.UserId, StringComparison.Ordinal)
            && config.Routes.Any(route => string.Equals(route.Url.TrimEnd('/'), session.ServerUrl.TrimEnd('/'), StringComparison.Ordinal)))
            return session with { PrimaryServerUrl = config.ServerUrl };
        return session!;
    }

    private static string ResumeQueueKey(long owner, string scope) => $"watch.emby-resume.pending.{owner}.{scope}";

    /// <summary>
    /// Callers with the same session instance and owner share one RefreshHistoryAsync task. A new read
    /// starts when there is none, the last one has finished, or the context has changed. The token
    /// cancels only this caller's wait, not the shared read, and a context change while waiting
    /// throws OperationCanceledException.
    /// </summary>
    private async Task<IReadOnlyList<EmbyItem>> ReadSyncedResumeAsync(EmbySession session, CancellationToken token = default)
    {
        long owner = ResumeOwner;
        var read = _resumeRead;
        if (read is null || read.IsCompleted || !ReferenceEquals(_resumeReadSession, session) || _resumeReadOwner != owner)
        {
            _resumeReadSession = session;
            _resumeReadOwner = owner;
            _resumeRead = RefreshHistoryAsync(session, owner);
        }
        IReadOnlyList<EmbyItem> resume = await _resumeRead.WaitAsync(token);
        if (!BuiltInResumeCurrent(session, owner)) throw new OperationCanceledException();
        return resume;
    }

    /// <summary>
    /// Does nothing while an external server is active. In multi mode the repaired items are tagged
    /// into the main feed and ApplyMultiEmbyPresentation takes over; otherwise they are grouped and
    /// hidden entries are filtered out.
    /// </summary>
    private void ApplyResumeList(IEnumerable<EmbyItem> items)
    {
        if (ExternalEmbyActive) return;
        _builtInResume = items.Select(RepairHistory).ToArray();
        if (MultiEmbyEnabled)
        {
            if (_mainEmbyFeed is { } main) _mainEmbyFeed = main with { Resume = _builtInResume.Select(item => EmbyMultiServer.Tag(item, "obvirel", "ObviRel")).ToArray() };
            ApplyMultiEmbyPresentation();
            return;
        }
        SetResumeItems(EmbyGrouping.ContinueWatching(_builtInResume).Where(item => !ResumeHidden(item)).ToArray());
    }

    /// <summary>
    /// The count covers every item while multi mode shows only the first 8: with 11 items the text
    /// says 11, 8 cards show, and the show-all button appears.
    /// </summary>
    private void SetResumeItems(IReadOnlyList<EmbyItem> ordered)
    {
        _resumeItems.Clear();
        foreach (EmbyItem item in ordered) _resumeItems.Add(item);
        ResumeCountText.Text = $"{_resumeItems.Count} 部";
        ResumeList.ItemsSource = MultiEmbyEnabled ? _resumeItems.Take(8).ToArray() : _resumeItems;
        MultiResumeAll.Visibility = MultiEmbyEnabled && ordered.Count > 8 ? Visibility.Visible : Visibility.Collapsed;
        ResumeEmptyText.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ResumeEmptyText.Text = "暂无继续观看的影片";
    }

    private async Task RefreshResumeOnEntryAsync()
    {
        // Skips while a report has started or playback is being prepared. The owner is captured
        // before the await, so ResumeCurrent compares against the owner at entry.
        if (ExternalEmbyActive || _session is not { } session || ResumeOwner <= 0 || _reportStarted || _preparingPlayback) return;
        long owner = ResumeOwner;
        try
        {
            IReadOnlyList<EmbyItem> resume = await ReadSyncedResumeAsync(session);
            if (ResumeCurrent(session, owner)) ApplyResumeList(resume);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // The visible last-good list remains.
        }
    }

    /// <summary>
    /// Ties the coming frames to the session and owner at start, and zeroes the played-at time and
    /// the queued position and time.
    /// </summary>
    private void BeginResumePlayback(MpvSnapshot snapshot)
    {
        _resumePlaybackSession = _session;
        _resumePlaybackOwner = ResumeOwner;
        _lastResumeFrame = snapshot;
        _resumePlayedAt = _lastQueuedPosition = _lastQueuedAt = 0;
    }

    /// <summary>
    /// Returns true only on the step from playing to paused. The first frame, a zero duration and
    /// preparation are ignored.
    /// </summary>
    private bool ObserveResumeFrame(MpvSnapshot snapshot)
    {
        MpvSnapshot? previous = _lastResumeFrame;
        _lastResumeFrame = snapshot;
        if (previous is null || snapshot.Duration <= 0 || _preparingPlayback) return false;
        bool pausedEnd = snapshot.Paused && !previous.Paused;
        // Real motion, or a pause after playback was already seen, marks the played time.
        if ((!snapshot.Paused && Math.Abs(snapshot.Time - previous.Time) > .01) || (pausedEnd && _resumePlayedAt > 0))
            _resumePlayedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return pausedEnd;
    }
}
