/*
 * Runs the watch page's cross-server work: it searches every connected server, lists other
 * servers' copies of a title along with their playback variants, and manages saved backup routes
 * for the active extra server. Server work runs in parallel, at most three requests at a time. A
 * server that fails adds no results, but the caller's cancellation still ends the whole call.
 * Route switching first checks that the new route reaches the same server and user. It then stops
 * reporting, activates the route and reopens whatever was showing. The remaining handlers switch
 * the page between library home, grid and search states and start refreshes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>Search, my resume and multi-server book shelves have one all-server authority.</summary>
    private async Task<IReadOnlyList<EmbyItem>> SearchAllEmbyAsync(string term, CancellationToken token)
    {
        // Each extra account searches through its currently chosen route, falling back to the
        // account's stored session, and the built-in session goes first so its results lead the
        // merged array.
        var sessions = _externalEmby.Select(account => SessionForServer(account.Id) ?? account.Session).ToList();
        var built = BuiltInSession;
        if (built != null) sessions.Insert(0, built);
        // Caps concurrent server requests at three; each request also gets its own 8-second
        // deadline linked to the caller's token.
        using var slots = new SemaphoreSlim(3);
        return (await Task.WhenAll(sessions.Select(async session =>
        {
            await slots.WaitAsync(token);
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                return await _emby.SearchAsync(session, term, deadline.Token);
            }
            catch (Exception) when (!token.IsCancellationRequested) { return Array.Empty<EmbyItem>(); }
            finally { slots.Release(); }
        }))).SelectMany(items => items).ToArray();
    }

    private void MultiResumeAll_Click(object sender, RoutedEventArgs e)
    {
        // The full resume grid opens only when there are more than eight resume items; with eight
        // or fewer the click does nothing.
        if (_resumeItems.Count <= 8) return;
        ShowLibraryGrid();
        LibraryTitleText.Text = "继续观看";
        _showMultiResumeGrid = true;
        MediaList.ItemsSource = _resumeItems.ToArray();
        ItemCountText.Text = $"{_resumeItems.Count} 部";
    }

    /// <summary>
    /// The preference key lists the saved route ids for one owner and account; each id also names
    /// its own credential entry.
    /// </summary>
    private static string ExternalRouteKey(long owner, string id) => $"watch.external-emby.routes.{owner}.{id}";
    private static WindowsCredentialStore ExternalRouteCredential(long owner, string id, string route) =>
        new($"PelleNor/ExternalEmbyRoute/{owner}/{id}/{route}");

    private EmbySession[] ExternalRoutes(EmbyServerAccount account)
    {
        // The account's own session is always the first row, so the DistinctBy below keeps it over
        // any saved route with the same URL.
        var rows = new List<EmbySession> { account.Session };
        foreach (var route in LocalPreferences.Read(ExternalRouteKey(_multiOwner, account.Id), Array.Empty<string>()))
            try
            {
                // A missing credential reads as the JSON literal null and deserializes to null, so
                // that route is silently skipped.
                var session = JsonSerializer.Deserialize<EmbySession>(ExternalRouteCredential(_multiOwner, account.Id, route).Read() ?? "null");
                // Saved routes belonging to a different user id are ignored, and kept ones are
                // re-tagged with this account's id and label.
                if (session != null && session.UserId == account.Session.UserId)
                    rows.Add(session with
                    {
                        ServerUrl = EmbyService.NormalizeExternalServer(session.ServerUrl),
                        SourceAccountId = account.Id,
                        SourceLabel = account.Label
                    });
            }
            catch (Exception ex) when (ex is JsonException or System.ComponentModel.Win32Exception or InvalidOperationException) { }
        return rows.DistinctBy(session => session.ServerUrl).ToArray();
    }

    private void ShowExternalRoutes()
    {
        var owner = ResumeOwner;
        var account = _externalEmby.FirstOrDefault(row => row.Id == _activeEmbyServer);
        // Needs a signed-in owner and an active extra server; otherwise no dialog opens.
        if (owner <= 0 || account == null) return;
        var dialog = new FormDialog(this, account.Label + " · 播放线路", 540);
        var mode = dialog.Choice("操作", ["切换已保存线路", "添加并切换备用线路"]);
        var available = dialog.Choice<EmbySession>("已保存线路", ExternalRoutes(account), nameof(EmbySession.ServerUrl));
        var address = dialog.Field("备用线路 HTTPS 地址");
        var user = dialog.Field("Emby 用户名", account.Session.UserName);
        var password = dialog.Password("Emby 密码");
        dialog.OnSubmit(async () =>
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Index 1 logs in to a new address with plain HTTP refused; otherwise the chosen saved
            // route is used as it is.
            var next = mode.SelectedIndex == 1
                ? await _emby.AuthenticateAsync(address.Text, user.Text, password.Password, timeout.Token, persist: false, external: true)
                : available.SelectedItem as EmbySession
                  ?? throw new InvalidOperationException("请选择线路。");
            // Rejects a route whose user id or reported server id differs from the account, so a
            // route can only point at the same library.
            if (next.UserId != account.Session.UserId || await _emby.ExternalServerIdAsync(next, timeout.Token) != account.ServerId)
                throw new InvalidOperationException("此线路属于其他 Emby 服务器或账号。");
            // Reading libraries confirms that the route actually answers before anything is saved
            // or switched.
            await _emby.GetLibrariesAsync(next, timeout.Token);
            // The owner or active server may have changed during the awaits above; if so, the
            // result is dropped.
            if (ResumeOwner != owner || _activeEmbyServer != account.Id) return;
            next = next with { SourceAccountId = account.Id, SourceLabel = account.Label };
            if (mode.SelectedIndex == 1)
            {
                // The route id is a hash of the URL, so re-adding the same address reuses one
                // credential entry and one list entry.
                var route = ArtworkIdentity.Hash(next.ServerUrl);
                var key = ExternalRouteKey(owner, account.Id);
                var current = LocalPreferences.Read(key, Array.Empty<string>());
                // A full list of 15 still accepts a URL that is already saved, because Distinct
                // below keeps the count unchanged.
                if (current.Length >= 15 && !current.Contains(route))
                    throw new InvalidOperationException("每个外服最多保存 15 条备用线路。");
                ExternalRouteCredential(owner, account.Id, route).Save(JsonSerializer.Serialize(next));
                LocalPreferences.Save(key, current.Append(route).Distinct().ToArray());
            }
            // The playback position is captured before reporting stops, so playback can resume
            // there on the new route.
            var item = PlayerSurfaceVisible ? _playingEmbyItem : null;
            var position = item == null ? 0 : _videoHost.ReadSnapshot().Time;
            await StopEmbyReportAsync();
            if (ResumeOwner != owner) return;
            _selectedExternalRoute[account.Id] = next;
            ActivateServerContext(account.Id, next);
            // Reopens whatever was showing on the new route: playback at the saved position, else
            // the detail page, else the first page of the extra library.
            if (item != null) await PlayEmbyItemAsync(item with { ResumeSeconds = position });
            else if (_detailItem is { } detail) await ShowDetailAsync(detail);
            else if (_multiLibrary != null) await ReadMultiLibraryPageAsync(0);
        });
        dialog.ShowDialog();
    }

    /// <summary>Every other server in the same owner session.</summary>
    private async Task<EmbyItem[]> ReadOtherServerWorksAsync(EmbyItem item, bool episode, CancellationToken token)
    {
        if (!MultiEmbyEnabled) return Array.Empty<EmbyItem>();
        var owner = ResumeOwner;
        // Uses each account's stored session and skips the server of the current session.
        var sessions = _externalEmby.Select(account => account.Session).ToList();
        var built = BuiltInSession;
        if (built != null) sessions.Insert(0, built);
        using var slots = new SemaphoreSlim(3);
        // For episode lookups with no built-in session, keeps only servers whose loopback status
        // differs from the video host's.
        var groups = await Task.WhenAll(sessions.Where(session =>
            session.ServerUrl != _session!.ServerUrl &&
            (!episode || BuiltInSession != null ||
                new Uri(EmbyService.NormalizeExternalServer(session.ServerUrl))
                    .IsLoopback != _videoHost.IsLoopback))
            .Select(session => SearchMultiEmbySessionAsync(session, item, episode, slots, token)));
        // Results are discarded if the owner changed while waiting; duplicates are merged by TMDb
        // id and name.
        return owner == ResumeOwner
            ? groups.SelectMany(rows => rows)
                .DistinctBy(row => (row.ProviderIds.GetValueOrDefault("Tmdb"), row.Name)).ToArray()
            : Array.Empty<EmbyItem>();
    }

    private async Task AddOtherServerDetailButtonsAsync(EmbyItem item, int generation, CancellationToken token)
    {
        if (!MultiEmbyEnabled) return;
        var rows = await ReadOtherServerWorksAsync(item, item.Type == "Episode", token);
        // Stale results are dropped when another detail page has opened since the call began, or
        // when the request was cancelled.
        if (generation != _detailGeneration || token.IsCancellationRequested || rows.Length == 0) return;
        foreach (var row in rows)
        {
            var button = new Button
            {
                Content = row.ServerLabel + " · " + row.DisplayTitle,
                Margin = new Thickness(0, 0, 8, 6)
            };
            button.Click += async (_, _) => await ShowDetailAsync(row);
            DetailServerVersions.Children.Add(button);
        }
        DetailResourcePanel.Visibility = Visibility.Visible;
    }

    private async Task<(EmbyItem Item, EmbyPlaybackVariant Variant)[]> ReadOtherPlaybackSourcesAsync(EmbyItem item, CancellationToken token)
    {
        var rows = await ReadOtherServerWorksAsync(item, item.Type == "Episode", token);
        using var slots = new SemaphoreSlim(3);
        return (await Task.WhenAll(rows.Select(async row =>
        {
            await slots.WaitAsync(token);
            try
            {
                // A row whose server has no session yields no variants; each variant is paired
                // with the row it belongs to.
                var session = SessionForServer(row.ServerAccountId);
                if (session == null) return Array.Empty<(EmbyItem Item, EmbyPlaybackVariant Variant)>();
                return (await _emby.GetPlaybackAsync(session, row, token)).Variants
                    .Select(variant => (Item: row, Variant: variant)).ToArray();
            }
            catch (Exception) when (!token.IsCancellationRequested) { return Array.Empty<(EmbyItem Item, EmbyPlaybackVariant Variant)>(); }
            finally { slots.Release(); }
        }))).SelectMany(pairs => pairs).ToArray();
    }

    private void UpdateConnection()
    {
        ConnectionDot.Fill = (Brush)FindResource(_session == null ? "DangerColor" : "MintColor");
        ConnectionButton.Content = _session == null
            ? "连接 Emby"
            : AvailableRoutes.FirstOrDefault(route => route.Url.TrimEnd('/') == _session.ServerUrl.TrimEnd('/'))?.Name
              ?? new Uri(_session.ServerUrl).Host;
        DisconnectedCard.Visibility = _session == null ? Visibility.Visible : Visibility.Collapsed;
        if (_session != null) LoginCard.Visibility = Visibility.Collapsed;
        LibraryCountText.Text = $"{_libraries.Count} 个";
    }

    private void ToggleLogin_Click(object sender, RoutedEventArgs e) =>
        LoginCard.Visibility = LoginCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private void ToggleSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchPanel.Visibility = SearchPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (SearchPanel.Visibility == Visibility.Visible)
        {
            WatchPageTitle.Visibility = Visibility.Visible;
            WatchPageTitle.Text = "搜索影视内容";
            SearchToggleIcon.Kind = "close";
            HomeSortButton.Visibility = Visibility.Collapsed;
            UpdateSearchHistory();
            ShowLibraryGrid();
            SearchBox.Focus();
        }
        else
            ShowLibraryHome();
    }

    private async void RefreshLibrary_Click(object sender, RoutedEventArgs e)
    {
        // In multi-server mode, refresh reloads page 0 of the open library and then rescans only
        // that server, or rescans every server.
        if (MultiEmbyEnabled && !PlayerSurfaceVisible)
        {
            var active = _multiLibrary;
            if (active != null) { await ReadMultiLibraryPageAsync(0); await RefreshMultiEmbyAsync(true, active.ServerAccountId); }
            else await RefreshMultiEmbyAsync(true);
            return;
        }
        if (_session == null) { LoginCard.Visibility = Visibility.Visible; return; }
        // While the player is visible the refresh is only marked pending.
        if (PlayerSurfaceVisible) { _manualRefreshPending = true; return; }
        CancelWatchRefresh();
        try
        {
            _manualRefreshPending = true;
            // Waits up to 50 times 50 ms, about 2.5 seconds, for the cancelled refresh to clear
            // before starting a new check.
            for (var wait = 0; _watchRefresh != null && wait < 50; wait++) await Task.Delay(50);
            await CheckWatchRefreshAsync();
        }
        catch (Exception ex) { BrowserStatusText.Text = ex.Message; }
    }

    private void LibraryHome_Click(object sender, RoutedEventArgs e) => ShowLibraryHome();

    private void ShowLibraryHome()
    {
        // Leaves any extra-server context before the list is pointed back at the built-in items.
        ReturnToBuiltInContext();
        _multiLibrary = null; _showMultiResumeGrid = false;
        MediaList.ItemsSource = _items;
        MultiLibraryPaging.Visibility = Visibility.Collapsed;
        SearchBox.ToolTip = "搜索全部影视内容";
        _refreshEntry = true;
        CancelSearchRequest();
        ChangeBrowseLocation("home");
        // Bumping both generations invalidates any browse or search generation captured earlier.
        _browseGeneration++;
        _searchGeneration++;
        _showingEpisodes = false;
        LibraryHomePanel.Visibility = Visibility.Visible;
        LibraryGridPanel.Visibility = Visibility.Collapsed;
        ResetLibraryChrome();
        UpdateHeroLayout();
        SearchPanel.Visibility = Visibility.Collapsed;
        SearchBox.Clear();
        RestoreBrowserPosition();
        WatchPageTitle.Visibility = Visibility.Collapsed;
        WatchPageTitle.Text = "OBVIREL 影视库";
        SearchToggleIcon.Kind = "search";
        HomeSortButton.Visibility = Visibility.Visible;
    }

    private void ShowLibraryGrid()
    {
        // The browse location is keyed as "search|term" while search is open, else "library|id" of
        // the selected library.
        ChangeBrowseLocation(SearchPanel.Visibility == Visibility.Visible ? $"search|{SearchBox.Text}" : $"library|{(LibraryPicker.SelectedItem as EmbyLibrary)?.Id}");
        _browseGeneration++;
        ResetLibraryChrome();
        LibraryHomePanel.Visibility = Visibility.Collapsed;
        LibraryGridPanel.Visibility = Visibility.Visible;
        UpdateHeroLayout();
        // Clearing the local value lets the back button's visibility fall back to its style or
        // default.
        BackToLibraryButton.ClearValue(VisibilityProperty);
        RestoreBrowserPosition();
    }
}
