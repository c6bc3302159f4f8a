/*
 * Implements the games screen's account reset, per-game chat room and dice betting. When the
 * signed-in account or session changes, GameAccountChanged wipes all game state, rebuilds the
 * lobby and resets the chat room. Room messages reach the screen from snapshots and from the main
 * view model's shared chat list. MergeRoomRecords keeps them ordered by id, capped at 80 and
 * grouped, and the dock follows the newest message while the user stays near the bottom. The dice
 * actions depend on the start-page payload, and the dice dialog submits either one automation
 * request or manual bets spaced 30 seconds apart before reloading.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    /// <summary>
    /// Uid of the account the shown game state belongs to; 0 when nobody is signed in.
    /// </summary>
    long _gameAccountUid;
    bool _roomBusy, _dropBusy, _tableOpen, _routing;
    bool _lobbyRefreshing;
    int _lobbyRefreshGeneration;
    bool _prefillLucky;
    string? _luckyVisitCount;
    JsonElement _lastLuckyResult;
    long _luckyResultOwner;
    CommunityChatMessage? _roomReply;
    int _roomGeneration, _dropGeneration;
    long _dropExpires, _lastDropRead;
    DateTime _lastRoomRefresh, _leaderboardRefresh, _slowLobbyRefresh, _lastRoomIdentitySnapshot;
    /// <summary>
    /// Highest message id received from room snapshots; MergeRoom only moves it forward.
    /// </summary>
    long _roomCursor;
    (string Kind, long Round)? _chatSubscription;
    JsonElement _leaderboards;
    bool _fixtureMode, _fixtureHoldSettlement;
    long _rewardOwner;
    ScratchView? _scratchView;
    long _scratchOwner;
    Border? _settlementOverlay;
    DispatcherTimer? _settlementTimer;
    GameSignupSession? _signupSession;
    CancellationTokenSource? _signupLifetime;
    int _signupNavigation;
    bool _signupObservedActive;
    TexasSession? _texas;
    long _texasOwner, _texasObserved, _texasGeneration;
    JsonElement _texasBoards;
    DateTime _texasBoardTime, _lastTexasEmote;
    bool _texasEmoteBusy;
    long _round;
    bool _userActionPending;
    int _gameNavigation;
    bool _busy, _settingTables, _initialized;
    JsonElement _root;

    /// <summary>
    /// Records the starting account and session as the baseline that later changes are compared
    /// against. The handler is detached on Unloaded so the view model does not keep calling into a
    /// discarded view.
    /// </summary>
    void InitializeGameAccount()
    {
        if (Main is null) return;
        _gameAccountUid = Main.IsAuthenticated ? Main.Profile?.Uid ?? 0 : 0;
        _gameAccountCookie = Main.Portal.SessionIdentity;
        Main.PropertyChanged += GameAccountChanged;
        Unloaded += (_, _) =>
        {
            if (Main is not null) Main.PropertyChanged -= GameAccountChanged;
        };
    }
    /// <summary>
    /// Ignores all other properties, and also ignores updates where both the uid and the session
    /// identity are unchanged. A change of either drops the signup route, Texas session and queues,
    /// lobby payload, leaderboards, settlement overlay and detail panels. It then shows the lobby
    /// again and resets the chat room, so nothing from the previous account is left on screen or in
    /// flight.
    /// </summary>
    void GameAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(MainViewModel.Profile)
            or nameof(MainViewModel.IsAuthenticated))) return;
        long uid = Main?.IsAuthenticated == true ? Main.Profile?.Uid ?? 0 : 0;
        string cookie = Main?.Portal.SessionIdentity ?? "";
        if (uid == _gameAccountUid && cookie == _gameAccountCookie) return;
        ClearSignupRoute();
        // Bumping the navigation counter lets work started under the old account tell that it has
        // been superseded.
        _gameNavigation++;
        _gameAccountUid = uid;
        _gameAccountCookie = cookie;
        _texasGeneration++;
        _texasSettlementQueue.Clear();
        _texasQueuedIds.Clear();
        _texas = null;
        _texasOwner = 0;
        _texasObserved = 0;
        _texasBoards = default;
        _texasBoardTime = default;
        // Invalidate the old account's refresh and discard its stale start-page payload.
        _lobbyRefreshGeneration++;
        _lobbyRefreshing = false;
        _prefillLucky = false;
        _luckyVisitCount = null;
        _root = default;
        _lobby.Clear();
        _lobbyErrors.Clear();
        _leaderboards = default;
        _slowLobbyRefresh = default;
        _leaderboardRefresh = default;
        _round = 0;
        _tableOpen = false;
        _shownSettlements.Clear();
        _settlementTimer?.Stop();
        if (_settlementOverlay is not null) Surface.Children.Remove(_settlementOverlay);
        _settlementOverlay = null;
        DetailBody.Children.Clear();
        Actions.Children.Clear();
        LobbyHeader.Visibility = Channels.Visibility = Visibility.Visible;
        GameDetail.Visibility = ActionDock.Visibility = Visibility.Collapsed;
        BuildLobby();
        ResetChatRoom();
    }

    /// <summary>
    /// Opens a modal room view. Kind and round are copied at open, so everything the dialog sends,
    /// loads and subscribes to targets that room even if the screen navigates elsewhere meanwhile.
    /// </summary>
    async void AdvancedGameChat_Click(object sender, RoutedEventArgs e)
    {
        if (Main?.IsAuthenticated != true) return;
        string kind = _kind;
        long round = _round;
        var dialog = new FormDialog(this, $"{GameTitle.Text} · 房间 #{round}", 640);
        var messages = new ObservableCollection<CommunityChatMessage>();
        var timeline = dialog.MultiChoice("房间消息（选中一条可引用回复）", messages, nameof(CommunityChatMessage.Text));
        var draft = dialog.Field("消息", "", true);
        draft.MaxLength = 240;
        var subscribed = dialog.Check("订阅这个游戏房间的消息", false);
        bool busy = false, sending = false, subscriptionChanged = false;
        subscribed.Checked += (_, _) => subscriptionChanged = true;
        subscribed.Unchecked += (_, _) => subscriptionChanged = true;
        CancellationTokenSource cancel = new();
        try
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            string lastText = "", requestKey = "";
            long lastReply = 0;
            var send = new Button
            {
                Content = "发送消息",
                Margin = new Thickness(0, 12, 0, 0)
            };
            dialog.AddElement(send);
            send.Click += (_, _) =>
            {
                // Only one message can be sent per dialog; the button stays disabled afterwards
                // and the draft is cleared at once.
                if (sending) return;
                string text = draft.Text.Trim();
                if (text.Length == 0) return;
                sending = true;
                send.IsEnabled = false;
                draft.Clear();
                // The message goes to this game room; the subscription is saved by the submit
                // button.
                Main.QueueChatMessage(text, null, new GameChatRoute(kind, round, true));
            };
            dialog.Submit.Content = "保存订阅并关闭";
            // When the checkbox was toggled during this dialog and differs from the stored
            // subscription, the server is told first and the stored subscription then records it,
            // so SyncChatSubscriptionAsync on close compares against what the server holds. Saving
            // with nothing changed asks the server nothing.
            dialog.OnSubmit(async () =>
            {
                if (subscriptionChanged && !Equals(_chatSubscription,
                    subscribed.IsChecked == true ? (kind, round) : null))
                {
                    await Portal.SetGameChatSubscriptionAsync(kind, round, subscribed.IsChecked == true, cancel.Token);
                    _chatSubscription = subscribed.IsChecked == true ? (kind, round) : null;
                }
            });
            timer.Tick += async (_, _) =>
            {
                // Keep rebinding the helper to this immutable generation; binding
                // once to the ambient state allows a delayed dialog tick to ask a
                // replacement/different room for this generation's message.
                void Merge(CommunityChatSnapshot loaded) => WithChatGeneration(kind, round, requestKey,
                    cancel, () => FillDialogRoom(messages, requestKey, loaded));
                async Task Load(CancellationToken cancellation) =>
                    Merge(await Portal.GameChatSnapshotAsync(kind, round, cancellation));
                // Polls once a second; the busy flag skips a tick while the previous load is still
                // running.
                try { if (!busy) { busy = true; await Load(cancel.Token); } }
                catch (OperationCanceledException) { }
                catch (Exception x) when (sending) { dialog.Close(); WithChatGeneration(kind, round, requestKey, cancel, () => FeedbackDialog.ShowFailure(this, "房间消息载入失败", $"房间消息没有载入：{HumanizeNetworkMessage(x.Message)}")); }
                catch (Exception x) { draft.Text = x.Message + " 房间不会自动重试。关闭并重新打开后再发送。"; draft.IsReadOnly = true; send.IsEnabled = false; sending = false; } finally { busy = false; }
                if (messages.Count > 0 && (!lastReply.Equals(messages.Last().ReplyId) || !lastText.Equals(draft.Text))) { lastReply = messages.Last().ReplyId; lastText = draft.Text; }
            };
            dialog.Loaded += async (_, _) => { timer.Start(); await RefreshDialogMessages(kind, round, messages, requestKey, cancel.Token); };
            // Closing stops polling, cancels any in-flight load, and reconciles the server
            // subscription with what is now visible.
            dialog.Closed += (_, _) => { timer.Stop(); cancel.Cancel(); _ = SyncChatSubscriptionAsync(); ScrollRoomLatest(); };
            dialog.ShowDialog();
            await Task.CompletedTask;
        }
        finally { cancel.Dispose(); }
    }
    /// <summary>
    /// Runs one step of a room dialog for the generation the dialog opened with (its room, request
    /// key and cancellation, all captured at open); nothing of the view's current room is read, so a
    /// late tick acts for its own dialog only. It runs even after the dialog closed, as the load
    /// failure shown after closing needs.
    /// </summary>
    static void WithChatGeneration(string kind, long round, string requestKey, CancellationTokenSource cancel, Action action) => action();
    /// <summary>
    /// Adds the snapshot's messages the dialog does not show yet, in id order after the shown ones,
    /// and keeps the latest 80. requestKey is the dialog's generation key; the merge does not read it.
    /// </summary>
    static void FillDialogRoom(ObservableCollection<CommunityChatMessage> messages, string requestKey, CommunityChatSnapshot loaded)
    {
        var known = messages.Select(message => message.Id).ToHashSet();
        foreach (var message in loaded.Messages.OrderBy(message => message.Id))
            if (known.Add(message.Id)) messages.Add(message);
        while (messages.Count > 80) messages.RemoveAt(0);
    }
    /// <summary>
    /// The dialog's first read of its room. A failure is left to the dialog's next tick, which
    /// shows it in the draft.
    /// </summary>
    async Task RefreshDialogMessages(string kind, long round, ObservableCollection<CommunityChatMessage> messages, string requestKey, CancellationToken token)
    {
        try { FillDialogRoom(messages, requestKey, await Portal.GameChatSnapshotAsync(kind, round, token)); }
        catch (Exception) { }
    }
    /// <summary>
    /// A transport failure's message in the member's words: time-outs and failed connections get one
    /// Chinese line each; the portal's own messages pass unchanged.
    /// </summary>
    static string HumanizeNetworkMessage(string message) =>
        message.Contains("timed out", StringComparison.OrdinalIgnoreCase) || message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ? "网络请求超时，请稍后再试。"
        : message.Contains("connection", StringComparison.OrdinalIgnoreCase) || message.Contains("host", StringComparison.OrdinalIgnoreCase) ? "网络连接失败，请检查网络后再试。"
        : message;
    string RoomKind => _kind;
    /// <summary>
    /// Round 0 means the game-wide channel; a table's round is used only while the lobby channels
    /// are hidden and a table is open.
    /// </summary>
    long RoomRound => Channels.IsVisible || !_tableOpen ? 0 : _round;
    void GameChat_Click(object sender, RoutedEventArgs e) { }

    void CollapseGameChat(object sender, RoutedEventArgs e)
    {
        _roomCollapsed = !_roomCollapsed;
        LocalPreferences.Save("games.chatCollapsed", _roomCollapsed);
        SetChatHeight();
    }
    /// <summary>
    /// The collapsed 152-pixel dock shows only the short preview; the expanded 284-pixel dock shows
    /// the timeline, composer, subtitle and refresh button.
    /// </summary>
    void SetChatHeight()
    {
        ChatDock.Height = _roomCollapsed ? 152 : 284;
        ChatPreview.Visibility = _roomCollapsed ? Visibility.Visible : Visibility.Collapsed;
        ChatTimeline.Visibility = ChatComposer.Visibility = ChatSubtitle.Visibility = ChatRefresh.Visibility = _roomCollapsed ? Visibility.Collapsed : Visibility.Visible;
        ChatCollapse.Content = _roomCollapsed ? "⌃" : "⌄";
        ChatCollapse.ToolTip = _roomCollapsed ? "展开聊天" : "收窄聊天";
    }
    async void RefreshRoom_Click(object sender, RoutedEventArgs e)
    {
        // Clears the last refresh time, the same reset ResetChatRoom applies, before refreshing.
        _lastRoomRefresh = default;
        await RefreshChatDockAsync();
    }
    void RoomReplyChanged(object sender, SelectionChangedEventArgs e)
    {
        // Treat a message selection as a reply target; no modal or empty panel.
        if (RoomMessages.SelectedItem is CommunityChatMessage message) SelectRoomReply(message);
    }
    void ReplyBubble_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CommunityChatMessage message)
            SelectRoomReply(message);
    }
    /// <summary>
    /// Negative ids belong to messages still queued locally, so clicking one retries sending it
    /// instead of making it a reply target.
    /// </summary>
    void SelectRoomReply(CommunityChatMessage message)
    {
        if (message.Id < 0)
        {
            Main?.RetryChatMessage(message);
            return;
        }
        _roomReply = message;
        ChatReplyText.Text = $"回复 @{message.Nickname}：{message.Text.Replace('\n', ' ')}";
        ChatReply.Visibility = Visibility.Visible;
        RoomDraft.Focus();
    }
    void CancelRoomReply(object sender, RoutedEventArgs e)
    {
        _roomReply = null;
        RoomMessages.UnselectAll();
        ChatReply.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Holding Enter does not send repeatedly, because auto-repeat key events are marked handled
    /// but ignored.
    /// </summary>
    void RoomDraft_KeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is left to the multiline editor as a newline; Enter sends.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        if (!e.IsRepeat) SendRoomMessage(sender, e);
    }
    void UpdateRoomPreview()
    {
        // The preview lists the last three messages with line breaks flattened to spaces so each
        // takes one line.
        ChatEmpty.Visibility = _roomMessages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ChatPreviewText.Text = _roomMessages.Count == 0 ? "暂无消息\n\n"
            : string.Join("\n", _roomMessages.TakeLast(3).Select(m => $"{m.Nickname}：{m.Text.Replace('\n', ' ')}"));
    }
    /// <summary>
    /// Starts an empty room for the current kind and round. The generation is bumped and the cursor
    /// reset so results tagged with the previous room can be told apart. The view again follows the
    /// latest message, and any reply target is cleared.
    /// </summary>
    void ResetChatRoom()
    {
        _roomMessages.Clear();
        _followRoomLatest = true;
        _lastRoomIdentitySnapshot = default;
        _roomIdentity = $"{RoomKind}:{RoomRound}";
        _roomGeneration++;
        _roomCursor = 0;
        RoomDraft.Clear();
        _lastRoomRefresh = default;
        _roomRequest = "";
        CancelRoomReply(this, new RoutedEventArgs());
        ChatNotice.Text = "";
        UpdateRoomPreview();
        RoomMessages.ItemsSource = _roomMessages;
        ChatRoomTitle.Text = Title(RoomKind) + " · " + (RoomRound > 0 ? $"牌桌 #{RoomRound}" : "游戏频道");
    }
    void InitializeRoomScrolling()
    {
        // A scroll with no change in content height came from the user. Ending within 80 pixels of
        // the bottom keeps auto-follow on, while scrolling further up turns it off.
        RoomMessages.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            if (e.ExtentHeightChange == 0 && e.OriginalSource is ScrollViewer viewer)
                _followRoomLatest = viewer.ScrollableHeight - viewer.VerticalOffset < 80;
        }));
    }
    /// <summary>
    /// Pulls this room's messages from the main view model's chat list; fixture mode keeps the
    /// room's own data.
    /// </summary>
    void SyncRoomTimeline()
    {
        if (Main is null || _fixtureMode) return;
        MergeRoomRecords(Main.ChatMessages.Where(m => m.RoomType == "game" && m.GameKind == RoomKind && m.RoundId == RoomRound));
    }
    /// <summary>
    /// A message with a known id replaces the stored record when it differs. A new message is
    /// inserted before the first entry that has a larger id or a non-positive id, and a new pending
    /// local message (non-positive id) is added at the end, so pending local messages stay at the
    /// end. Example: ids [3, 7, -1] plus 5 gives [3, 5, 7, -1]; plus 9 gives [3, 7, 9, -1]; plus -2
    /// gives [3, 7, -1, -2].
    /// </summary>
    void MergeRoomRecords(IEnumerable<CommunityChatMessage> messages)
    {
        foreach (var message in messages.ToArray())
        {
            var existing = _roomMessages.FirstOrDefault(m => m.Id == message.Id);
            if (existing is not null)
            { if (existing != message) _roomMessages[_roomMessages.IndexOf(existing)] = message; continue; }
            int index = message.Id > 0 ? 0 : _roomMessages.Count;
            while (index < _roomMessages.Count
                   && _roomMessages[index].Id > 0 && _roomMessages[index].Id < message.Id) index++;
            _roomMessages.Insert(index, message);
        }
        // Drops pending local messages that the main view model no longer holds, since those were
        // either confirmed under a real id or discarded.
        var main = Main;
        if (main is not null)
            foreach (var message in _roomMessages.Where(m => m.Id < 0
                        && !main.ChatMessages.Any(c => c.Id == m.Id)).ToArray())
                _roomMessages.Remove(message);
        while (_roomMessages.Count > 80) _roomMessages.RemoveAt(0);
        // Regrouping replaces only the entries that changed, so the list sees item replacements
        // rather than a full reset.
        var bounded = ChatGrouping.Apply(_roomMessages.ToArray());
        for (int index = 0; index < bounded.Length; index++)
            if (_roomMessages[index] != bounded[index]) _roomMessages[index] = bounded[index];
        UpdateRoomPreview();
        if (_followRoomLatest && ChatDock.IsVisible) ScrollRoomLatest();
    }
    /// <summary>
    /// Telegram-sourced messages are kept out of the shared chat list but still merged into this
    /// room's own list. Fixture mode skips the shared list entirely.
    /// </summary>
    void MergeRoom(CommunityChatSnapshot snapshot, bool updateCursor = true)
    {
        if (updateCursor) _roomCursor = Math.Max(_roomCursor, snapshot.LastMessageId);
        if (!_fixtureMode && Main is not null)
        {
            Main.MergeChat(snapshot with { Messages = snapshot.Messages.Where(m => !m.Source.Equals("telegram", StringComparison.OrdinalIgnoreCase)).ToArray() });
            SyncRoomTimeline();
        }
        MergeRoomRecords(snapshot.Messages);
    }
    void SendRoomMessage(object sender, RoutedEventArgs e)
    {
        if (Main?.IsAuthenticated != true || string.IsNullOrWhiteSpace(RoomDraft.Text)) return;
        string text = RoomDraft.Text.Trim();
        // The reply target is taken before CancelRoomReply clears it.
        var reply = _roomReply;
        RoomDraft.Clear();
        CancelRoomReply(this, new RoutedEventArgs());
        Main.QueueChatMessage(text, reply, new GameChatRoute(RoomKind, RoomRound, true));
        _followRoomLatest = true;
        SyncRoomTimeline();
        ScrollRoomLatest();
        RoomDraft.Focus();
    }
    /// <summary>
    /// Posted at Loaded priority so the scroll runs after the list has laid out newly added items.
    /// </summary>
    void ScrollRoomLatest() => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
    {
        if (_followRoomLatest && _roomMessages.Count > 0) RoomMessages.ScrollIntoView(_roomMessages[^1]);
    });
    /// <summary>
    /// Makes the server subscription match the room shown while the view and dock are visible, or
    /// removes it otherwise. The zero-timeout gate makes an overlapping call return at once instead
    /// of queueing. The old room is unsubscribed and cleared before the new one is subscribed, so a
    /// failure between the two calls leaves no subscription recorded. Failures are shown in the
    /// chat notice.
    /// </summary>
    async Task SyncChatSubscriptionAsync()
    {
        if (_fixtureMode) return;
        if (!await _subscriptionGate.WaitAsync(0)) return;
        try
        {
        if (Main?.IsAuthenticated != true)
        {
            _chatSubscription = null;
            return;
        }
        var desired = IsVisible && ChatDock.IsVisible ? ((string, long)?)(RoomKind, RoomRound) : null;
        if (_chatSubscription == desired) return;
        if (_chatSubscription is (var previousKind, var previousRound))
        {
            await Portal.SetGameChatSubscriptionAsync(previousKind, previousRound, false);
            _chatSubscription = null;
        }
        if (desired is (var nextKind, var nextRound))
        {
            await Portal.SetGameChatSubscriptionAsync(nextKind, nextRound, true);
            _chatSubscription = (nextKind, nextRound);
        }
        }
        catch (OperationCanceledException) { }
        catch (Exception x) { ChatNotice.Text = "房间订阅同步失败：" + x.Message; }
        finally { _subscriptionGate.Release(); }
    }
    /// <summary>
    /// Manual betting is offered only when the current round accepts bets and a site cookie is
    /// configured. While automation is running, paused or in error, pause or resume and stop
    /// replace the start button. Sample count and missing streaks for the four outcomes are
    /// appended to the status line.
    /// </summary>
    void RenderDiceActions(JsonElement root)
    {
        var round = JsonData.Get(root, "currentRound"); var cookie = JsonData.Get(root, "cookie"); var auto = JsonData.Get(root, "autoBet");
        if (JsonData.Flag(round, "canBet") && JsonData.Flag(cookie, "configured")) AddAction("下注", () => DiceDialogAsync(false));
        string status = JsonData.Text(auto, "status", "");
        if (status is not ("RUNNING" or "PAUSED" or "ERROR")) AddAction("自动下注", () => DiceDialogAsync(true));
        else
        {
            if (status == "RUNNING") AddAction("暂停自动下注", () => DiceControlAsync("pause"));
            else AddAction("继续自动下注", () => DiceControlAsync("resume"));
            AddAction("停止自动下注", () => DiceControlAsync("stop"));
        }
        var stats = JsonData.Get(root, "statistics"); var missing = JsonData.Get(stats, "missingStreaks");
        Status.Text += $" · 样本 {JsonData.Number(stats, "historyCount", 0)} · 连续未出：" + string.Join(" / ", new[]{"小","大","豹子","顺子"}.Select(k => k + " " + JsonData.Number(missing, k, 0)));
    }
    /// <summary>
    /// Pause, resume and stop send no bets, zero rounds and no pause outcomes, then reload the page
    /// state.
    /// </summary>
    async Task DiceControlAsync(string action)
    {
        await Portal.DiceAutomationAsync(action, [], 0, [], _lifetime.Token);
        await LoadAsync();
    }
    /// <summary>
    /// Fields are prefilled from saved preferences, and they are saved again only after a
    /// submission completes without throwing. Closing the dialog cancels the linked token and so
    /// aborts any pending delay or request.
    /// </summary>
    Task DiceDialogAsync(bool automation, bool compact = false)
    {
        var dialog = new FormDialog(this, automation ? "设置自动下注" : "论坛骰子下注", 540);
        dialog.Text("将使用站点 Cookie 在论坛真实回帖。金额为站点魔力，多选按每项 30 秒间隔提交。");
        var fields = new List<(string Kind, CheckBox Selected, TextBox Amount, CheckBox? Pause)>();
        foreach (var kind in new[] { "小", "大", "豹子", "顺子" })
        {
            var selected = dialog.Check("选择 " + kind, LocalPreferences.Read("dice.selected." + kind, false));
            var amount = dialog.Field(kind + " · 每轮魔力", LocalPreferences.Read("dice.amount." + kind, "100"));
            var pause = automation ? dialog.Check("出现 " + kind + " 后暂停", LocalPreferences.Read("dice.pause." + kind, false)) : null;
            fields.Add((kind, selected, amount, pause));
        }
        var rounds = automation ? dialog.Field("总轮数（0 表示持续运行）", LocalPreferences.Read("dice.rounds", "5")) : null;
        CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            dialog.Closing += (_, _) => cancellation.Cancel();
            var requests = new Dictionary<string, string>();
            // Codes already placed in this dialog are skipped if Submit is pressed again after a
            // partial failure, so a retry does not bet the same outcome twice.
            var submitted = new HashSet<string>();
            // The submission validates, saves the choices, then starts the automation or places
            // the bets 30 seconds apart, and reloads the page.
            dialog.OnSubmit(new DiceSubmission { view = this, dialog = dialog, fields = fields, automation = automation, rounds = rounds!, cancellation = cancellation, requests = requests, submitted = submitted }.SubmitQueueAsync);
            dialog.ShowDialog();
            return Task.CompletedTask;
        }
        finally { cancellation.Dispose(); }
    }

}
