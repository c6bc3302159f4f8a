/*
 * Places dice bets from locally saved preferences, either by handing the whole selection to the
 * portal's automation start call or by submitting each selected bet in turn, and runs table poker
 * actions; on success both paths reload the page and refresh the account. Single dice bets keep a
 * batch identity, per-item request keys and a completed set in fields shared across calls, so
 * retrying the same batch resends the same keys and skips items already submitted.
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
        }
        if (bets.Count == 0) throw new InvalidOperationException("请至少选择一种下注类型。");
        if (automation)
        {
            // Rounds default to "5"; zero is accepted, more than 1000 is not.
            int target = GameDice.Rounds(LocalPreferences.Read<string>("dice.rounds", "5"));
            JsonElement progress = await Portal.DiceAutomationAsync("start", bets, target, paused.ToArray(), _lifetime.Token);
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
            await (Portal.DiceBetAsync(bet.Type, bet.Amount, key, _lifetime.Token));
            // An item is marked completed only after the bet call returns without throwing.
            _diceCompleted.Add(item);
        }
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
        _texasGeneration++;
        // "create" always sends round 0, and every other action sends the current round.
        var result = await _texas.SubmitAsync(action, amount, action == "create" ? 0 : _round, _lifetime.Token);
        if (Main?.Profile?.Uid != owner) return;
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
