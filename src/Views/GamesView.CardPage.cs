/*
 * Builds the card-game detail area from a JSON game snapshot, choosing between a lobby layout and
 * a live-table layout depending on the shared `_tableOpen` flag. RenderPokerPage rebuilds
 * DetailBody from scratch on each call, using `_kind` and `_round`, and helper methods add the
 * automation, history, leaderboard and cloud-line cards. Stake amounts are stored per game kind in
 * LocalPreferences under "game.amount." plus the kind, and the dock box, the lobby field and the
 * tenhalf join path all share that value. Each action that changes state gets a request key, calls
 * Portal, marks the key complete only after a response arrives, then passes the response to
 * ShowCreatedGame and asks Main to refresh. OpenFixtureAsync reads a local JSON file and renders
 * it through the same Render path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    /// <summary>
    /// The dock header and countdown are refreshed on every call, but the body rebuild is skipped
    /// while keyboard focus is inside DetailBody, so a field the user is editing is not destroyed.
    /// </summary>
    private void RenderPokerPage(JsonElement game)
    {
        var self = JsonData.Get(game, "self");
        ActionDock.Visibility = _tableOpen ? Visibility.Visible : Visibility.Collapsed;
        // The dock amount box appears only for tenhalf, and only while the server offers a start
        // or join action.
        DockAmount.Visibility = _kind == "tenhalf" &&
            GameDisplay.Actions(game).Any(action => action.Key is "start" or "join")
            ? Visibility.Visible : Visibility.Collapsed;
        // The saved text is not written into the box while it has focus, so it does not override
        // typing; DockAmountChanged saves only while the box is focused.
        if (!DockAmount.IsKeyboardFocusWithin)
            DockAmount.Text = LocalPreferences.Read("game.amount." + _kind, "100");
        var identity = GameIdentity.SelfState(game, _kind);
        // The checks run in priority order: my turn, then joined, then an active game being
        // watched, and otherwise the wait-for-a-table text.
        var mine = GameIdentity.Turn(game) ? "现在可以操作" :
            GameIdentity.Joined(self) ? "等待牌桌操作" :
            JsonData.Flag(game, "active", false) ? "观战" : "等待开桌";
        ActionState.Text = $"{identity} · {mine}";
        UpdateCountdown();
        if (DetailBody.IsKeyboardFocusWithin) return;
        DetailBody.Children.Clear();
        if (!_tableOpen)
        {
            var lobby = GameUi.Stack(GameUi.Text("当前牌局", 20, null, true), GameUi
                .Text("报名和观战保持在同一页", 13, GameUi.Muted));
            var existing = GameLobby.Tables(game);
            if (existing.Length == 0) lobby.Children.Add(GameUi.Text("暂时没有开放牌桌。",
                13, GameUi.Muted));
            else foreach (var entry in existing)
                    lobby.Children.Add(TablePreview(_kind, entry));
            var limits = JsonData.Get(game, "limits");
            // Limits fall back from the ante keys to the amount keys, and then to 100 and 10000.
            var min = JsonData.Number(limits, "minAnte", JsonData.Number(limits, "minAmount", 100));
            var max = JsonData.Number(limits, "maxAnte", JsonData.Number(limits, "maxAmount", 10000));
            var saved = LocalPreferences.Read("game.amount." + _kind, min.ToString());
            var field = GameUi.Amount(saved, value => LocalPreferences.Save("game.amount." + _kind, value));
            // When tenhalf cannot be created here, the server's start message is shown instead of
            // a create form.
            if (_kind == "tenhalf" && !GameLobby.CanCreate(_kind, game))
                lobby.Children.Add(GameUi.Text(GameLobby.TenhalfStartMessage(game),
                13, GameUi.Muted));
            // The create form appears only when no game is active and no tables are open; for
            // tenhalf, CanCreate must also allow it.
            if (!JsonData.Flag(game, "active", false) && existing.Length == 0 &&
                (_kind != "tenhalf" || GameLobby.CanCreate(_kind, game)))
            {
                lobby.Children.Add(GameUi.Text("创建一桌", 16, GameUi.Gold, true));
                lobby.Children.Add(GameUi.Text($"允许范围：{min:N0}–{max:N0} 银元", 11, GameUi.Muted));
                var start = GameUi.Button("⊕ 快捷创建", () => RunAsync(async () =>
                {
                    var step = GameLobby.AnteStep(_kind, limits);
                    // The stake must lie inside min..max and sit on the step grid counted from
                    // min. With min 100 and step 50, a stake of 250 passes because 150 % 50 == 0,
                    // while 260 is rejected.
                    if (!long.TryParse(field.Text, out var stake) || stake < min ||
                        stake > max || (stake - min) % step != 0)
                        throw new InvalidOperationException("底注超出允许范围或不符合步长。");
                    await SubmitCardAsync(new GameAction("start", "创建牌桌", stake, false));
                }), true, true, true);
                lobby.Children.Add(GameVisuals.QuickRow(field, start));
            }
            DetailBody.Children.Add(GameVisuals.Banner(_kind, Title(_kind)));
            DetailBody.Children.Add(GameUi.Columns(GameUi.Stack(GameUi.Card(lobby, "#284353"),
                AutomationCard(game, false), AutomationCard(game, true)),
                GameUi.Stack(HistoryCard(game), LeaderboardCard(_kind))));
            return;
        }
        // Live-table layout, used when `_tableOpen` is set.
        var metrics = new UniformGrid { Columns = 4 };
        metrics.Children.Add(GameUi.Metric("牌桌", $"#{_round}", null));
        metrics.Children.Add(GameUi.Metric("状态", GameDisplay.Phase(JsonData.Text(game, "phaseLabel", JsonData.Text(game, "phase", ""))), GameUi.Gold));
        // When the snapshot gives no maxPlayers, the count defaults to 10 for tenhalf and 6 for
        // other kinds.
        metrics.Children.Add(GameUi.Metric("人数", $"{JsonData.Array(game, "players").Length}/{JsonData.Number(game, "maxPlayers", _kind == "tenhalf" ? 10 : 6)}", null));
        metrics.Children.Add(GameUi.Metric("我的状态", GameIdentity.SelfState(game, _kind), null));
        DetailBody.Children.Add(metrics);
        // The stored scale is clamped to 0.7–2. The slider snaps to 0.05 steps, and each change is
        // saved and applied to the felt view directly, without a re-render.
        var scale = Math.Clamp(LocalPreferences.Read("games.seatScale", 1.0), 0.7, 2);
        var slider = new Slider { Minimum = .7, Maximum = 2, Value = Math.Clamp(scale, .7, 2), Width = 170, TickFrequency = .05, IsSnapToTickEnabled = true };
        var table = new GameFeltView(_kind, game, scale, Main?.UserAvatar, Main is null ? null : Portal.ResolveAvatarUrl, Main?.Profile?.DisplayName ?? "");
        slider.ValueChanged += (_, _) => { LocalPreferences.Save("games.seatScale", slider.Value); table.SeatScale = slider.Value; };
        DetailBody.Children.Add(GameUi.Row(GameUi.Text("牌桌座位大小", 12, GameUi.Muted), slider));
        DetailBody.Children.Add(table);
        // Seats flagged Folded are listed again in a separate side-table card with their state.
        var folded = GameSeats.Players(game).Where(seat => seat.Folded).ToArray();
        if (folded.Length > 0)
        {
            var sideTable = GameUi.Stack(GameUi.Text("副桌 · 已结束操作", 17, GameUi.Cyan, true));
            foreach (var seat in folded) sideTable.Children.Add(GameUi.Text(seat.Name + " · " + seat.State, 13, GameUi.Muted));
            DetailBody.Children.Add(GameUi.Card(sideTable, "#284353", 18));
        }
        // Cloud lines and emotes are shown only for zhajinhua.
        if (_kind == "zhajinhua") AddCloudLines(game);
        DetailBody.Children.Add(HistoryCard(game));
        DetailBody.Children.Add(LeaderboardCard(_kind));
    }

    /// <summary>
    /// With start set, the card edits autoStart and shows one ante field; otherwise it edits
    /// autoSignup and shows minimum and maximum fields. Field callbacks are empty, so nothing is
    /// stored until Save is pressed. Displayed amounts are floored at 100, and a remainingRounds
    /// value of zero or less shows 5.
    /// </summary>
    private Border AutomationCard(JsonElement game, bool start)
    {
        var setting = JsonData.Get(game, start ? "autoStart" : "autoSignup");
        var enabled = GameUi.Toggle(start ? "自动开局" : "自动报名", JsonData.Flag(setting, "enabled", false));
        var min = GameUi.Amount(Math.Max(100, JsonData.Number(setting, start ? "amount" : "minAmount", 100)).ToString(), _ => { });
        var max = GameUi.Amount(Math.Max(100, JsonData.Number(setting, "maxAmount", 10000)).ToString(), _ => { });
        var rounds = JsonData.Number(setting, "remainingRounds", 5);
        var count = GameUi.Amount((rounds > 0 ? rounds : 5).ToString(), _ => { });
        var header = new DockPanel();
        DockPanel.SetDock(enabled, Dock.Right);
        header.Children.Add(enabled);
        header.Children.Add(GameUi.Text(start ? "自动开局" : "自动报名", 20, null, true));
        var panel = GameUi.Stack(header, GameUi.Text("由服务端执行，退出牌局或关闭 App 后仍保留设置", 12, GameUi.Muted));
        var fields = GameUi.Stack(GameUi.Text(start ? "底注" : "最低金额", 12, GameUi.Muted), min);
        if (!start) { fields.Children.Add(GameUi.Text("最高金额", 12, GameUi.Muted)); fields.Children.Add(max); }
        fields.Children.Add(GameUi.Text("局数 · 1–100", 12, GameUi.Muted)); fields.Children.Add(count);
        panel.Children.Add(fields);
        var save = GameUi.Button("保存设置", async () =>
        {
            // Rules checked: lower at least 100 and rounds between 1 and 100. Upper is checked
            // only for signup, where it must be at least 100 and not below lower; for autoStart it
            // stays 0.
            if (!long.TryParse(min.Text, out var lower) || lower < 100 || !long.TryParse(count.Text, out var total) || total is < 1 or > 100)
                throw new InvalidOperationException("请检查金额和局数。");
            long upper = 0;
            if (!start && (!long.TryParse(max.Text, out upper) || upper < 100 || upper < lower)) throw new InvalidOperationException("请检查最高金额。");
            // The key string includes lower, upper and total, so changed settings produce a
            // different key.
            var key = MutationKey((start ? "signup:stop:" : "signup:start-next:") + lower + ":" + upper + ":" + total);
            // The page reload starts after RunGameActionAsync returns and is not awaited.
            await Portal.RunGameActionAsync(async token =>
            {
                var response = await Portal.AutomaticGameActionAsync(_kind, start, enabled.IsChecked == true, lower, upper, total, key, token);
                _requestKeys.Complete(key); ShowCreatedGame(_kind, response, true);
                _ = Main?.RefreshAfterGameAsync() ?? Task.CompletedTask;
            }); _ = RunAsync(LoadAsync, false);
        }, true, true);
        // Apply runs once right away so the fields and the Save button match the toggle's initial
        // state; turning the toggle off disables both.
        enabled.Checked += (_, _) => Apply(); enabled.Unchecked += (_, _) => Apply(); Apply(); panel.Children.Add(save);
        return GameUi.Card(panel, "#284353");
        void Apply()
        {
            var on = enabled.IsChecked == true;
            foreach (UIElement item in fields.Children) item.IsEnabled = on;
            save.IsEnabled = on;
        }
    }

    /// <summary>
    /// Shows at most the first 10 history entries, each as an expander with its settlement details;
    /// entries the user took part in get a gold summary.
    /// </summary>
    private Border HistoryCard(JsonElement game)
    {
        var stack = GameUi.Stack(GameUi.Text(_tableOpen ? "最近结算" : "最近牌局", 20, GameUi.Cyan, true),
            GameUi.Text("点击单局查看详情", 11, GameUi.Muted));
        var history = JsonData.Array(game, "history");
        if (history.Length == 0) stack.Children.Add(GameUi.Text("暂无最近结算", 13, GameUi.Muted));
        foreach (var entry in history.Take(10))
        {
            var settlement = GameSettlement.ReadEntry(entry,
                JsonData.Number(entry, "roundId", 0), _kind);
            var details = SettlementDetails(settlement);
            var header = GameUi.Stack(
                GameUi.Text(Title(_kind) + " " + settlement.Title, 14, null, true),
                GameUi.Text(settlement.Summary, 12,
                    settlement.Participated ? GameUi.Gold : GameUi.Muted));
            stack.Children.Add(GameUi.Card(new Expander { Header = header, Content = details, Foreground = GameUi.Cyan }, "#23465B", 14));
        }
        return new Border { Child = stack };
    }

    /// <summary>
    /// Reads the cached `_leaderboards`. The today and total buttons swap the rows in place without
    /// a fetch, while "view all" fetches a page, replaces the cache and calls RenderLeaderboards.
    /// </summary>
    private Border LeaderboardCard(string kind)
    {
        var stack = GameUi.Stack(GameUi.Text(Title(kind) + "排行榜", 20, GameUi.Cyan, true), GameUi.Text("今日 " + DateTime.Now.ToString(
            "yyyy-MM-dd"), 12, GameUi.Muted));
        var pair = JsonData.Get(JsonData.Get(_leaderboards, "leaderboards"), kind);
        var contents = new StackPanel(); stack.Children.Add(GameUi.Row(
            GameUi.Button("今日榜", () => { Show("today"); return Task.CompletedTask; }),
            GameUi.Button("总榜", () => { Show("total"); return Task.CompletedTask; })));
        stack.Children.Add(contents); Show("today");
        stack.Children.Add(GameUi.Button("查看全部排行", async () => await RunAsync(async () =>
        {
            var page = await Portal.RunGameActionAsync(t => Portal.GameLeaderboardPageAsync(kind, token: t));
            _leaderboards = page;
            RenderLeaderboards(_kind);
        })));
        return GameUi.Card(stack, "#284353");
        void Show(string scope)
        {
            contents.Children.Clear();
            var board = JsonData.Get(pair, scope == "today" ? "today" : "total");
            var rows = JsonData.Array(board, "board");
            if (rows.Length == 0) { contents.Children.Add(GameUi.Text("暂无排名记录", 13, GameUi.Muted)); return; }
            // Row count is the smaller of the board's limit (default 10) and the rows present. The
            // first three rows get distinct colors and the rest use the default.
            for (int i = 0; i < Math.Min(JsonData.Number(board, "limit", 10), rows.Length); i++)
            {
                var r = rows[i]; var color = i == 0 ? GameUi.Gold : i == 1 ? GameUi.Color("#C7CDD8") : i == 2 ? GameUi.Color("#D49A5A") : null;
                contents.Children.Add(GameUi.Columns(
                    GameUi.Text($"{JsonData.Number(r,"rank",i+1)}  {JsonData.Text(r,"displayName","")}".Trim(), 14, color),
                    GameUi.Text($"{JsonData.Text(r,"amountText","")} · {JsonData.Number(r,"games",0):N0} 局", 13, color)));
            }
        }
    }

    /// <summary>
    /// Redraws the card-game page that shows kind's leaderboard card from the cached
    /// _leaderboards; other pages do not show it.
    /// </summary>
    private void RenderLeaderboards(string kind)
    {
        if (kind == _kind && kind is "zhajinhua" or "showhand" or "tenhalf") RenderPokerPage(JsonData.Get(_root, "game"));
    }

    /// <summary>
    /// Adds nothing when there are no lines and no emotes. Each emote button sends its key with the
    /// current `_round` and re-renders from the response.
    /// </summary>
    private void AddCloudLines(JsonElement game)
    {
        var lines = JsonData.Array(game, "cloudLines");
        var emotes = JsonData.Array(game, "emotes");
        if (lines.Length == 0 && emotes.Length == 0) return;
        var panel = GameUi.Stack(GameUi.Text("云端台词", 17, GameUi.Cyan, true),
            GameUi.Text("网页、APP、TG 同桌同步", 12, GameUi.Muted));
        var picker = new UniformGrid { Columns = 3 };
        foreach (var emote in emotes)
            picker.Children.Add(GameUi.Button(JsonData.Text(emote, "icon", "") + " " +
                JsonData.Text(emote, "label", ""), () => RunAsync(async () =>
                {
                    var response = await Portal.SendGameEmoteAsync(
                        JsonData.Text(emote, "key", ""), _round, _lifetime.Token);
                    Render(response);
                })));
        panel.Children.Add(picker);
        // Takes the last five lines and reverses them, so the newest is shown first.
        foreach (var line in lines.TakeLast(5).Reverse())
            panel.Children.Add(GameUi.Stack(
                GameUi.Text(JsonData.Text(line, "icon", "") + " " + JsonData.Text(line, "headline",
                ""), 13, GameUi.Gold, true),
                GameUi.Text("“" + JsonData.Text(line, "line", "") + "”", 13, null),
                GameUi.Text(JsonData.Text(line, "sourceIcon", "") + " " + JsonData.Text(line, "senderName", ""), 11, GameUi.Muted)));
        DetailBody.Children.Add(GameUi.Card(panel, "#284353"));
    }

    /// <summary>
    /// Reads the deadline from `_root` rather than from a parameter, so it reflects the latest
    /// stored snapshot.
    /// </summary>
    private void UpdateCountdown()
    {
        var game = JsonData.Get(_root, "game");
        // Three field names are tried in order, and 0 means no deadline.
        var deadline = JsonData.Number(game, "deadlineAtMs", JsonData.Number(game, "deadlineAt",
            JsonData.Number(game, "deadlineAtMilliseconds", 0)));
        // English: Date.now() arrives as milliseconds; never infer milliseconds from the magnitude.
        // 中文：期限字段已声明为毫秒；不能再用数值大小推断单位。
        var seconds = deadline > 0 ? Math.Max(0, (long)Math.Ceiling(deadline / 1000.0 -
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0)) : 0L;
        // The remaining time is rounded up: a deadline 10,500 ms away shows 11 seconds. Five
        // seconds or less turns the text red, and zero or a past deadline shows the waiting text.
        ActionCountdown.Text = seconds > 0 ? $"{seconds} 秒" : "等待同步";
        ActionCountdown.Foreground = seconds > 0 && seconds <= 5 ? GameUi.Color("#FF7588") : GameUi.Muted;
    }

    private void DockAmountChanged(object sender, TextChangedEventArgs e)
    {
        // Saving only while the box is focused stops the programmatic write in RenderPokerPage
        // from saving itself back.
        if (DockAmount.IsKeyboardFocusWithin) LocalPreferences.Save("game.amount." + _kind, DockAmount.Text);
    }


    /// <summary>
    /// `_routing` is reset in finally, while `_fixtureMode` stays set after the call. If Main is
    /// unauthenticated the method returns early; a null Main continues. Any failure, including file
    /// or parse errors, is shown in Status.
    /// </summary>
    public async Task OpenFixtureAsync(string path)
    {
        _routing = true;
        _fixtureMode = true;
        try
        {
            if (Main is { IsAuthenticated: false }) return;
            Main?.NavigateCommand.Execute("Games");
            await using var file = File.OpenRead(path);
            // Files larger than 4,000,000 bytes are rejected before parsing.
            if (file.Length > 4_000_000L) throw new InvalidOperationException("界面预览文件过大。");
            using var document = await JsonDocument.ParseAsync(file);
            var root = document.RootElement;
            _fixtureHoldSettlement = JsonData.Flag(root, "previewHoldSettlement", false);
            var requested = JsonData.Text(root, "previewKind", "zhajinhua");
            // The preview kind defaults to zhajinhua and must appear in GameKinds.
            if (!GameKinds.Contains(requested)) throw new InvalidOperationException("界面预览游戏类型无效。");
            _kind = requested;
            _tableOpen = JsonData.Flag(root, "previewTable", false);
            // The title is hidden for the first three kinds in GameKinds.
            GameTitle.Visibility = GameKinds.Take(3).Contains(requested)
                ? Visibility.Collapsed : Visibility.Visible;
            LobbyHeader.Visibility = Channels.Visibility = Visibility.Collapsed;
            GameDetail.Visibility = Visibility.Visible;
            // The root is cloned because the document is disposed when the method exits, and the
            // rendered element must outlive it.
            Render(root.Clone());
            // previewChat opens the chat dock and seeds it with three sample messages, one of them
            // a reply.
            if (JsonData.Flag(root, "previewChat", false))
            {
                ChatDock.Visibility = Visibility.Visible;
                _roomCollapsed = false;
                SetChatHeight();
                ResetChatRoom();
                MergeRoom(new CommunityChatSnapshot([
                    new(1, "星海旅人", "祝大家好牌！", DateTimeOffset.Now.AddMinutes(-2), false),
                    new(2, "小野马", "测试消息：游戏保持运行，可边玩边聊。", DateTimeOffset.Now, true),
                    new(3, "星海旅人", "收到，继续这局。", DateTimeOffset.Now, false, null,
                        "↪ @小野马  测试消息")
                ], "小野马", 3), true);
            }

            // previewDrop shows a sample drop toast stamped with the current time.
            if (JsonData.Flag(root, "previewDrop", false))
            {
                ShowDropToast(new GameDropEvent(123,88,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),"游戏参与随机掉落 · 刮刮卡结算"));
            }
            // This success text replaces any earlier status only when every step above has
            // completed.
            Status.Text = "本地布局预览 · 模拟牌局 · 禁止提交任何操作";
            Status.Visibility = Visibility.Visible;
        }
        catch (Exception error)
        {
            Status.Text = error.Message;
            Status.Visibility = Visibility.Visible;
        }
        finally { _routing = false; }
    }

    /// <summary>
    /// Creates a card table with round 0 in the key. Main is assumed non-null at the final refresh.
    /// </summary>
    private async Task QuickCreateCardAsync(string kind, long stake)
    {
        var key = MutationKey($"card:{kind}:start:0:{stake}");
        var response = await Portal.CardActionAsync(kind, "start", stake, 0, key, _lifetime.Token);
        _requestKeys.Complete(key);
        ShowCreatedGame(kind, response, true);
        await Main!.RefreshAfterGameAsync();
    }

    /// <summary>
    /// Only tenhalf needs a stake; other kinds join with 0. For tenhalf, a fresh snapshot must
    /// still show the same round and an active game, and the saved amount must lie in min..max,
    /// where max is the snapshot amount, or else the table amount. For example, with min 100 and
    /// amount 500, a saved value of 600 throws.
    /// </summary>
    private async Task JoinLobbyTableAsync(string kind, long round, JsonElement table)
    {
        long stake = 0;
        if (kind == "tenhalf")
        {
            var snapshot = JsonData.Get(await Portal.GameAsync(kind, token: _lifetime.Token), "game");
            if (JsonData.Number(snapshot, "roundId", 0) != round ||
                !JsonData.Flag(snapshot, "active", false))
                throw new InvalidOperationException("这局已结束或已切换，请刷新大厅后报名。");
            var min = JsonData.Number(JsonData.Get(snapshot, "limits"), "minAmount", 100);
            var max = JsonData.Number(snapshot, "amount",
                JsonData.Number(table, "amount", 0));
            var saved = LocalPreferences.Read("game.amount." + kind, min.ToString());
            if (!long.TryParse(saved, out stake) || stake < min || stake > max)
                throw new InvalidOperationException($"报名金额应为 {min:N0}–{max:N0} 的整数，请调整频道金额输入框。");
        }
        // The key includes both the round and the stake, so joining a different round or with a
        // different stake gets its own key.
        var key = MutationKey($"card:{kind}:join:{round}:{stake}");
        var response = await Portal.CardActionAsync(kind, "join", stake, round, key, _lifetime.Token);
        _requestKeys.Complete(key);
        ShowCreatedGame(kind, response, true);
        await Main!.RefreshAfterGameAsync();
    }

    /// <summary>
    /// Same flow as the card quick-create, except that horse responses are passed to
    /// ShowCreatedGame with false.
    /// </summary>
    private async Task QuickCreateHorseAsync(long stake)
    {
        var key = MutationKey($"horse:start:{stake}");
        var response = await Portal.HorseActionAsync("start", "", true, stake, key, _lifetime.Token);
        _requestKeys.Complete(key);
        ShowCreatedGame("horse", response, false);
        await Main!.RefreshAfterGameAsync();
    }
}
