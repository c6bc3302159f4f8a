/*
 * Builds the lobby channel cards and table previews, opens a chosen game in the detail area, and
 * edits the lobby channel order. ChannelCard reads the cached lobby summary for one kind. It
 * renders either a table list with a quick-create row, or a single entry panel for the wheel,
 * horse, scratch and dice channels. Every open or watch button routes through OpenGameAsync, which
 * waits out any running load, resets the detail view and shared navigation fields, and then runs
 * LoadAsync. RenderSpecialPage is the detail renderer for the lucky, horse and dice kinds.
 * EditLobbyOrder edits a working copy of _lobbyOrder and saves it only on submit.
 */
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Text.Json;

namespace PelleNor.Views;

public partial class GamesView
{
    private Border ChannelCard(string kind)
    {
        // When the kind has no summary yet, summary stays a default element whose ValueKind is not
        // Object; the checks below use that to tell "still syncing" apart from "loaded".
        _lobby.TryGetValue(kind, out var summary);
        var game = JsonData.Get(summary, "game");
        var tables = GameLobby.Tables(game);
        // Arm order matters: the horse arm with a non-empty horse_name must come before the plain
        // horse arm. The fallback arm shows the table count once loaded (noting a failed refresh
        // that kept it), a failure label if _lobbyErrors has an entry for the kind, and otherwise a
        // syncing label.
        var status = kind switch
        {
            "lucky" => summary.ValueKind == JsonValueKind.Object
                ? $"免费 {JsonData.Number(JsonData.Get(summary, "lucky"), "freeSpins")} 次" : "同步中",
            "horse" when JsonData.Text(JsonData.Get(JsonData.Get(summary, "horse"), "profile"), "horse_name", "").Length > 0 => "已认养",
            "horse" => summary.ValueKind == JsonValueKind.Object ? "可认养" : "同步中",
            "scratch" => "100 银元 / 格",
            "dice" => "VPS 同步",
            _ => summary.ValueKind == JsonValueKind.Object ? $"{tables.Length} 张桌{(_lobbyErrors.ContainsKey(kind) ? " · 刷新失败（显示上次结果）" : "")}" : _lobbyErrors.ContainsKey(kind) ? "获取失败" : "同步中"
        };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var badge = GameUi.Badge(status); DockPanel.SetDock(badge, Dock.Right); head.Children.Add(badge);
        head.Children.Add(new Border
        {
            Width = 54, Height = 54, CornerRadius = new CornerRadius(16), Background = GameUi.Theme("PanelRaised", "#183743"), Margin = new Thickness(0, 0, 12, 0),
            Child = new AppIcon { Kind = Symbol(kind), Width = 26, Height = 26, Foreground = GameUi.Cyan }
        });
        head.Children.Add(GameUi.Stack(GameUi.Text(Title(kind), 18, bold: true), GameUi.Text(Subtitle(kind), 12, GameUi.Muted)));
        var panel = GameUi.Stack(head);
        // The first three entries of GameKinds plus texas use the table layout; every other kind
        // gets a single entry panel.
        if (GameKinds.Take(3).Contains(kind) || kind == "texas")
        {
            foreach (var table in tables) panel.Children.Add(TablePreview(kind, table, true));
            // With no tables, a loaded summary means nothing is running; otherwise the recorded
            // lobby error is shown, or a loading message if there is none.
            if (tables.Length == 0) panel.Children.Add(GameUi.Text(
                summary.ValueKind == JsonValueKind.Object ? "暂无进行中的牌局。" : _lobbyErrors.GetValueOrDefault(kind, "正在读取牌桌状态…"),
                13, GameUi.Muted));
            var limits = JsonData.Get(game, "limits");
            // Each limit falls back twice: minAnte, then minAmount, then 100 (and maxAnte, then
            // maxAmount, then 10000). With no limits object at all, the range shown below reads
            // 100–10,000.
            var minimum = JsonData.Number(limits, "minAnte", JsonData.Number(limits, "minAmount", 100));
            var maximum = JsonData.Number(limits, "maxAnte", JsonData.Number(limits, "maxAmount", 10000));
            var step = GameLobby.AnteStep(kind, limits);
            // The field is prefilled from the per-kind preference key, or the minimum if none is
            // stored. Each edit is persisted, so the next card build shows the last stake.
            var field = GameUi.Amount(LocalPreferences.Read($"game.amount.{kind}", minimum.ToString()), value => LocalPreferences.Save($"game.amount.{kind}", value));
            var canCreate = GameLobby.CanCreate(kind, game);
            var roundActive = JsonData.Flag(game, "active");
            // An active flag only counts as "round in progress" for tenhalf and texas; for other
            // kinds a disabled button reads as not creatable.
            if (roundActive && kind is not ("tenhalf" or "texas")) roundActive = false;
            var create = GameUi.Button(canCreate ? "⊕ 快捷创建" : roundActive ? "本局进行中" : "暂不可创建", () => CreateTableAsync(kind, field.Text), true, canCreate, true);
            panel.Children.Add(GameVisuals.QuickRow(field, create));
            if (kind == "tenhalf" && game.ValueKind == JsonValueKind.Object)
            {
                // For example, with maxPlayers at its default of 10 and a cap of 500, the hint
                // asks for a banker balance of at least 5,000.
                var maxPlayers = JsonData.Number(limits, "maxPlayers", 10);
                panel.Children.Add(GameUi.Text(canCreate
                    ? $"填写本局下注上限，庄家余额至少需为上限 × {maxPlayers}。"
                    : GameLobby.TenhalfStartMessage(game), 11, GameUi.Muted));
            }
            var manual = new DockPanel();
            var enter = GameUi.Button("进入牌桌 →", () => OpenGameAsync(kind), primary: false);
            DockPanel.SetDock(enter, Dock.Right);
            manual.Children.Add(enter);
            manual.Children.Add(GameUi.Text($"{minimum:N0}–{maximum:N0} 银元 · 步长 {step:N0}", 11, GameUi.Muted));
            panel.Children.Add(manual);
        }
        else
        {
            // Non-table channels stack their content into one inner card with a single entry
            // button at the bottom.
            var action = GameUi.Stack();
            if (kind == "lucky")
            {
                var wheel = JsonData.Get(summary, "lucky");
                var prizes = JsonData.Array(wheel, "prizes");
                action.Children.Add(GameUi.Row(GameUi.Text($"今日奖励  {prizes.Length} 项", 13, bold: true),
                    GameUi.Text("每次抽奖  " + (summary.ValueKind == JsonValueKind.Object ? JsonData.Number(wheel, "costPerSpin").ToString("N0") : "—") + " 银元", 13, GameUi.Gold)));
                var prizesRow = new WrapPanel();
                foreach (var prize in prizes.Take(6))
                    prizesRow.Children.Add(new Border { Child = GameUi.Text(JsonData.Text(prize, "icon") + " " + JsonData.Text(prize, "label"), 11, bold: true), Margin = new Thickness(0, 0, 14, 0) });
                action.Children.Add(prizesRow);
                // Only six prizes are drawn in the row; for 9 prizes the note reports 3 more.
                if (prizes.Length > 6)
                    action.Children.Add(GameUi.Text($"另有 {prizes.Length - 6} 项奖励，进入轮盘查看", 11, GameUi.Muted));
            }
            else if (kind == "horse")
                AddHorseLobby(action, summary);
            else if (kind == "scratch")
            {
                action.Children.Add(GameUi.Row(new AppIcon { Kind = "scratch", Width = 34, Height = 34, Foreground = GameUi.Gold, Margin = new Thickness(0,0,12,12) },
                    GameUi.Stack(GameUi.Text("刮开九份好运", 16, bold: true), GameUi.Text("鼠标拖动刮开 · 支持一键揭晓", 12, GameUi.Muted))));
                action.Children.Add(GameUi.Text("开卡免费，刮开时结算；30 秒无操作结束本张。", 11, GameUi.Muted));
            }
            else action.Children.Add(GameUi.Text("查看论坛骰子玩法、当前主题和开奖记录，提交后同步 VPS 结果。", 13, GameUi.Muted));
            action.Children.Add(GameUi.Button(kind == "lucky" ? "进入轮盘 →" : kind == "horse" ? "进入马厩 →" : kind == "scratch" ? "进入刮刮卡 →" : "进入论坛骰子 →", () => OpenGameAsync(kind), true));
            panel.Children.Add(GameUi.Card(action, "#23465B", 14));
        }
        // The outer card is restyled after creation, so its poster background, 24 radius and zero
        // margin replace whatever Card set.
        var card = GameUi.Card(panel, "#386B7C", 16);
        GameVisuals.Glass(panel);
        card.Background = GameVisuals.Poster(kind);
        card.CornerRadius = new CornerRadius(24);
        card.Margin = new Thickness(0);
        return card;
    }

