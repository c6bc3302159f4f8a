/*
 * Places dice bets from locally saved preferences, after the member confirms the total, either by
 * handing the whole selection to the portal's automation start call (unless a session already
 * runs) or by submitting each selected bet in turn, and runs table poker actions, checking a new
 * table's buy-in and an action's table first; on success both paths reload the page and refresh
 * the account. Single dice bets keep a batch identity, per-item request keys and a completed set
 * in fields shared across calls, so retrying the same batch resends the same keys and skips items
 * already submitted; a bet the portal asks to post by hand is verified after the member does, and
 * the batch ends with a message.
 */
using System.Text.Json;
using PelleNor.Services;
using PelleNor.Models;
using System.Windows.Controls;
using System.Windows;

namespace PelleNor.Views;

public partial class GamesView : System.Windows.Controls.UserControl
{
    async Task SubmitDicePageAsync(bool automation)
    {
        List<(string Type, long Amount)> bets = new();
        List<string> paused = new();
        List<string> shown = new();
        // A type is recorded as paused whether or not it is selected, so the paused list can name
        // types that are not being bet.
        foreach (string type in new[] { "小", "大", "豹子", "顺子" })
        {
            if (LocalPreferences.Read($"dice.pause.{type}", false)) paused.Add(GameDice.Code(type));
            if (!LocalPreferences.Read($"dice.selected.{type}", false)) continue;
            // A missing amount defaults to "100"; an amount below 30 or non-numeric aborts the
            // whole call before any request is sent.
            long amount = GameDice.Amount(LocalPreferences.Read<string>($"dice.amount.{type}", "100"));
            bets.Add((GameDice.Code(type), amount));
            shown.Add($"{type} {amount:N0}");
        }
        if (bets.Count == 0) throw new InvalidOperationException("请至少选择一种下注类型。");
        // Rounds default to "5"; zero is accepted, more than 1000 is not.
        int target = automation ? GameDice.Rounds(LocalPreferences.Read<string>("dice.rounds", "5")) : 0;
        // Nothing is sent unless the member answers Yes. The total is the sum of the selected
        // amounts, so 小 100 and 顺子 200 show 300.
        if (System.Windows.MessageBox.Show(
            automation
                ? $"将用 {bets.Sum(bet => bet.Amount):N0} 魔力开始自动下注（每轮 30 秒间隔）。消息内容由本地小程序随机生成，不向论坛透露账号或 Mana。是否继续？"
                : $"将用 {bets.Sum(bet => bet.Amount):N0} 魔力回复论坛下注：{string.Join("、", shown)}。是否继续？",
            automation ? "开启骰子自动下注" : "确认骰子下注",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (automation)
        {
            // A session that is already RUNNING or STARTING is not restarted; the state is read
            // again rather than taken from the rendered page.
            if (JsonData.Text(JsonData.Get(await Portal.GameAsync("dice", 0, _lifetime.Token), "autoBet"), "status") is "RUNNING" or "STARTING")
                throw new InvalidOperationException("骰子自动下注会话已经在运行。若要调整选项、轮数或暂停条件，请先在此页面点击“暂停”或“停止”。");
            await Portal.DiceAutomationAsync("start", bets, target, paused.ToArray(), _lifetime.Token);
            await LoadAsync();
            await Main.RefreshAfterGameAsync();
            return;
        }
        JsonElement round = JsonData.Get(_root, "currentRound");
        // The identity joins the user id, topic id, round title and every type:amount pair, so
        // changing any one of them starts a new batch.
        string identity = (Main?.Profile?.Uid.ToString() ?? "") + ":" + JsonData.Number(round, "topicId") + ":" + JsonData.Text(round, "title") +
            ":" + string.Join(",", bets.Select(b => b.Type + ":" + b.Amount));
        // A new identity discards keys and completed items from an earlier batch, while a retry
        // with the same identity keeps them.
        if (_diceBatchIdentity != identity) { _diceBatchIdentity = identity; _diceRequestKeys.Clear(); _diceCompleted.Clear(); }
        string message = "下注提交成功。开奖可能有延迟，页面将按轮询状态更新。";
        for (int index = 0; index < bets.Count; index++)
        {
            var bet = bets[index];
            string item = bet.Type + ":" + bet.Amount;
            if (_diceCompleted.Contains(item)) continue;
            // The 30-second wait is decided by position, so every item after the first waits, even
            // when the item before it was skipped as completed.
            if (index > 0)
            {
                Status.Text = "上一项已提交，等待 30 秒后提交下一项…";
                Status.Visibility = Visibility.Visible;
                await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
            }
            // A key is created once per item and sent again on every retry of that item within the
            // batch.
            if (!_diceRequestKeys.TryGetValue(item, out string? key)) _diceRequestKeys[item] = key = "windows_" + Guid.NewGuid().ToString("N");
            JsonElement result = await (Portal.DiceBetAsync(bet.Type, bet.Amount, key, _lifetime.Token));
            // An item is marked completed only after the bet call returns without throwing.
            _diceCompleted.Add(item);
            // A bet the portal could not match to the forum's draw (manualRetry) is posted by hand;
            // the verify request follows (retry=1 when forceRetry is set), and the member's answer
            // decides the final message.
            if (JsonData.Flag(result, "manualRetry"))
            {
                string kind = JsonData.Text(result, "kind"), amount = JsonData.Text(result, "amount");
                System.Windows.MessageBox.Show(
                    $"论坛尚未返回 [quote…]开奖[/quote] 引用编号，系统没有写入 Cookie 验证标记，也不会再次扣费。\n\n请打开论坛骰子页面，手动发送论坛容许的下注消息：小/大/豹子/顺子，并选择上面的金额{(kind.Length == 0 || amount.Length == 0 ? "" : $"（当前诊断：{kind} {amount}）")}。\n\n发送成功后再点击“我已人工发送”；发送失败或金额/选项有误请点击“取消并重试”。最近结构：{JsonData.Text(result, "structure")}",
                    "需要人工验证骰子开奖编号", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                await Portal.DiceBetVerifyAsync(bet.Type, bet.Amount, JsonData.Flag(result, "forceRetry"), key, _lifetime.Token);
                message = System.Windows.MessageBox.Show("请确认这笔骰子是否已经手动发送到论坛。若论坛产生费用但系统没有记录，会导致余额不一致。",
                    "确认骰子下注结果", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                    ? "Cookie 已人工验证并锁定；系统将不会再次自动下注这笔费用。"
                    : "已取消等待验证的骰子下注；请修正选项/金额后重新手动发送并点击提交。";
            }
        }
        System.Windows.MessageBox.Show(message, "ObviRel 游戏", MessageBoxButton.OK);
        await LoadAsync();
        await Main.RefreshAfterGameAsync();
        if (!automation) { _diceBatchIdentity = ""; _diceRequestKeys.Clear(); _diceCompleted.Clear(); }
    }

    async Task SubmitTexasAsync(string action, long amount)
    {
        await EnsureTexasAsync();
        // The owner is captured before the await, so a result that arrives after the signed-in
        // user has changed is dropped at the check below.
        long owner = _texasOwner;
        var pending = _texas?.Pending(false);
        if (pending is null && action == "create")
        {
            if (amount <= 0) throw new InvalidOperationException("创建牌局必须填写买入银元。");
            // A member seated at a table is asked before a new one is created; the old table
            // stays in the lobby list.
            var current = JsonData.Get(await Portal.GameAsync("texas", 0, _lifetime.Token), "game");
            if (JsonData.Flag(JsonData.Get(current, "self"), "joined") && JsonData.Number(current, "roundId") > 0 &&
                System.Windows.MessageBox.Show($"当前有牌局 #{JsonData.Number(current, "roundId")}，确认仍创建新牌局？旧牌局会保留在房间列表。", "只创建新牌局",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        }
        else if (pending is null)
        {
            // Only a live table takes an action, and one not joined yet takes "join" whatever was
            // pressed.
            var table = JsonData.Get(await Portal.GameAsync("texas", _round, _lifetime.Token), "game");
            if (JsonData.Text(table, "phase") is not ("waiting" or "joining" or "preflop" or "flop" or "turn" or "river"))
                throw new InvalidOperationException("这桌已结算，请回到房间列表重新选择当前牌局。");
            if (!JsonData.Flag(JsonData.Get(table, "self"), "joined")) action = "join";
        }
        _texasGeneration++;
        // "create" always sends round 0, and every other action sends the current round.
        var result = await _texas.SubmitAsync(action, amount, action == "create" ? 0 : _round, _lifetime.Token);
        if ((Main?.Profile?.Uid ?? 0) != owner) return;
        // The table view opens only after a successful create or join whose snapshot reports an
        // active game.
        if (result.Ok && (action == "create" || action == "join") && JsonData.Flag(JsonData.Get(result.Snapshot, "game"), "active", false))
        {
            _tableOpen = true;
            LobbyHeader.Visibility = Channels.Visibility = Visibility.Collapsed;
            GameDetail.Visibility = Visibility.Visible;
            ResetChatRoom();
            PageScroll.ScrollToTop();
        }
        // The snapshot is rendered whether or not the action succeeded, but only while poker is
        // the shown game kind.
        if (_kind == "texas") RenderTexas(result.Snapshot);
        if (result.Ok)
        {
            await Main.RefreshAfterGameAsync();
        }
        else
        {
            Status.Text = "操作结果待确认，请点击确认原操作；不会自动重复下注。";
            Status.Visibility = Visibility.Visible;
        }
    }
}
