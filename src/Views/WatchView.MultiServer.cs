/*
 * Manages the signed-in member's external Emby accounts and merges their resume lists, favorites
 * and library shelves with the built-in server's into one browsing view. ExternalEmby_Click edits
 * the account list through a dialog, saves it and then calls RefreshMultiEmbyAsync. That method
 * reads every account's feed with bounded concurrency, stores each result in _externalFeeds, and
 * lets ApplyMultiEmbyPresentation rebuild the merged collections. Opening an item or shelf from
 * another server swaps _session and _activeEmbyServer through ActivateServerContext, which clears
 * per-server caches; ReturnToBuiltInContext and RestoreMultiBrowseContext swap back. Async steps
 * re-check ResumeOwner, the current refresh cycle or a generation counter so that late results for
 * a stale owner or server are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private void ExternalEmby_Click(object sender, RoutedEventArgs e)
    {
        // Needs a signed-in owner and the cloud model, because restore and backup go through
        // _cloudModel.Portal and accounts are stored per owner.
        if (ResumeOwner <= 0 || _cloudModel is null) { BrowserStatusText.Text = "请先登录 ObviRel 账号。"; return; }
        var owner = ResumeOwner;
        // Reloads _externalEmby for this owner so the dialog lists and edits the current accounts.
        BindExternalAccounts(owner);
        var form = new FormDialog(this, "管理 Emby 外服", 540);
        var action = form.Choice("操作", ["添加或重新登录", "从 ObviRel 云端恢复", "移除本机账号", "备份本机账号到 ObviRel"]);
        var existing = form.Choice("已有账号", _externalEmby, "Label");
        var label = form.Field("服务器显示名称"); var address = form.Field("HTTPS Emby 地址"); var user = form.Field("Emby 用户名"); var password = form.Password("Emby 密码");
        // Picking an existing account prefills the label, address and user name for a re-login;
        // the password is never prefilled.
        existing.SelectionChanged += (_, _) =>
        {
            if (existing.SelectedItem is not EmbyServerAccount account) { return; }
            label.Text = account.Label; address.Text = account.Session.ServerUrl; user.Text = account.Session.UserName;
        };
        // Shows only the stored errors of accounts that are still in the list.
        if (_externalErrors.Count > 0) { form.Text(string.Join("\n", _externalEmby.Where(account => _externalErrors.ContainsKey(account.Id)).Select(account => $"{account.Label}：{_externalErrors[account.Id]}"))); }
        // The action index selects the branch: 0 adds or re-logs in, 1 restores, 2 removes, 3
        // backs up. A throw ends the handler before anything is saved.
        form.OnSubmit(async () =>
        {
            // One 20-second budget is shared by every network call in this handler.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            string? refreshedAccount = null;
            if (action.SelectedIndex == 1)
            {
                var restored = await _cloudModel.Portal.RestoreExternalEmbyAsync(owner, timeout.Token);
                if (restored.Length == 0) { throw new InvalidOperationException("此账号没有可恢复的外服备份。"); }
                // Restored accounts come first, followed by local ones that match no restored
                // entry by Id or by the same ServerId and UserId. The result is cut to 30. For
                // example, 28 restored plus 5 local with 1 duplicate gives 32, so the last two
                // local accounts are dropped.
                var accounts = restored.Concat(_externalEmby.Where(a => !restored.Any(b => b.Id == a.Id || (b.ServerId == a.ServerId && b.Session.UserId == a.Session.UserId)))).Take(30).ToArray();
                SaveExternalAccounts(owner, accounts);
            }
            else if (action.SelectedIndex == 3)
            {
                if (_externalEmby.Length == 0) { throw new InvalidOperationException("没有可备份的外服账号。"); }
                // The local list is replaced by whatever the backup call returns.
                SaveExternalAccounts(owner, await _cloudModel.Portal.BackupExternalEmbyAsync(owner, _externalEmby, timeout.Token));
            }
            else if (action.SelectedIndex == 2)
            {
                // Removing with nothing selected returns without saving or refreshing.
                if (existing.SelectedItem is not EmbyServerAccount removed) { return; }
                SaveExternalAccounts(owner, _externalEmby.Where(account => account.Id != removed.Id).ToArray());
            }
            else
            {
                // Plain-HTTP addresses are refused here.
                var session = await _emby.AuthenticateAsync(address.Text, user.Text, password.Password, timeout.Token, persist: false, external: true);
                var server = await _emby.ExternalServerIdAsync(session, timeout.Token);
                // An account with the same server id and user id keeps its Id, so a re-login
                // replaces that entry instead of adding one. The 30-account limit therefore
                // applies only to new accounts.
                var retained = _externalEmby.FirstOrDefault(account => account.ServerId == server && account.Session.UserId == session.UserId);
                var name = label.Text.Trim();
                if (retained is null && _externalEmby.Length >= 30) { throw new InvalidOperationException("最多连接 30 个外服账号。"); }
                // A blank label falls back to the server's host name; a typed label is cut to 40
                // characters.
                var account = new EmbyServerAccount(retained?.Id ?? Guid.NewGuid().ToString().ToUpperInvariant(), name.Length == 0 ? new Uri(session.ServerUrl).Host : name[..Math.Min(name.Length, 40)], server, session);
                // Removing by Id and then appending moves an edited account to the end of the
                // list.
                SaveExternalAccounts(owner, _externalEmby.Where(current => current.Id != account.Id).Append(account).ToArray());
                // Once feeds are loaded, only this account is refreshed. A null refreshedAccount
                // means a full refresh.
                if (_externalFeeds.Count > 0) { refreshedAccount = account.Id; }
            }
            // Switches back to the built-in server first, so browsing does not stay on an external
            // session that the saved list may no longer hold.
            ReturnToBuiltInContext();
            await RefreshMultiEmbyAsync(true, refreshedAccount);
            // If the change turned multi-server mode off, the plain library home is reloaded
            // instead.
            if (!MultiEmbyEnabled && _session is not null && IsVisible) { await LoadLibraryHomeAsync(); }
        });
        form.ShowDialog();
    }

    private async Task RefreshMultiEmbyAsync(bool force = false, string? onlyServer = null)
    {
        var owner = ResumeOwner; if (owner <= 0) { return; }
        BindExternalAccounts(owner);
        // Calls made while a cycle is running are dropped, not queued. A non-forced call also
        // waits until _multiDue.
        if (!MultiEmbyEnabled || _multiRefresh is not null || (!force && DateTimeOffset.UtcNow < _multiDue)) { return; }
        // _multiRefresh marks the running cycle. Only a full refresh pushes the next due time a
        // minute ahead.
        using var cycle = new CancellationTokenSource(); _multiRefresh = cycle; if (onlyServer is null) { _multiDue = DateTimeOffset.UtcNow.AddMinutes(1); }
        var accounts = _externalEmby.Where(account => onlyServer is null || account.Id == onlyServer).ToArray();
        var builtIn = BuiltInSession;
        // At most three account reads run at once; every read shares this semaphore.
        using var slots = new SemaphoreSlim(3);
        // The finally block clears _multiRefresh only if no newer cycle has replaced it.
        try
        {
            // One MultiServerRefresh reads every selected account, each through the session the
            // view currently holds for that server, and stores its feed or its error.
            var refresh = new MultiServerRefresh { onlyServer = onlyServer, view = this, slots = slots, cycle = cycle, owner = owner };
            var tasks = accounts.Select(refresh.RefreshWithCurrentSession).ToList();
            // The built-in feed is refreshed on a full refresh or when "obvirel" alone is
            // requested.
            if (builtIn is not null && (onlyServer is null || onlyServer == "obvirel"))
            {
                tasks.Add(refresh.RefreshAccountAsync(new EmbyServerAccount("obvirel", "ObviRel", "", builtIn)));
            }
            await Task.WhenAll(tasks);
        }
        finally { if (_multiRefresh == cycle) { _multiRefresh = null; } }
    }

    /// <summary>
    /// Reads one server's shelves, placing a virtual recently-added library first. It takes 20
    /// items for that library and 8 for each real one, with three requests at most in flight.
    /// Task.WhenAll keeps the input order.
    /// </summary>
    private async Task<IReadOnlyList<EmbyServerShelf>> ReadServerShelvesAsync(EmbySession session, CancellationToken token)
    {
        var libraries = await _emby.GetLibrariesAsync(session, token);
        var recent = new EmbyLibrary("obvirel.virtual.recently-added", "最近添加", "virtual");
        using var slots = new SemaphoreSlim(3);
        return await Task.WhenAll(libraries.Prepend(recent).Select(async library =>
        {
            await slots.WaitAsync(token);
            try
            {
                var isRecent = library.Id == "obvirel.virtual.recently-added";
                var items = await _emby.GetLibraryPreviewAsync(session, library.Id, token, isRecent ? 20 : 8);
                int? total = null;
                if (!isRecent)
                {
                    // A failed count leaves Total null instead of failing the shelf, unless the
                    // token was cancelled.
                    try { total = await _emby.GetLibraryCountAsync(session, library.Id, token); }
                    catch (Exception) when (!token.IsCancellationRequested) { }
                }
                return new EmbyServerShelf(library, total, EmbyGrouping.Group(items));
            }
            finally { slots.Release(); }
        }));
    }

    private void UpdateMultiResumeCheckpoint(EmbyItem item, double seconds)
    {
        // Resetting _multiDue makes the next non-forced refresh run at once.
        _multiDue = default;
        // Positions under 10 seconds are not recorded as resume points.
        if (seconds < 10) { return; }
        var server = _activeEmbyServer;
        // Any server not in the external list is labelled as the built-in one.
        var label = _externalEmby.FirstOrDefault(account => account.Id == server)?.Label ?? "ObviRel";
        var updated = EmbyMultiServer.Tag(item, server, label) with
        {
            ResumeSeconds = seconds,
            ResumePositionMilliseconds = EmbyResumeDates.Milliseconds(seconds),
            LastPlayedDate = DateTimeOffset.FromUnixTimeMilliseconds(_resumePlayedAt).ToString("O"),
            ResumeAlternatives = []
        };
        if (server == "obvirel")
        {
            // The updated item moves to the front, replacing any older entry with the same Id.
            _builtInResume = [updated, .. _builtInResume.Where(current => current.Id != updated.Id)];
            if (_mainEmbyFeed is not null) { _mainEmbyFeed = _mainEmbyFeed with { Resume = [updated, .. _mainEmbyFeed.Resume.Where(current => current.Id != updated.Id)] }; }
        }
        else if (_externalFeeds.TryGetValue(server, out var feed)) { _externalFeeds[server] = feed with { Resume = [updated, .. feed.Resume.Where(current => current.Id != updated.Id)] }; }
        ApplyMultiEmbyPresentation();
    }

    private IEnumerable<EmbyServerFeed> MultiFeeds()
    {
        // Yields the main feed first, then external feeds in account-list order, skipping accounts
        // that have no feed yet.
        if (_mainEmbyFeed is not null) { yield return _mainEmbyFeed; }
        foreach (var account in _externalEmby) { if (_externalFeeds.TryGetValue(account.Id, out var feed)) { yield return feed; } }
    }

    private void ApplyMultiEmbyPresentation()
    {
        if (!MultiEmbyEnabled) { return; }
        // The main feed's resume list is used when present; otherwise the built-in items are
        // tagged here. Hidden items are filtered after merging.
        IEnumerable<EmbyItem> resume = _mainEmbyFeed?.Resume ?? _builtInResume.Select(item => EmbyMultiServer.Tag(item, "obvirel", "ObviRel"));
        SetResumeItems(EmbyMultiServer.Resume(
            resume.Concat(_externalFeeds.Values.SelectMany(feed => feed.Resume))
                .Where(item => !ResumeHidden(item))));

        _favorites.Clear();
        IEnumerable<EmbyItem> favorites = _mainEmbyFeed?.Favorites ?? _builtInFavorites.Select(item => EmbyMultiServer.Tag(item, "obvirel", "ObviRel"));
        // Duplicates are removed by server and Id together, so the same title on two servers
        // appears twice.
        foreach (var item in favorites
            .Concat(_externalFeeds.Values.SelectMany(feed => feed.Favorites))
            .DistinctBy(item => (item.ServerAccountId, item.Id))) { _favorites.Add(item); }
        FavoritesCountText.Text = $"{_favorites.Count} 部"; FavoritesStatusText.Text = "";
        var mainShelves = _mainEmbyFeed?.Shelves ?? _builtInShelves.Select(shelf => new EmbyServerShelf(shelf.Library, shelf.Total, shelf.Items)).ToArray();
        // Built-in shelves come first, then each external account's shelves in list order;
        // accounts without a feed add nothing.
        _allShelves = [.. mainShelves.Select(shelf => SourceShelf("obvirel", "ObviRel", shelf.Library, shelf.Total, shelf.Items)),
            .. _externalEmby.Where(account => _externalFeeds.ContainsKey(account.Id)).SelectMany(account => _externalFeeds[account.Id].Shelves.Select(shelf => SourceShelf(account.Id, account.Label, shelf.Library, shelf.Total, shelf.Items)))];
        ApplyLibraryLayout();
    }

    private static EmbyShelf SourceShelf(string id, string label, EmbyLibrary library, int? total, IEnumerable<EmbyItem> items)
    {
        // The library id is keyed by server so ids from different servers cannot collide.
        // SourceLibraryId keeps the server's own id for page queries.
        var source = library with { Id = EmbyMultiServer.LibraryKey(id, library.Id), Name = $"{library.Name} · {label}" };
        var shelf = new EmbyShelf(source) { ServerAccountId = id, SourceLibraryId = library.Id, Total = total, Status = "" };
        foreach (var item in items) { shelf.Items.Add(EmbyMultiServer.Tag(item, id, label)); }
        return shelf;
    }

    /// <summary>
    /// For an external id, a selected route takes precedence over the account's stored session.
    /// </summary>
    private EmbySession? SessionForServer(string id) => id == "obvirel" ? BuiltInSession : (_selectedExternalRoute.GetValueOrDefault(id) ?? _externalEmby.FirstOrDefault(account => account.Id == id)?.Session);

    private void ActivateServerContext(string id, EmbySession session)
    {
        // Switching to the context that is already active does nothing, so no caches are cleared.
        if (_activeEmbyServer == id && ReferenceEquals(_session, session)) { return; }
        // Leaving the built-in server saves its session, which ReturnToBuiltInContext later
        // restores.
        if (!ExternalEmbyActive && id != "obvirel") { _builtInSession = _session; }
        (_activeEmbyServer, _session) = (id, session); CancelWatchRefresh(); CancelDetailRefresh(); ResetHybrid(); _directDirectory = []; _directorySession = null; _directoryGeneration++;
        // Clears every cache tied to the previous server. The _directoryGeneration bump lets
        // pending directory loads recognise they are stale.
        _episodeContexts.Clear(); _episodeContextTime.Clear(); _detailLibraryNames.Clear(); _preparedSource = null; _sharedCatalog = null; _sharedCatalogIdentity = "";
        UpdateConnection();
    }

    private async Task<bool> ActivateItemServerAsync(EmbyItem item, bool remember = false, bool switchingPlayback = false)
    {
        if (item.ServerAccountId == _activeEmbyServer) { return true; }
        // Cross-server browsing is blocked while picture-in-picture is reporting playback, unless
        // playback itself is switching.
        if (_pipWindow is not null && _reportStarted && !switchingPlayback) { BrowserStatusText.Text = "请先关闭画中画，再浏览其他服务器的详情。"; return false; }
        var owner = ResumeOwner; var target = SessionForServer(item.ServerAccountId);
        if (target is null || owner <= 0) { BrowserStatusText.Text = "此来源的 Emby 账号不可用。"; return false; }
        var previous = _activeEmbyServer;
        await StopEmbyReportAsync();
        // The owner or route may have changed during the await, so the switch is abandoned if
        // either did.
        if (ResumeOwner != owner || SessionForServer(item.ServerAccountId) != target) { return false; }
        // ??= keeps the first origin across several hops, so the return goes to where browsing
        // began.
        if (remember) { _returnEmbyServer ??= previous; }
        ActivateServerContext(item.ServerAccountId, target);
        return true;
    }

    private void RestoreMultiBrowseContext()
    {
        // If no session exists for the origin but the origin was the built-in server,
        // ReturnToBuiltInContext handles it. The trailing refresh is not forced, so it still waits
        // until _multiDue.
        if (_returnEmbyServer is { } returnId && SessionForServer(returnId) is { } previous) { ActivateServerContext(returnId, previous); }
        else if (_returnEmbyServer == "obvirel") { ReturnToBuiltInContext(); }
        (_returnEmbyServer, _detailEmbyServer) = (null, null); _ = RefreshMultiEmbyAsync();
    }

    private void ReturnToBuiltInContext()
    {
        if (ExternalEmbyActive)
        {
            // With no saved built-in session, the view stays disconnected on the built-in id.
            if (_builtInSession is { } builtIn) { ActivateServerContext("obvirel", builtIn); }
            else { _session = null; _activeEmbyServer = "obvirel"; UpdateConnection(); }
        }
        (_returnEmbyServer, _detailEmbyServer) = (null, null);
    }

    private async Task OpenMultiLibraryAsync(EmbyShelf shelf)
    {
        if (shelf.ServerAccountId is not { } serverId || SessionForServer(serverId) is not { } session) { return; }
        if (serverId != _activeEmbyServer && _pipWindow is not null && _reportStarted) { BrowserStatusText.Text = "请先关闭画中画，再浏览其他服务器的媒体库。"; return; }
        // Opening a shelf resets paging, filters and search before switching server context.
        _multiLibrary = shelf; _multiPage = 0; _showMultiResumeGrid = false; MediaList.ItemsSource = _items; _activeFilters.Clear(); SearchPanel.Visibility = Visibility.Collapsed; SearchBox.Clear();
        ActivateServerContext(serverId, session); ShowLibraryGrid(); ChangeBrowseLocation(shelf.Library.Id); LibraryTitleText.Text = shelf.Library.Name; SearchBox.ToolTip = "搜索此媒体库";
        await ReadMultiLibraryPageAsync();
    }

    private async Task ReadMultiLibraryPageAsync(int delta = 0)
    {
        var shelf = _multiLibrary; if (shelf?.SourceLibraryId is not { } library || _session is not { } session) { return; }
        // The page is clamped at 0, and the generation counter lets a later request supersede this
        // one.
        var page = Math.Max(0, _multiPage + delta); var generation = ++_browseGeneration;
        try
        {
            var query = SearchPanel.IsVisible ? SearchBox.Text.Trim() : "";
            // Pages hold 60 items, so page 2 skips 120.
            var result = await _emby.GetMultiLibraryPageAsync(session, library, query, page * 60, 60);
            // The result is ignored if the session, shelf or request generation changed while it
            // loaded.
            if (_session != session || !ReferenceEquals(_multiLibrary, shelf) || generation != _browseGeneration) { return; }
            _multiPage = page; _multiHasMore = result.HasMore; ShowItems(result.Items); RestoreBrowserPosition();
            ItemCountText.Text = $"第 {page + 1} 页 · {shelf.CountLabel} 项"; MultiLibraryPaging.Visibility = Visibility.Visible;
            MultiPrevious.IsEnabled = page > 0; MultiNext.IsEnabled = _multiHasMore;
        }
        catch (Exception failure)
        {
            // An error is shown only if no newer request has superseded this one.
            if (_session == session && generation == _browseGeneration) { ItemCountText.Text = "读取媒体库失败：" + failure.Message; }
        }
    }
    /// <summary>
    /// Both paging buttons reuse the same reader with a page offset.
    /// </summary>
    private async void MultiPrevious_Click(object sender, RoutedEventArgs e) => await ReadMultiLibraryPageAsync(-1);
    private async void MultiNext_Click(object sender, RoutedEventArgs e) => await ReadMultiLibraryPageAsync(1);
}
