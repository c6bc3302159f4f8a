/*
 * Builds the game detail screens from server JSON for three kinds of game: the lucky wheel, horse
 * raising, and dice betting. RenderLuckyPage lays out the full wheel page in DetailBody. It
 * remembers the last spin result for each user uid, so a later response without a result still
 * shows it. RenderOther fills the compact summary, players and history widgets and adds the action
 * buttons for the current _kind. Every server action creates a "windows_"-prefixed GUID key, calls
 * Portal, passes the response to Render and then awaits Main.RefreshAfterGameAsync.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelleNor.Controls;
using PelleNor.Models;
using System.Windows;
using System.Windows.Controls;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views
{
    public partial class GamesView : UserControl
    {
        /// <summary>
        /// The result shown comes from the first that is an object: root "result", then lucky
        /// "lastResult", then the cached _lastLuckyResult.
        /// </summary>
        private void RenderLuckyPage(JsonElement root)
        {
            // A missing profile counts as uid 0. When the uid changes, the cached result is
            // dropped so one account never shows another account's spin.
            long owner = Main?.Profile?.Uid ?? 0;
            if (_luckyResultOwner != owner)
            {
                // A default JsonElement has ValueKind Undefined, so every later object check
                // treats it as "no result".
                _lastLuckyResult = default;
                _luckyResultOwner = owner;
            }
            var lucky = JsonData.Get(root, "lucky");
            var prizes = JsonData.Array(lucky, "prizes");
            var result = JsonData.Get(root, "result");
            if (result.ValueKind != JsonValueKind.Object)
            {
                result = JsonData.Get(lucky, "lastResult");
            }
            if (result.ValueKind == JsonValueKind.Object)
            {
                // Clone gives an element that no longer depends on the JsonDocument behind root,
                // so the cached copy stays readable on later renders.
                _lastLuckyResult = result.Clone();
            }
            else
            {
                result = _lastLuckyResult;
            }
            string stopKey = GameLuckyAnimation.StopKey(result);
            // An empty stop key skips the search and leaves -1. Otherwise the index is the first
            // prize whose "key" text equals it, or -1 when none does.
            int settledIndex = stopKey.Length > 0 ? Array.FindIndex(prizes, candidate => JsonData.Text(candidate, "key") == stopKey) : -1;

            var intro = GameUi.Card(GameUi.Stack(
                GameUi.Text("✦ 服务端实时开奖", 24, GameUi.Gold, true),
                GameUi.Text("免费次数优先使用，抽奖前显示预计消耗，结果由服务端统一开奖。", 13, GameUi.Muted)
            ), "#7B6944", 18);
            var wheel = new LuckyWheel(prizes);
            if (settledIndex >= 0)
            {
                // The pointer is placed on the matched prize without an animated spin.
                wheel.StopAt(settledIndex);
            }
            var spinPanel = GameUi.Stack(
                GameUi.Row(GameUi.Badge($"免费 {JsonData.Number(lucky, "freeSpins")} 次"), GameUi.Text($"每抽 {JsonData.Number(lucky, "costPerSpin"):N0} 银元", 13, GameUi.Gold)),
                wheel
            );
            // A result with no matching prize hides the wheel rather than pointing at the wrong
            // slot. The server's outcome still appears in the result card below.
            if (result.ValueKind == JsonValueKind.Object && settledIndex < 0)
            {
                // 落点无法定位:信息区已经展示服务端奖项,不触发入场动画。
                wheel.Visibility = Visibility.Collapsed;
                spinPanel.Children.Add(GameUi.Text("中奖目标未匹配当前奖项列表，请刷新核对。已保留服务端结算结果。", 13, GameUi.Muted));
            }
            // The animated spin runs only in fixture mode with the preview flag set. It is
            // deferred to Loaded, which fires once the wheel is in the visual tree.
            if (_fixtureMode && JsonData.Flag(root, "previewAnimateWheel") && settledIndex >= 0)
            {
                wheel.Loaded += (_, _) => _ = wheel.StopAtAsync(settledIndex, _lifetime.Token);
            }
            var spinCard = GameUi.Card(spinPanel, "#284353", 18);
            string savedCount = LocalPreferences.Read("games.luckyCount", "1");
            // Floored at 1, so a zero or negative maxSpins from the server still allows one spin
            // and keeps the clamp range valid.
            long maximum = Math.Max(1, JsonData.Number(lucky, "maxSpins", 100));
            long freeSpins = JsonData.Number(lucky, "freeSpins");
            // Runs at most once because the flag is cleared. Free spins win over the saved
            // preference. A failed parse gives 0, which the clamp raises to 1. For example,
            // freeSpins 0, saved "250" and maximum 100 give "100"; freeSpins 3 gives "3".
            if (_prefillLucky && lucky.ValueKind == JsonValueKind.Object)
            {
                int.TryParse(savedCount, out int preferred);
                _luckyVisitCount = Math.Clamp(freeSpins > 0 ? freeSpins : preferred, 1, maximum).ToString();
                _prefillLucky = false;
            }
            // The callback on the next line writes every edit back to _luckyVisitCount, so a typed
            // count survives a re-render. Without one, the saved preference is used.
            string visitCount = _luckyVisitCount ?? savedCount;
            var countField = GameUi.Amount(visitCount, value => _luckyVisitCount = value);
            var costText = GameUi.Text("", 12, GameUi.Muted);
            // Paid spins are the requested count minus free spins, never below zero. For example,
            // 5 requested with 2 free spins at 2000 per spin gives 3 paid spins and 6000 silver.
            // Entries outside 1..maximum show a range hint instead.
            Action updateCost = () =>
            {
                if (!int.TryParse(countField.Text, out int requested) || requested < 1 || requested > maximum)
                {
                    costText.Text = $"请输入 1–{maximum} 的整数";
                    return;
                }
                long paid = Math.Max(0, requested - JsonData.Number(lucky, "freeSpins"));
                costText.Text = $"预计使用 {JsonData.Number(lucky, "freeSpins"):N0} 抽免费 + {paid:N0} 抽付费 · 预计消耗 {paid * JsonData.Number(lucky, "costPerSpin"):N0} 银元，最终以服务端结算为准。";
            };
            countField.TextChanged += delegate { updateCost(); };
            // Called once so the estimate is filled in before the user edits anything.
            updateCost();
            var actionCard = GameUi.Card(GameUi.Stack(
                GameUi.Text("抽奖次数", 18, null, true),
                countField,
                costText,
                GameUi.Button("开始抽奖", () => RunAsync(async () =>
                {
                    // If the field does not parse, spinCount is 0.
                    int.TryParse(countField.Text, out int spinCount);
                    // Each click gets a new key, built from a GUID in "N" format (32 hex digits,
                    // no hyphens).
                    string key = "windows_" + Guid.NewGuid().ToString("N");
                    JsonElement spin = await Portal.LuckySpinAsync(spinCount, key, _lifetime.Token);
                    // The page is redrawn from the spin response first, and then the main window
                    // is refreshed.
                    Render(spin);
                    await Main.RefreshAfterGameAsync();
                }, true), true)
            ), "#284353", 18);
            var actionPanel = GameUi.Stack(actionCard);
            if (result.ValueKind == JsonValueKind.Object)
            {
                var animation = GameLuckyAnimation.Stop(result);
                // 标签/图标取自停止目标,缺失时回退到中奖格,
                // 指针落点和下方文字始终同源。
                var hit = settledIndex >= 0 ? prizes[settledIndex] : default;
                string label = JsonData.Text(animation, "label", JsonData.Text(hit, "label", "奖项信息待同步"));
                string icon = JsonData.Text(animation, "icon", JsonData.Text(hit, "icon", "✦"));
                var resultContent = GameUi.Stack(
                    GameUi.Text("本次结果", 20, GameUi.Cyan, true),
                    GameUi.Text($"{JsonData.Number(result, "spinCount")} 抽 · 获得 {JsonData.Number(result, "silverGain"):N0} 银元", 16, GameUi.Gold, true),
                    GameUi.Text($"免费 {JsonData.Number(result, "freeSpinCount")} 抽 · 实际消耗 {JsonData.Number(result, "costAmount"):N0} 银元", 12, GameUi.Muted),
                    GameUi.ColoredText(icon + " " + label, 17, JsonData.Flag(animation, "rare") ? GameUi.Gold : GameUi.Cyan, true)
                );
                // In batch mode one representative prize stands for the whole batch, so a note
                // explains that the silver shown is the batch total.
                if (JsonData.Text(JsonData.Get(result, "animation"), "mode").Equals("batch", StringComparison.OrdinalIgnoreCase))
                {
                    resultContent.Children.Add(GameUi.Text("指针展示本批代表奖项，银元为整批结算合计。", 12, GameUi.Muted));
                }
                actionPanel.Children.Add(GameUi.Card(resultContent, "#7B6944", 18));
            }
            var prizePanel = GameUi.Stack(GameUi.Text("今日奖励", 20, GameUi.Cyan, true));
            foreach (var prize in prizes)
            {
                prizePanel.Children.Add(GameUi.ColoredText($"{JsonData.Text(prize, "icon")}  {JsonData.Text(prize, "label")} · {JsonData.Text(prize, "description")}", 13));
            }
            actionPanel.Children.Add(GameUi.Card(prizePanel, "#284353", 18));
            var historyPanel = GameUi.Stack(GameUi.Text("最近抽奖", 20, GameUi.Cyan, true));
            // Only the first ten records are shown, each as an expander. Its body lists "summary"
            // entries when there are any, otherwise "hits", and a missing count shows as 1.
            foreach (var record in JsonData.Array(lucky, "recent").Take(10))
            {
                var hitsPanel = GameUi.Stack(
                    GameUi.Text($"免费 {JsonData.Number(record, "freeSpinCount")} 次 · 消耗 {JsonData.Number(record, "costAmount"):N0} 银元", 12, GameUi.Muted)
                );
                foreach (var hit in JsonData.Array(record, "summary").Length > 0 ? JsonData.Array(record, "summary") : JsonData.Array(record, "hits"))
                {
                    hitsPanel.Children.Add(GameUi.Text($"{JsonData.Text(hit, "label")} × {JsonData.Number(hit, "count", 1)}", 12));
                }
                historyPanel.Children.Add(new Expander
                {
                    Header = GameUi.Text($"{JsonData.Number(record, "spinCount")} 抽 · 获得 {JsonData.Number(record, "silverGain"):N0} 银元", 13),
                    Content = hitsPanel,
                    Margin = new Thickness(0, 6, 0, 6)
                });
            }
            // This checks the full recent array, so the empty notice appears only when the server
            // sent no records at all.
            if (JsonData.Array(lucky, "recent").Length == 0)
            {
                historyPanel.Children.Add(GameUi.Text("暂无抽奖记录", 13, GameUi.Muted));
            }
            var historyCard = GameUi.Card(historyPanel, "#284353", 18);
            actionPanel.Children.Add(historyCard);
            // The spin card is capped at 390 wide and left-aligned. The intro card goes above the
            // two-part panel that holds the spin card and the action column.
            spinCard.MaxWidth = 390; spinCard.HorizontalAlignment = HorizontalAlignment.Left;
            DetailBody.Children.Add(intro);
            DetailBody.Children.Add(new LuckyPagePanel(spinCard, actionPanel));
        }

        private void RenderOther(JsonElement root)
        {
            // Every render stamps the local sync time, whatever the game kind.
            Status.Text = $"状态已同步 · {DateTime.Now:HH:mm:ss}";
            if (_kind == "lucky")
            {
                var lucky = JsonData.Get(root, "lucky");
                var result = JsonData.Get(root, "result");
                // The defaults here are 2000 silver per spin and 100 spins at most when the server
                // leaves those fields out.
                GameSummary.Text = $"免费 {JsonData.Number(lucky, "freeSpins")} 抽 · 每抽 {JsonData.Number(lucky, "costPerSpin", 2000):N0} 银元 · 单次最多 {JsonData.Number(lucky, "maxSpins", 100)} 抽";
                Players.ItemsSource = JsonData.Array(lucky, "prizes").Select(p => $"{JsonData.Text(p, "icon")} {JsonData.Text(p, "label")} · {JsonData.Text(p, "description")}").ToArray();
                // Hand is updated only when a result object exists; otherwise it keeps its
                // previous text.
                if (result.ValueKind == JsonValueKind.Object) Hand.Text = $"获得 {JsonData.Number(result, "silverGain"):N0} 银元 · 消耗 {JsonData.Number(result, "costAmount"):N0}";
                AddAction("转动轮盘", () =>
                {
                    var dialog = new FormDialog(this, "幸运轮盘", 540);
                    var count = dialog.Field("抽奖次数", "1");
                    dialog.Text(GameSummary.Text);
                    // The notice changes only for counts in range, so an invalid entry leaves the
                    // last estimate on screen.
                    count.TextChanged += delegate
                    {
                        if (int.TryParse(count.Text, out int requested) && requested > 0 && requested <= JsonData.Number(lucky, "maxSpins", 100))
                        {
                            dialog.Notice($"预计消耗 {Math.Max(0, requested - JsonData.Number(lucky, "freeSpins")) * JsonData.Number(lucky, "costPerSpin", 2000):N0} 银元，最终以服务端结算为准。");
                        }
                    };
                    // The key is made once per opening of the dialog, so repeated submits from the
                    // same dialog send the same key.
                    string key = "windows_" + Guid.NewGuid().ToString("N");
                    dialog.OnSubmit(async () =>
                    {
                        if (!int.TryParse(count.Text, out int spins) || spins < 1 || spins > JsonData.Number(lucky, "maxSpins", 100)) throw new InvalidOperationException("抽奖次数超出范围。");
                        var response = await Portal.LuckySpinAsync(spins, key, _lifetime.Token);
                        Render(response);
                        await Main.RefreshAfterGameAsync();
                    });
                    // ShowDialog blocks until the dialog closes, so the completed task is returned
                    // only after that.
                    dialog.ShowDialog();
                    return Task.CompletedTask;
                });
                History.ItemsSource = JsonData.Array(lucky, "recent").Select(h => $"{JsonData.Number(h, "spinCount")} 抽 · 免费 {JsonData.Number(h, "freeSpinCount")} · 获得 {JsonData.Number(h, "silverGain"):N0} · 消耗 {JsonData.Number(h, "costAmount"):N0}").ToArray();
                return;
            }
            if (_kind == "horse")
            {
                var horse = JsonData.Get(root, "horse");
                var profile = JsonData.Get(horse, "profile");
                var state = JsonData.Get(profile, "state");
                GameSummary.Text = $"{JsonData.Text(profile, "horse_name", "尚未认养")} · 等级 {JsonData.Number(profile, "level", 1)} · {JsonData.Text(state, "label")} · 胜 {JsonData.Number(profile, "win_count")} / 场 {JsonData.Number(profile, "race_count")}";
                Hand.Text = $"体力 {JsonData.Number(profile, "stamina")} · 心情 {JsonData.Number(profile, "mood")} · 饱食 {JsonData.Number(profile, "satiety")}";
                // Adoption is offered when there is no profile object or the horse name is empty.
                // Every other action requires an existing horse.
                if (profile.ValueKind != JsonValueKind.Object || JsonData.Text(profile, "horse_name").Length == 0)
                {
                    AddAction("认养", () => HorseDialogAsync("adopt", "认养马匹", true));
                }
                else
                {
                    AddAction("改名", () => HorseDialogAsync("rename", $"改名 · {JsonData.Number(profile, "renameCost"):N0} 银元", true));
                    // A dead horse can only be revived. A living one gets walking, a feed action
                    // for each feed item, and race actions.
                    if (JsonData.Flag(state, "isDead"))
                    {
                        AddAction("复活", () => HorseDialogAsync("revive", $"复活 · {JsonData.Number(profile, "reviveCost"):N0} 银元"));
                    }
                    else
                    {
                        AddAction("遛马", () => HorseDialogAsync("walk", "遛马"));
                        // Each feed action passes the feed's "key" as the value and submits
                        // without a form.
                        foreach (var feed in JsonData.Array(horse, "feeds")) { AddAction($"{JsonData.Text(feed, "label")} · {JsonData.Number(feed, "amount"):N0}", () => HorseDialogAsync("feed", "喂养：" + JsonData.Text(feed, "label"), false, JsonData.Text(feed, "key"))); }
                        var comp = JsonData.Get(horse, "competitions"); var match = JsonData.Get(comp, "match"); var official = JsonData.Get(comp, "official");
                        // The player race button disappears once joined. Joining an active match
                        // submits directly, while creating one ("start") opens a form asking for
                        // the entry amount.
                        if (!JsonData.Flag(match, "joined")) AddAction(JsonData.Flag(match, "active") ? "加入玩家赛" : "创建玩家赛", () => HorseDialogAsync(JsonData.Flag(match, "active") ? "join" : "start", "玩家赛", race: true));
                        // The official race button switches between joining and leaving based on
                        // the current joined flag.
                        AddAction(JsonData.Flag(official, "joined") ? "退出官方赛" : "加入官方赛", () => HorseDialogAsync(JsonData.Flag(official, "joined") ? "official_leave" : "official_join", "官方赛", race: true));
                        Players.ItemsSource = new[] { $"玩家赛 #{JsonData.Number(match, "roundId")} · {JsonData.Text(match, "status")} · {JsonData.Number(match, "entrantCount")} 人 · {JsonData.Number(match, "amount"):N0} 银元", $"官方赛 #{JsonData.Number(official, "roundId")} · {JsonData.Text(official, "status")} · {JsonData.Number(official, "entrantCount")} 人" };
                    }
                }
                // History entries may be plain strings or objects. Objects use their "label", or
                // fall back to "#roundId · winner".
                History.ItemsSource = JsonData.Array(horse, "history").Select(h => h.ValueKind == JsonValueKind.String ? h.GetString() : JsonData.Text(h, "label", $"#{JsonData.Number(h, "roundId")} · {JsonData.Text(h, "winner")}")).ToArray();
                return;
            }
            // Any kind other than lucky or horse is rendered as the dice-betting round.
            var current = JsonData.Get(root, "currentRound");
            var cookie = JsonData.Get(root, "cookie");
            var auto = JsonData.Get(root, "autoBet");
            GameSummary.Text = $"{JsonData.Text(current, "title", "暂无可下注主题")} · {(JsonData.Flag(current, "canBet") ? "可下注" : "已关闭")} · Cookie {JsonData.Text(cookie, "status")} · 魔力 {JsonData.Text(root, "magic", "—")}";
            Hand.Text = $"自动下注 {JsonData.Text(auto, "status")} · 已完成 {JsonData.Number(auto, "completedRounds")}/{JsonData.Number(auto, "totalRounds")}";
            Players.ItemsSource = JsonData.Array(current, "myBets").Select(b => $"我的下注：{JsonData.Text(b, "kind")} · {JsonData.Number(b, "amount"):N0} 魔力").ToArray();
            History.ItemsSource = JsonData.Array(root, "records").Select(h => $"{JsonData.Text(h, "title")} · {JsonData.Text(h, "result")} · {JsonData.Text(h, "dice")} · 盈亏 {JsonData.Text(h, "profitLoss", "—")}").ToArray();
            // The dice action buttons are added separately from the summary text.
            RenderDiceActions(root);
        }

        /// <summary>
        /// Only name actions (adopt and rename) and "start" open a form. Every other action is
        /// forwarded at once to SubmitHorseAsync.
        /// </summary>
        private Task HorseDialogAsync(string action, string title, bool askName = false, string value = "", bool race = false)
        {
            if (!askName && action != "start") return SubmitHorseAsync(action, value, race, 0);
            var dialog = new FormDialog(this, title, 540);
            // The field asks for a name or for an entry amount that defaults to "100". The early
            // return above means input is never null when used.
            var input = askName ? dialog.Field("马匹名称") : action == "start" ? dialog.Field("参赛银元", "100") : null;
            dialog.Text("填写参数后直接提交到社区服务端。");
            // The key is fixed for this dialog, so retries after a failed submit reuse it.
            string key = "windows_" + Guid.NewGuid().ToString("N");
            dialog.OnSubmit(async () =>
            {
                long amount = 0;
                // The amount is parsed and checked only for "start"; other actions send 0.
                if (action == "start" && (!long.TryParse(input.Text, out amount) || amount <= 0)) throw new InvalidOperationException("请输入有效参赛金额。");

                if (askName && string.IsNullOrWhiteSpace(input.Text))
                {
                    throw new InvalidOperationException("请输入马匹名称。");
                }
                // Name actions send the trimmed input. Others send the value the caller passed,
                // such as a feed key, together with the race flag and amount.
                var response = await Portal.HorseActionAsync(action, askName ? input.Text.Trim() : value, race, amount, key, _lifetime.Token);
                Render(response);
                await Main.RefreshAfterGameAsync();
            });
            dialog.ShowDialog();
            return Task.CompletedTask;
        }
    }
}