    private UIElement TablePreview(string kind, JsonElement table, bool compact = false)
    {
        // The round id is passed to OpenGameAsync by both buttons, so each preview opens its own
        // table.
        var round = JsonData.Number(table, "roundId");
        var action = JsonData.Text(table, "action");
        // Fields fall back in pairs: phaseLabel to phase, ante to amount, playerCount to players.
        // Texas shows a buy-in and a bare player count, while other kinds show count/max with max
        // defaulting to 6.
        var panel = GameUi.Stack(
            GameUi.Text($"牌桌 #{round} · {GameDisplay.Phase(JsonData.Text(table, "phaseLabel", JsonData.Text(table, "phase")))}", 14, bold: true),
            GameUi.Text($"{(kind == "texas" ? "买入" : "底注")} {JsonData.Number(table, "ante", JsonData.Number(table, "amount")):N0} · " +
                        $"{JsonData.Number(table, "playerCount", JsonData.Number(table, "players"))}{(kind == "texas" ? " 人" : $"/{JsonData.Number(table, "maxPlayers", 6)} 人")} · 奖池 {JsonData.Number(table, "pot"):N0}", 11, GameUi.Muted));
        // The primary button opens with table set to true; watching opens the same round without
        // it. As "报名" the primary button joins through LobbyJoin instead, with the entry (its
        // kind and round) as its Tag.
        var primary = GameUi.Button(action == "join" ? "报名" : action == "joined" ? "进入牌局" : "查看", () => action == "join" ? Task.CompletedTask : OpenGameAsync(kind, round, true), true);
        if (action == "join") { primary.Tag = GameLobby.Entry(kind, table); primary.Click += LobbyJoin; }
        panel.Children.Add(GameUi.Row(
            primary,
            GameUi.Button("观战", () => OpenGameAsync(kind, round), false)));
        return GameUi.Card(panel, "#23465B", compact ? 12 : 16);
    }

