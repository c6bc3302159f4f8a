/*
 * Loads and refreshes the games page through asynchronous Portal calls. Each call snapshots the
 * profile uid and one or more generation counters before awaiting, and drops its result if any of
 * them changed meanwhile. LoadAsync routes to a dedicated loader or the generic fetch, and
 * the generic and texas paths start leaderboard refreshes without awaiting them. Chat and drop
 * polling each combine a busy flag, a minimum interval and their own generation, so overlapping
 * ticks skip instead of queueing. Cancellation from _lifetime.Token is swallowed silently.
 */
using PelleNor.Models;
using PelleNor.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace PelleNor.Views;

public partial class GamesView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// A pending signup session takes priority over _kind; scratch and texas have their own
    /// loaders, and every other kind uses the generic fetch with _round.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_signupSession != null)
        {
            await LoadSignupAsync();
        }
        else if (_kind == "scratch")
        {
            await LoadScratchAsync();
        }
        else if (_kind == "texas")
        {
            await LoadTexasAsync();
        }
        else
        {
            var generation = _gameNavigation;
            var owner = Main?.Profile?.Uid;
            var requestedKind = _kind;
            var item = await Portal.GameAsync(requestedKind, _round, _lifetime.Token);
            // The reply is discarded if the user, the kind or the navigation changed, or if the
            // Channels panel is showing.
            if (Main?.Profile?.Uid != owner || _kind != requestedKind || generation != _gameNavigation || Channels.IsVisible)
            {
                return;
            }
            Render(item);
            // This call is not awaited, so rendering is not delayed; its failures are reported in
            // Status from inside the method.
            LoadLeaderboardAsync();
        }
    }

    private async Task LoadLeaderboardAsync()
    {
        if (Main?.IsAuthenticated != true || DateTime.UtcNow - _leaderboardRefresh < TimeSpan.FromSeconds(60))
        {
            return;
        }
        // The time is stamped before the await, so calls made during the request, or after it
        // fails, are still throttled for 60 seconds.
        _leaderboardRefresh = DateTime.UtcNow;
        var owner = Main.Profile?.Uid;
        var generation = _gameNavigation;
        try
        {
            var data = await Portal.LeaderboardsAsync(_lifetime.Token);
            if (Main?.Profile?.Uid != owner || Main?.IsAuthenticated != true)
            {
                return;
            }
            // The data is stored whatever page is showing; only the re-render needs the same
            // navigation and a visible detail view.
            _leaderboards = data;
            if (generation == _gameNavigation && IsVisible && GameDetail.IsVisible)
            {
                if (_kind is "zhajinhua" or "showhand" or "tenhalf")
                {
                    RenderPokerPage(JsonData.Get(_root, "game"));
                }
                else if (_kind == "horse")
                {
                    RenderSpecialPage(_root);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Status.Text = "排行榜读取失败：" + ex.Message;
        }
    }

    private async Task LoadTexasAsync()
    {
        // A signed-out user maps to owner 0.
        var owner = Main?.Profile?.Uid ?? 0;
        // A new session per uid clears the board cache, so one user's boards never show for
        // another.
        if (_texas == null || _texasOwner != owner)
        {
            _texas = new TexasSession(Portal, owner, null);
            _texasOwner = owner;
            _texasObserved = 0;
            _texasBoards = default;
            _texasBoardTime = default;
        }
        var generation = _texasGeneration;
        var navigation = _gameNavigation;
        var item = await Portal.GameAsync("texas", _round, _lifetime.Token);
        if (_kind != "texas" || (Main?.Profile?.Uid ?? 0) != owner || generation != _texasGeneration ||
            navigation != _gameNavigation) return;
        RenderTexas(item);
        // The default time makes the first load always refresh; after that, boards refresh at most
        // every 30 seconds.
        if (DateTime.UtcNow - _texasBoardTime > TimeSpan.FromSeconds(30))
        {
            RefreshTexasBoardsForViewAsync(owner, generation, navigation);
        }
    }

    private async Task RefreshTexasBoardsAsync()
    {
        _texasBoardTime = DateTime.UtcNow;
        var owner = _texasOwner;
        try
        {
            var data = await Portal.TexasLeaderboardsAsync(_lifetime.Token);
            if ((Main?.Profile?.Uid ?? 0) != owner) return;
            _texasBoards = data;
            _texasBoardError = "";
        }
        catch (OperationCanceledException) {}
        catch (Exception ex) { _texasBoardError = "排行榜暂不可用：" + ex.Message; }
    }

    private async Task RefreshChatDockAsync()
    {
        var window = System.Windows.Window.GetWindow(this);
        // A minimized window skips both subscription syncing and polling.
        if (window?.WindowState == WindowState.Minimized) return;
        await SyncChatSubscriptionAsync();
        if (_fixtureMode || !IsVisible || !ChatDock.IsVisible ||
            Main?.IsAuthenticated != true || _roomBusy ||
            DateTime.UtcNow - _lastRoomRefresh < TimeSpan.FromSeconds(1)) return;
        // A change of kind or round resets the room before polling, so the old messages and cursor
        // don't carry over.
        var identity = RoomKind + ":" + RoomRound;
        if (_roomIdentity != identity) ResetChatRoom();
        _roomBusy = true;
        var generation = _roomGeneration;
        _lastRoomRefresh = DateTime.UtcNow;
        try
        {
            // A full read from cursor 0 happens every 30 seconds; between those, only events after
            // _roomCursor are requested.
            var requestAll = DateTime.UtcNow - _lastRoomIdentitySnapshot >= TimeSpan.FromSeconds(30);
            var latest = await Portal.GetGameChatAsync(RoomKind, RoomRound, requestAll ? 0 : _roomCursor,
                _lifetime.Token, latestEvents: !requestAll);
            // A stale reply neither merges nor postpones the next full read.
            if (requestAll && generation == _roomGeneration)
                _lastRoomIdentitySnapshot = DateTime.UtcNow;
            if (generation != _roomGeneration) return;
            MergeRoom(latest, true);
            if (_roomRequest.Length == 0) ChatNotice.Text = "";
        }
        catch (OperationCanceledException) {}
        catch (Exception ex) { if (generation == _roomGeneration) ChatNotice.Text = "聊天读取失败：" + ex.Message; }
        finally { _roomBusy = false; }
    }

    private async Task PollGameDropsAsync()
    {
        // The owner is reset before it is read, so the snapshot reflects the current user.
        ResetDropOwner();
        var owner = _dropQueue.Owner;
        var generation = _dropGeneration;
        if (_fixtureMode || owner <= 0 || !IsVisible || Window.GetWindow(this)?.IsActive != true)
        {
            _dropToast.Visibility = Visibility.Collapsed;
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (now >= _dropExpires) _dropToast.Visibility = Visibility.Collapsed;
        // The first read always proceeds. Later reads are at least 2000 ms apart, so a tick 1500
        // ms after the last read returns.
        if (_dropBusy || (_dropQueue.Initialized && now - _lastDropRead < 2000)) return;
        _dropBusy = true;
        _lastDropRead = now;
        try
        {
            // The first read for a member, and the first after the shown drop expired, confirm
            // that no drop is on show.
            if (!_dropQueue.Initialized || _dropExpires > 0 && now >= _dropExpires)
            {
                await Portal.ConfirmGameDropAsync(null, _lifetime.Token);
                _dropExpires = 0;
            }
            var (items, interval) = await Portal.GameDropsAsync(_dropQueue.Initialized ? _dropQueue.Cursor : null, _lifetime.Token);
            if (Main?.Profile?.Uid != owner || _dropQueue.Owner != owner || generation != _dropGeneration)
                return;
            _dropQueue.Receive(items, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (!IsVisible || Window.GetWindow(this)?.IsActive != true) return;
            // Only one toast shows at a time, and an item is taken from the queue only while none
            // is visible.
            if (_dropToast.Visibility != Visibility.Visible &&
                _dropQueue.Next(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) is { } item)
            {
                // The drop to be shown is confirmed by its id; a member change meanwhile drops it.
                await Portal.ConfirmGameDropAsync(item.Id, _lifetime.Token);
                if (Main?.Profile?.Uid != owner || generation != _dropGeneration) return;
                ShowDropToast(item);
                await Main.RefreshAfterGameAsync();
            }
            // The portal's minimumPollMs (held to 2–10 s) sets the next interval, which also undoes
            // a back-off.
            _dropPoll.Interval = interval;
        }
        catch (HttpRequestException error) when (error.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A lost session resets the queue to owner 0 and hides the toast, so the next
            // signed-in poll starts afresh.
            _dropQueue.Reset(0);
            _lastDropRead = 0;
            _dropClose.Stop();
            _dropToast.Visibility = Visibility.Collapsed;
        }
        // Any other failure slows polling to 5.5 s until a poll succeeds.
        catch (Exception) { _dropPoll.Interval = TimeSpan.FromSeconds(5.5); }
        finally { _dropBusy = false; }
    }
}
