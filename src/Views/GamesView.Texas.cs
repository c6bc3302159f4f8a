/*
 * Drives the hold'em part of the games view. SubmitTexasAsync sends create, join and table moves
 * through the _texas session, then RenderTexas rebuilds the action dock and detail body from the
 * returned snapshot. RenderTexas also compares the round it saw last with the new one and queues
 * that round's history entry for ShowTexasSettlement. ShowTexasSettlement shows one modal overlay
 * at a time and chains to the next queued entry when the overlay closes. TexasHistory, TexasBoard
 * and AddTexasEmotes build the cards for past rounds, the leaderboard and cloud lines. Their
 * buttons call back into RenderTexas or ShowTexasSettlement, so all of them share _root,
 * _texasOwner and the overlay fields.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    /// <summary>
    /// Null until the DataContext is a MainViewModel; Portal below uses the null-forgiving
    /// operator, so it may only be read once the view is bound.
    /// </summary>
    private MainViewModel? Main => DataContext as MainViewModel;
    private PortalClient Portal => Main!.Portal;
    private string _gameAccountCookie = "";
    private readonly ObservableCollection<CommunityChatMessage> _roomMessages = [];
    private string _roomIdentity = "";
    private string _roomRequest = "";
    /// <summary>
    /// Read once at construction, with false as the default when nothing is stored.
    /// </summary>
    private bool _roomCollapsed = LocalPreferences.Read("games.chatCollapsed", false);
    private bool _followRoomLatest = true;
    /// <summary>
    /// One slot, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionGate = new(1, 1);
    private string _diceBatchIdentity = "";
    private readonly Dictionary<string, string> _diceRequestKeys = [];
    private readonly HashSet<string> _diceCompleted = [];
    private readonly GameDropQueue _dropQueue = new();
    private readonly DispatcherTimer _dropPoll = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Border _dropToast = new()
    {
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Width = 320,
        Margin = new Thickness(20),
        Padding = new Thickness(20),
        CornerRadius = new CornerRadius(20),
        Background = GameUi.Color("#F5091C2A"),
        BorderBrush = GameUi.Gold,
        BorderThickness = new Thickness(1)
    };
    private readonly DispatcherTimer _dropClose = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly Dictionary<string, JsonElement> _lobby = [];
    private readonly Dictionary<string, string> _lobbyErrors = [];
    /// <summary>
    /// Starts as GameKinds and is replaced in the constructor by the normalized stored order.
    /// </summary>
    private string[] _lobbyOrder = GameKinds;
    private string _kind = "zhajinhua";
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly GameLobbyPanel _lobbyPanel = new();
    private readonly GameRequestKeys _requestKeys = new();
    /// <summary>
    /// Keys have the form "texas:{owner}:{round}" and are added whenever an overlay opens, so the
    /// automatic queue never shows the same round twice; history clicks bypass this check.
    /// </summary>
    private readonly HashSet<string> _shownSettlements = [];
    private string _texasBoardError = "";
    /// <summary>
    /// Holds cloned history entries that wait for the overlay to be free; _texasQueuedIds keeps any
    /// key from being enqueued more than once.
    /// </summary>
    private readonly Queue<JsonElement> _texasSettlementQueue = new();
    private readonly HashSet<string> _texasQueuedIds = [];
    /// <summary>
    /// Its token is passed to leaderboard requests.
    /// </summary>
    private CancellationTokenSource _lifetime = new();

    public GamesView()
    {
        InitializeComponent();
        // The appearance handler is attached on every Loaded and detached on the matching
        // Unloaded, so it runs only while the view is in the tree.
        Loaded += delegate { AppAppearance.Changed += RefreshGameAppearance; };
        Unloaded += delegate { AppAppearance.Changed -= RefreshGameAppearance; };
        InitializeRoomScrolling();
        // The stored order is normalized before BuildLobby uses it, whatever the preference holds.
        var stored = LocalPreferences.Read("games.lobbyOrder", GameKinds);
        _lobbyOrder = GameMenuOrder.Normalize(stored);
        BuildLobby();
    }

    /// <summary>
    /// Picks one redraw: scratch when the lobby is hidden, the lobby when it is visible, otherwise
    /// the last game snapshot if one is stored.
    /// </summary>
    private void RefreshGameAppearance()
    {
        if (_kind == "scratch" && !Channels.IsVisible)
        {
            ShowScratch(null);
            return;
        }

        if (Channels.IsVisible)
        {
            BuildLobby();
            return;
        }

        if (_root.ValueKind == JsonValueKind.Object)
            Render(_root);
    }

    private void RenderTexas(JsonElement root)
    {
        // While a signup session is active, snapshots go to RenderSignupTarget and leave _root and
        // the table state untouched.
        if (_signupSession is not null)
        {
            RenderSignupTarget(root);
            return;
        }
        _root = root;
        var game = JsonData.Get(root, "game");
        // Captures the round from the previous render before this one changes it; the settlement
        // check below compares against it.
        long oldRound = _texasObserved;
        long round = _round = JsonData.Number(game, "roundId", 0);
        GameTitle.Visibility = Visibility.Collapsed;
        GameChatButton.Visibility = Visibility.Collapsed;
        Actions.Children.Clear();
        // The dock shows only while a table is open; the amount box is always hidden here.
        ActionDock.Visibility = _tableOpen ? Visibility.Visible : Visibility.Collapsed;
        DockAmount.Visibility = Visibility.Collapsed;
        ActionState.Text = $"{GameDisplay.Phase(JsonData.Text(game, "phaseLabel", JsonData.Text(game, "phase")))} · 小盲 {JsonData.Number(game, "smallBlind"):N0} / 大盲 {JsonData.Number(game, "bigBlind"):N0}";
        UpdateCountdown();
        var pending = _texas?.Pending(false);
        // While an operation waits for acknowledgement, the only move offered is to resend that
        // same action and amount, so no new move can be stacked on top of it.
        if (pending is not null)
        {
            AddAction("确认上次操作结果", () => SubmitTexasAsync(pending.Action, pending.Amount));
        }
        else
        {
            foreach (var action in TexasModels.Actions(game))
            {
                AddAction(action.Label, () => SubmitTexasAsync(action.Key, action.Amount));
            }
        }
        // Stops rebuilding while the user types in the detail area. This also skips the status
        // text, the settlement queueing and the _texasObserved update below, so the next full
        // render compares against the older round.
        if (DetailBody.IsKeyboardFocusWithin)
            return;
        DetailBody.Children.Clear();
        if (_tableOpen)
        {
            DetailBody.Children.Add(GameUi.Text($"牌桌 #{round} · {ActionState.Text}", 20, GameUi.Gold, true));
            // The stored scale is clamped, so 2.5 becomes 2.0 and 0.5 becomes 0.7. The slider
            // snaps to 0.05 steps, saves each change and resizes the felt in place.
            double scale = Math.Clamp(LocalPreferences.Read("games.seatScale", 1.0), 0.7, 2.0);
            var felt = new GameFeltView("texas", game, scale, Main?.UserAvatar, Portal.ResolveAvatarUrl, Main?.Profile?.DisplayName ?? "");
            var slider = new Slider { Minimum = 0.7, Maximum = 2.0, Value = scale, TickFrequency = 0.05, IsSnapToTickEnabled = true, Width = 170 };
            slider.ValueChanged += delegate
            {
                LocalPreferences.Save("games.seatScale", slider.Value);
                felt.SeatScale = slider.Value;
            };
            DetailBody.Children.Add(GameUi.Row(GameUi.Text("座位大小 70%–200%", 12, GameUi.Muted), slider));
            DetailBody.Children.Add(felt);
            // Players whose Folded flag is set are listed in the fold area, each with their card
            // faces.
            var folded = GameSeats.Players(game, false, "texas", Main?.Profile?.DisplayName ?? "").Where(p => p.Folded).ToArray();
            var foldedPanel = GameUi.Stack(GameUi.Text("小孩桌 · 弃牌区", 18, GameUi.Cyan, true));
            if (folded.Length == 0)
                foldedPanel.Children.Add(GameUi.Text("暂无弃牌玩家", 13, GameUi.Muted));
            foreach (var player in folded)
            {
                var cards = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var card in player.Cards)
                {
                    cards.Children.Add(new Border { Width = 30, Height = 43, CornerRadius = new CornerRadius(4), Margin = new Thickness(2), Background = GameUi.Color(card.Background), Child = new TextBlock { Text = card.Label, Foreground = GameUi.Color(card.Foreground), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center } });
                }
                foldedPanel.Children.Add(GameUi.Card(GameUi.Row(new UserAvatar { Width = 32, Height = 32, DisplayName = player.Name, Source = player.Self ? Main?.UserAvatar : null, Url = Portal.ResolveAvatarUrl(player.Avatar) ?? "" }, GameUi.Stack(GameUi.Text(player.Name + " · " + player.State, 13), cards)), "#284353", 10));
            }
            DetailBody.Children.Add(GameUi.Card(foldedPanel, "#284353", 18));
            AddTexasEmotes(game);
            DetailBody.Children.Add(TexasHistory(game));
            DetailBody.Children.Add(TexasBoard());
            DetailBody.Children.Add(GameUi.Card(GameUi.Stack(GameUi.Text("玩法规则", 18, GameUi.Cyan, true), GameUi.Text(JsonData.Text(game, "rulesText"), 13)), "#284353", 18));
        }
        else
        {
            DetailBody.Children.Add(GameVisuals.Banner("texas", "德州扑克 / Texas"));
            var current = GameUi.Stack(GameUi.Text("当前牌局", 20, GameUi.Cyan, true));
            // Lobby mode lists the current tables; the quick-create row appears only when there
            // are none.
            var tables = GameLobby.Tables(game);
            foreach (var table in tables)
                current.Children.Add(TablePreview("texas", table, false));
            if (tables.Length == 0)
            {
                var limits = JsonData.Get(game, "limits");
                // Falls back to 100 and 10000 when the snapshot has no limits.
                long min = JsonData.Number(limits, "minAmount", 100), max = JsonData.Number(limits, "maxAmount", 10000);
                var amount = GameUi.Amount(LocalPreferences.Read("game.amount.texas", min.ToString()), value => LocalPreferences.Save("game.amount.texas", value));
                // The range check is inclusive. With 100–10000, "100" submits and "50" or "abc"
                // throws inside RunAsync.
                var create = GameUi.Button("⊕ 快捷创建", () => RunAsync(() => long.TryParse(amount.Text, out var value) && value >= min && value <= max ? SubmitTexasAsync("create", value) : throw new InvalidOperationException("买入金额超出范围。"), true), true, true, true);
                current.Children.Add(GameUi.Text($"买入 {min:N0}–{max:N0} 银元；开局扣款", 12, GameUi.Muted));
                current.Children.Add(GameVisuals.QuickRow(amount, create));
            }
            if (pending is not null)
                current.Children.Add(GameUi.Button("确认上次操作结果", () => RunAsync(() => SubmitTexasAsync(pending.Action, pending.Amount), true), true, true));
            current.Children.Add(GameUi.Text(JsonData.Text(game, "rulesText"), 13, GameUi.Muted));
            DetailBody.Children.Add(GameUi.Columns(GameUi.Card(current, "#284353", 18), GameUi.Stack(TexasHistory(game), TexasBoard())));
        }
        Status.Text = JsonData.Text(JsonData.Get(root, "result"), "message", "德州状态已同步");
        // Settlement detection: if round 41 was observed and history now holds an entry whose id
        // (or roundId) is 41, that entry is queued once. Clone keeps it valid after the snapshot's
        // document is released.
        if (oldRound > 0 && _tableOpen)
        {
            var oldEntry = JsonData.Array(game, "history").FirstOrDefault(item => JsonData.Number(item, "id", JsonData.Number(item, "roundId")) == oldRound);
            string oldKey = $"texas:{_texasOwner}:{oldRound}";
            if (oldEntry.ValueKind == JsonValueKind.Object && !_shownSettlements.Contains(oldKey) && _texasQueuedIds.Add(oldKey))
                _texasSettlementQueue.Enqueue(oldEntry.Clone());
        }
        // Entries already shown are discarded, and at most one overlay opens per render.
        if (_tableOpen && _settlementOverlay is null)
        {
            while (_texasSettlementQueue.Count > 0)
            {
                var next = _texasSettlementQueue.Dequeue();
                string nextKey = $"texas:{_texasOwner}:{JsonData.Number(next, "id", JsonData.Number(next, "roundId"))}";
                if (!_shownSettlements.Contains(nextKey))
                {
                    ShowTexasSettlement(next);
                    break;
                }
            }
        }
        // A zero or missing roundId does not overwrite the last round seen.
        if (round > 0)
            _texasObserved = round;
    }

    /// <summary>
    /// Lists at most the ten newest entries as clickable cards. A click opens the overlay directly,
    /// so an already-shown round can be viewed again.
    /// </summary>
    private Border TexasHistory(JsonElement game)
    {
        var panel = GameUi.Stack(GameUi.Text("最近牌局", 20, GameUi.Cyan, true));
        var rounds = JsonData.Array(game, "history");
        if (rounds.Length == 0)
            panel.Children.Add(GameUi.Text("暂无已结算牌局", 13, GameUi.Muted));
        foreach (var entry in rounds.Take(10))
        {
            var item = GameUi.Button(JsonData.Text(entry, "title", "德州结算"), () =>
            {
                ShowTexasSettlement(entry);
                return Task.CompletedTask;
            }, false, true);
            item.Content = GameUi.Stack(GameUi.Text(JsonData.Text(entry, "title", "德州结算"), 14, GameUi.Gold, true), GameUi.Text(JsonData.Text(entry, "summary"), 12, GameUi.Muted));
            // NaN lets the button grow to fit the two-line content set above.
            item.Height = double.NaN;
            panel.Children.Add(item);
        }
        return GameUi.Card(panel, "#284353", 18);
    }

    /// <summary>
    /// Returns if an overlay is already open, and the entry passed in is then not shown.
    /// </summary>
    private void ShowTexasSettlement(JsonElement entry)
    {
        if (_settlementOverlay is not null)
            return;
        var result = TexasModels.History(entry);
        // The round is marked as shown as soon as the overlay opens, before the user closes it.
        _shownSettlements.Add($"texas:{_texasOwner}:{result.Round}");
        // The scroll area takes half the view height, held between 160 and 440: 600 gives 300,
        // 1200 gives 440, 200 gives 160.
        var settlementPanel = GameUi.Stack(
            GameUi.Text($"🏆 {result.Title}", 24, GameUi.Gold, true),
            GameUi.Text(result.Summary, 20, result.Participated ? GameUi.Gold : GameUi.Muted, true),
            new ScrollViewer
            {
                Content = GameUi.Stack(result.Details.Select(line => GameUi.Text(line, 14)).ToArray()),
                MaxHeight = Math.Max(160, Math.Min(440, ActualHeight * .5)),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
        var confirm = GameUi.Button("确认（6 秒后自动关闭）", () => Task.CompletedTask, true, true);
        settlementPanel.Children.Add(confirm);
        var card = GameUi.Card(settlementPanel, "#E7BD72", 22);
        // The card is the view width minus 40, held between 320 and 620: 1000 gives 620 and 300
        // gives 320.
        card.Width = Math.Min(620, Math.Max(320, ActualWidth - 40));
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        _settlementOverlay = new Border { Background = new SolidColorBrush(Color.FromArgb(145, 0, 0, 0)), Child = card };
        // Spanning three rows at z-index 100 lets the dimmed backdrop cover the whole surface and
        // take the clicks.
        Grid.SetRowSpan(_settlementOverlay, 3);
        Panel.SetZIndex(_settlementOverlay, 100);
        Surface.Children.Add(_settlementOverlay);
        // Starting at 6, the post-decrement test first succeeds on the seventh one-second tick.
        int remaining = 6;
        // Stops and clears the timer before removing the overlay, then opens the next queued
        // entry. The recursive call can run because _settlementOverlay is already null.
        confirm.Click += delegate { var active = _settlementTimer; _settlementTimer = null; active?.Stop(); Surface.Children.Remove(_settlementOverlay); _settlementOverlay = null; if (_texasSettlementQueue.Count > 0) ShowTexasSettlement(_texasSettlementQueue.Dequeue()); };
        _settlementTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The tick keeps its own timer in a local, so it stops the right one even if the field has
        // been reassigned.
        var settlementTimer = _settlementTimer;
        _settlementTimer.Tick += delegate
        {
            if (remaining-- <= 0)
            {
                settlementTimer.Stop();
                Surface.Children.Remove(_settlementOverlay);
                _settlementOverlay = null;
                _settlementTimer = null;
                if (_texasSettlementQueue.Count > 0)
                    ShowTexasSettlement(_texasSettlementQueue.Dequeue());
            }
        };
        _settlementTimer.Start();
    }

    /// <summary>
    /// Uses the Board array when it is non-empty and otherwise Fallback. It draws a header and up
    /// to 20 ranked rows, each numbered from 1.
    /// </summary>
    private Border TexasBoard()
    {
        var panel = GameUi.Stack(
            GameUi.Text("德州扑克排行榜", 20, GameUi.Gold, true),
            GameUi.Text("按北京时间已结算净收益排名", 12, GameUi.Muted));
        var rowsPanel = new StackPanel();
        async Task load(string period)
        {
            if (_texas is null) { _texasBoardError = "进入德州牌局后可查看排行榜。"; }
            else
            {
                var result = await _texas.BoardAsync(period, _lifetime.Token);
                // Any error text is kept in _texasBoardError and shown only when neither array has
                // rows.
                _texasBoardError = string.IsNullOrWhiteSpace(result.Error) ? "" : "排行榜加载失败：" + result.Error;
                rowsPanel.Children.Clear();
                var rows = result.Board.ValueKind == JsonValueKind.Array && result.Board.GetArrayLength() > 0 ? result.Board : result.Fallback;
                if (rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
                {
                    rowsPanel.Children.Add(GameUi.Row(GameUi.Text("排名", 12, GameUi.Cyan), GameUi.Text("玩家", 12, GameUi.Cyan, true, 150), GameUi.Text("净收益", 12, GameUi.Cyan, true)));
                    int rank = 1;
                    foreach (var row in rows.EnumerateArray().Take(20))
                    {
                        rowsPanel.Children.Add(GameUi.Row(GameUi.Text(rank++.ToString(), 13, GameUi.Gold, true), GameUi.Text(JsonData.Text(row, "displayName"), 13, null, false, 150), GameUi.Text($"{JsonData.Number(row, "netChips"):N0}"), GameUi.Text($"{JsonData.Number(row, "roundsPlayed"):N0}", 12, GameUi.Muted)));
                    }
                }
                else rowsPanel.Children.Add(GameUi.Text(_texasBoardError.Length > 0 ? _texasBoardError : "今日暂无已结算牌局", 13, GameUi.Muted));
            }
        }
        panel.Children.Add(GameUi.Row(GameUi.Button("今日榜", () => load("today"), false, true), GameUi.Button("总榜", () => load("all"), false, true), GameUi.Button("刷新", () => load("today"), false, true)));
        panel.Children.Add(rowsPanel);
        // Loads today's board without waiting, so the card is returned empty and fills in when the
        // request completes.
        _ = load("today");
        return GameUi.Card(panel, "#284353", 18);
    }

    private void AddTexasEmotes(JsonElement game)
    {
        var panel = GameUi.Stack(GameUi.Text("云端台词", 18, GameUi.Cyan, true));
        var icons = new WrapPanel();
        long uid = _texasOwner;
        // Only a joined player in an active phase may send; "waiting" is not in the list.
        bool participant = JsonData.Flag(JsonData.Get(game, "self"), "joined", false) && new[] { "joining", "preflop", "flop", "turn", "river" }.Contains(JsonData.Text(game, "phase"));
        foreach (var emote in JsonData.Array(game, "emotes"))
        {
            // The owner id is captured at render time. SendTexasEmoteAsync drops a second emote
            // while one is in flight and shows a refusal in Status.
            icons.Children.Add(GameUi.Button(JsonData.Text(emote, "icon") + " " + JsonData.Text(emote, "label"), () => SendTexasEmoteAsync(emote, uid),
                false, participant && !_texasEmoteBusy && DateTime.UtcNow - _lastTexasEmote > TimeSpan.FromSeconds(10)));
        }
        panel.Children.Add(icons);
        if (!participant) panel.Children.Add(GameUi.Text("本局玩家可发送；旁观者不可发送。", 12, GameUi.Muted));
        // Shows the 24 most recent cloud lines, newest first.
        foreach (var line in JsonData.Array(game, "cloudLines").TakeLast(24).Reverse())
            panel.Children.Add(GameUi.Text(JsonData.Text(line, "senderName") + " · " + JsonData.Text(line, "headline") + "\n" + JsonData.Text(line, "line"), 13));
        DetailBody.Children.Add(GameUi.Card(panel, "#284353", 18));
    }
}