    private async Task OpenGameAsync(string kind, long round = 0, bool table = false, bool prefillLucky = false)
    {
        // Ignored while a user action is pending or for a kind outside GameKinds.
        if (_userActionPending || !GameKinds.Contains(kind)) return;
        ClearSignupRoute();
        try
        {
            while (_busy) await Task.Delay(50, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Rechecked because a user action may have started during the wait.
        if (_userActionPending) return;
        GameChatButton.Visibility = Visibility.Collapsed;
        // The navigation counter is bumped on every open, before the kind, round and table fields
        // are replaced.
        _gameNavigation++;
        _prefillLucky = prefillLucky;
        // Cleared so the lucky visit count is recomputed for the newly opened game.
        _luckyVisitCount = null;
        _kind = kind;
        _round = round;
        _tableOpen = table;
        // Hides the lobby and shows the detail area with a loading line until LoadAsync renders
        // the real content.
        LobbyHeader.Visibility = Channels.Visibility = Visibility.Collapsed;
        GameDetail.Visibility = Visibility.Visible;
        DetailBody.Children.Clear();
        Actions.Children.Clear();
        DetailBody.Children.Add(GameUi.Text($"正在读取{Title(kind)}，可随时返回游戏大厅…", 13, GameUi.Muted));
        GameTitle.Text = Title(kind);
        GameTitle.Visibility = Visibility.Collapsed;
        PageScroll.ScrollToTop();
        ResetChatRoom();
        await RunAsync(LoadAsync);
    }

    private async void RefreshLobby(object sender, RoutedEventArgs e) => await RefreshLobbyAsync();

    private void EditLobbyOrder(object sender, RoutedEventArgs e)
    {
        var dialog = new FormDialog(this, "游戏频道排序", 520);
        // Edits a copy, so cancelling the dialog leaves _lobbyOrder unchanged.
        var order = _lobbyOrder.ToList();
        var list = dialog.MultiChoice("拖动或使用箭头调整顺序", order.Select(Title).ToArray(), "");
        list.AllowDrop = true;
        list.PreviewMouseMove += (_, moveEvent) =>
        {
            // Only starts a drag while the left button is held and some row is selected.
            if (moveEvent.LeftButton != System.Windows.Input.MouseButtonState.Pressed || list.SelectedIndex < 0) return;
            var point = moveEvent.GetPosition(list);
            if (System.Windows.Media.VisualTreeHelper.HitTest(list, point)?.VisualHit is DependencyObject hit)
            {
                // Walks up from the hit visual to the enclosing ListBoxItem and selects it, so the
                // drag carries the row under the pointer.
                for (DependencyObject? current = hit; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
                    if (current is System.Windows.Controls.ListBoxItem item)
                    {
                        list.SelectedItem = item.DataContext;
                        break;
                    }
            }
            if (list.SelectedItem is not null)
                System.Windows.DragDrop.DoDragDrop(list, list.SelectedItem, System.Windows.DragDropEffects.Move);
        };
        list.Drop += (_, dropEvent) =>
        {
            if (!dropEvent.Data.GetDataPresent(typeof(string))) return;
            var hit = VisualTreeHelper.HitTest(list, dropEvent.GetPosition(list))?.VisualHit as DependencyObject;
            while (hit is not null && hit is not ListBoxItem)
                hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
            // Drops not on a row, or with a non-string row context, are ignored.
            if (hit is not ListBoxItem item || item.DataContext is not string target) return;
            var dragged = dropEvent.Data.GetData(typeof(string));
            // The rows show titles, so both are looked up by the title of each kind.
            var from = order.FindIndex(kind => Title(kind) == (string)dragged);
            var to = order.FindIndex(kind => Title(kind) == target);
            // Unknown values or a drop onto itself change nothing.
            if (from < 0 || to < 0 || from == to) return;
            // Remove then insert at the target index: dragging index 0 onto index 2 of [a,b,c,d]
            // gives [b,c,a,d].
            var moved = order[from];
            order.RemoveAt(from);
            order.Insert(to, moved);
            dialog.SetMultiChoice(list, order.Select(Title).ToArray(), (string)dragged);
        };
        // Up and down swap adjacent entries and reselect the moved one, so repeated clicks keep
        // moving it; the first row cannot go up and the last cannot go down. Restore replaces the
        // copy with GameKinds and selects the first kind.
        dialog.AddElement(GameUi.Row(
            GameUi.Button("↑ 上移", async () => { var index = list.SelectedIndex; if (index <= 0) return; (order[index - 1], order[index]) = (order[index], order[index - 1]); dialog.SetMultiChoice(list, order.Select(Title).ToArray(), Title(order[index - 1])); await Task.CompletedTask; }, false),
            GameUi.Button("↓ 下移", async () => { var index = list.SelectedIndex; if (index < 0 || index >= order.Count - 1) return; (order[index + 1], order[index]) = (order[index], order[index + 1]); dialog.SetMultiChoice(list, order.Select(Title).ToArray(), Title(order[index + 1])); await Task.CompletedTask; }, false),
            GameUi.Button("恢复默认", async () => { order.Clear(); order.AddRange(GameKinds); dialog.SetMultiChoice(list, GameKinds.Select(Title).ToArray(), Title(GameKinds.First())); await Task.CompletedTask; }, false)));
        dialog.OnSubmit(async () =>
        {
            if (list.SelectedIndex < 0) throw new InvalidOperationException("请选择一个频道。");
            // Union keeps the edited order and appends any kind missing from it: [a,c] with kinds
            // [a,b,c] becomes [a,c,b]. The check then rejects a result that is not exactly the
            // kind set.
            var next = order.Union(GameKinds).ToArray();
            if (next.Length != GameKinds.Length || next.Any(kind => !GameKinds.Contains(kind))) throw new InvalidOperationException("频道顺序数据不完整，请重新打开排序弹窗。");
            await SetLobbyOrderAsync(next);
        });
        dialog.ShowDialog();
    }

    /// <summary>
    /// Creates a table of kind with the typed ante, which must fit the limits of the kind's lobby
    /// card, as the card shows them.
    /// </summary>
    private Task CreateTableAsync(string kind, string text) => RunAsync(() =>
    {
        var limits = JsonData.Get(JsonData.Get(_lobby.GetValueOrDefault(kind), "game"), "limits");
        var min = JsonData.Number(limits, "minAnte", JsonData.Number(limits, "minAmount", 100));
        var max = JsonData.Number(limits, "maxAnte", JsonData.Number(limits, "maxAmount", 10000));
        var step = GameLobby.AnteStep(kind, limits);
        if (!long.TryParse(text, out var amount) || amount < min || amount > max || (amount - min) % step != 0)
            throw new InvalidOperationException($"底注应为 {min:N0}–{max:N0}，步长 {step:N0}。");
        return kind == "texas" ? QuickCreateTexasAsync(amount) : QuickCreateCardAsync(kind, amount);
    });

    /// <summary>
    /// Keeps order as the lobby's channel order, saved for the next visit, and rebuilds the lobby.
    /// </summary>
    private Task SetLobbyOrderAsync(string[] order)
    {
        _lobbyOrder = order;
        LocalPreferences.Save("games.lobbyOrder", order);
        BuildLobby();
        return Task.CompletedTask;
    }

    private void RenderSpecialPage(JsonElement root)
    {
        ActionDock.Visibility = Visibility.Collapsed;
        // Skips the redraw while keyboard focus is inside the detail body, so a refresh does not
        // clear a control the user is typing in; the action dock is still hidden.
        if (DetailBody.IsKeyboardFocusWithin) return;
        DetailBody.Children.Clear();
        DetailBody.Children.Add(GameVisuals.Banner(_kind, Title(_kind)));
        if (_kind == "lucky") {RenderLuckyPage(root);return;}
        if (_kind == "horse") {RenderHorsePage(root);return;}
        // Any kind other than lucky and horse renders the dice page.
        RenderDicePage(root);
    }
}
