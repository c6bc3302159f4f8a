/*
 * Builds the horse-stable detail page from a server JSON snapshot, opens games from route
 * strings, and keeps the lobby's game cards current. Every horse button goes through
 * HorseActionAsync, which checks names and then calls SubmitHorseAsync; that posts to the portal,
 * renders the returned outcome and refreshes the main window. UpdateLobbyCard patches one card in
 * _lobbyPanel and BuildLobby rebuilds the whole panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView
{
    /// <summary>
    /// Renders a title card, then a left and right column. The adoption form and the status, race,
    /// care, rename and history cards depend on whether a horse exists. The leaderboard is always
    /// added.
    /// </summary>
    private void RenderHorsePage(System.Text.Json.JsonElement root)
    {
        var horse = JsonData.Get(root, "horse");
        var profile = JsonData.Get(horse, "profile");
        var state = JsonData.Get(profile, "state");
        var stats = JsonData.Get(horse, "stats");
        DetailBody.Children.Add(GameUi.Card(GameUi.Stack(
            GameUi.Text("♞ 我的马厩", 24, GameUi.Gold, true),
            GameUi.Text("官方赛 · Horse2 玩家养马赛 · 赛果自动同步", 13, GameUi.Muted)),
            border: "#7B6944"));
        var left = GameUi.Stack();
        var right = GameUi.Stack();
        // A horse counts as adopted only when profile.horse_name is non-empty; there is no
        // separate flag.
        var adopted = JsonData.Text(profile, "horse_name").Length > 0;
        var dead = JsonData.Flag(state, "isDead");
        if (!adopted)
        {
            // The typed adoption name is saved to local preferences on each change, so it survives
            // a re-render of the page.
            var name = GameUi.Amount(
                LocalPreferences.Read("games.horseAdoption", ""),
                v => LocalPreferences.Save("games.horseAdoption", v));
            name.MaxLength = 12;
            left.Children.Add(GameUi.Card(GameUi.Stack(GameUi.Text("认养你的第一匹马", 20, null, true), GameUi.Text("养马可以参加玩家赛和每日官方赛。马名为 2–12 个字符。", 13, GameUi.Muted), name,
                GameUi.Button("确认认养", () => RunAsync(() => HorseActionAsync("adopt", name.Text.Trim()), true))), border: "#284353"));
        }
        else
        {
            // Status
            var status = GameUi.Stack(
                GameUi.Text($"{JsonData.Text(profile, "horse_name")} · Lv.{JsonData.Number(profile, "level", 1)}", 24, null, true),
                GameUi.Badge(JsonData.Text(state, "label", "状态同步中"), dead ? GameUi.Color("#FF7588") : GameUi.Mint),
                GameUi.Text($"{JsonData.Number(profile, "win_count")} 胜 / {JsonData.Number(profile, "race_count")} 场 · 经验 {JsonData.Number(profile, "exp"):N0}", 12, GameUi.Muted),
                GameUi.Text("余额 " + Main?.BalanceText + " 银元", 16, GameUi.Gold, true));
            foreach (var (key, label) in new[] { ("stamina", "体力"), ("mood", "心情"), ("satiety", "饱腹") })
                status.Children.Add(HorseStat(label, JsonData.Number(profile, key)));
            // Daily counters prefer the "...Today" fields and fall back to the plain counts.
            // Limits default to 3 feeds and 4 walks when the server omits them.
            status.Children.Add(GameUi.Text($"喂养 {JsonData.Number(stats, "feedCountToday", JsonData.Number(stats, "feedCount"))}/{JsonData.Number(stats, "feedMax", 3)} · 遛马 {JsonData.Number(stats, "walkCountToday", JsonData.Number(stats, "walkCount"))}/{JsonData.Number(stats, "walkMax", 4)}", 12, GameUi.Cyan));
            left.Children.Add(GameUi.Card(status, border: "#284353"));
            // Competitions
            var competitionsCard = GameUi.Stack(GameUi.Text("赛马", 20, null, true));
            var competitions = JsonData.Get(horse, "competitions");
            var official = JsonData.Get(competitions, "official");
            var match = JsonData.Get(competitions, "match");
            var cap = JsonData.Number(official, "maxEntrants");
            // The entrant cap is shown only when maxEntrants is above zero; a missing or zero cap
            // prints just the count.
            competitionsCard.Children.Add(GameUi.Text($"每日官方赛 · {JsonData.Text(official, "status")} · {JsonData.Number(official, "entrantCount")} 人{(cap > 0 ? $" / 上限 {cap}" : "")}", 13, GameUi.Gold));
            // The join or leave choice is read from the same snapshot when clicked. A stale page
            // can therefore send the opposite of the server's current state until the next render.
            competitionsCard.Children.Add(GameUi.Button(JsonData.Flag(official, "joined") ? "退出官方赛" : "免费报名", () => RunAsync(() => HorseActionAsync(JsonData.Flag(official, "joined") ? "official_leave" : "official_join", "", true), true), true, !dead, true));
            if (JsonData.Flag(match, "active"))
            {
                competitionsCard.Children.Add(GameUi.Text($"玩家养马赛 #{JsonData.Number(match, "roundId")} · 报名额 {JsonData.Number(match, "amount"):N0} · {JsonData.Number(match, "entrantCount")}/{JsonData.Number(match, "maxEntrants", 6)} 人", 13, GameUi.Cyan));
                // Joining is disabled while the horse is dead or already entered; the button text
                // switches to the joined label.
                competitionsCard.Children.Add(GameUi.Button(JsonData.Flag(match, "joined") ? "已加入" : "加入本局", () => RunAsync(() => HorseActionAsync("join", "", true), true), primary: true, enabled: !dead && !JsonData.Flag(match, "joined")));
            }
            else
            {
                var amount = GameUi.Amount(LocalPreferences.Read("games.horseRaceAmount", "100"), v => LocalPreferences.Save("games.horseRaceAmount", v));
                competitionsCard.Children.Add(GameUi.Text("玩家养马赛 · 报名额", 13, GameUi.Cyan));
                competitionsCard.Children.Add(amount);
                // The entry amount is checked at click time, inside the RunAsync lambda. "50" or
                // "abc" throws before any request, while "100" creates the race and joins it.
                competitionsCard.Children.Add(GameUi.Button("创建并加入", () => RunAsync(() => { if (!long.TryParse(amount.Text, out var value) || value < 100) throw new InvalidOperationException("报名額应至少为 100 银元。"); return QuickCreateHorseAsync(value); }, true), primary: true, enabled: !dead));
            }
            left.Children.Add(GameUi.Card(competitionsCard, border: "#284353"));
            // Feeding
            var feed = GameUi.Stack(GameUi.Text("马匹养护", 20, null, true));
            foreach (var item in JsonData.Array(horse, "feeds"))
                feed.Children.Add(GameUi.Button($"{JsonData.Text(item, "label")} · {JsonData.Number(item, "amount"):N0} 银元", () => RunAsync(() => HorseActionAsync("feed", JsonData.Text(item, "key")), true), primary: false, enabled: !dead && JsonData.Number(stats, "feedCountToday", JsonData.Number(stats, "feedCount")) < JsonData.Number(stats, "feedMax", 3)));
            // A dead horse turns this into an always-enabled revive button. Otherwise it is the
            // walk button, limited by walkCountToday against walkMax.
            feed.Children.Add(GameUi.Button(dead ? "复活" : "遛马", () => RunAsync(() => HorseActionAsync(dead ? "revive" : "walk"), true), enabled: dead || JsonData.Number(stats, "walkCountToday", JsonData.Number(stats, "walkCount")) < JsonData.Number(stats, "walkMax", 4)));
            left.Children.Add(GameUi.Card(feed, border: "#284353"));
            // Rename
            var rename = GameUi.Amount(JsonData.Text(profile, "horse_name"), _ => { });
            rename.MaxLength = 12;
            right.Children.Add(GameUi.Card(GameUi.Stack(GameUi.Text("马匹改名", 20, null, true),
                GameUi.Text($"改名费用 {JsonData.Number(profile, "renameCost"):N0} 银元", 12, GameUi.Muted), rename,
                GameUi.Button("确认改名", () => RunAsync(() => HorseActionAsync("rename", rename.Text.Trim()), true))), border: "#284353"));
            // History
            var history = GameUi.Stack(GameUi.Text("最近赛果", 20, GameUi.Cyan, true));
            // History rows may be plain strings or objects, and only the first 10 are shown. An
            // object without a label shows as "#roundId · winner".
            foreach (var row in JsonData.Array(horse, "history").Take(10))
                history.Children.Add(GameUi.Text(row.ValueKind == System.Text.Json.JsonValueKind.String ? row.GetString()! : JsonData.Text(row, "label", $"#{JsonData.Number(row, "roundId")} · {JsonData.Text(row, "winner")}"), 13, GameUi.Muted));
            if (JsonData.Array(horse, "history").Length == 0)
                history.Children.Add(GameUi.Text("暂无赛果记录", 13, GameUi.Muted));
            right.Children.Add(GameUi.Card(history, border: "#284353"));
        }
        // Leaderboard
        var leaderboard = GameUi.Stack(GameUi.Text("马匹排行榜", 20, GameUi.Cyan, true));
        var leaderboardEntries = JsonData.Array(horse, "leaderboard");
        if (leaderboardEntries.Length == 0)
            leaderboard.Children.Add(GameUi.Text("暂无排行", 13, GameUi.Muted));
        // The rank is the position in the server's order plus one. Each field tries the snake_case
        // key first, then the camelCase key, then a default.
        foreach (var (entry, index) in leaderboardEntries.Take(10).Select((entry, index) => (entry, index)))
            leaderboard.Children.Add(GameUi.Stack(GameUi.Text($"#{index + 1}  {JsonData.Text(entry, "horse_name", JsonData.Text(entry, "horseName", "系统新手马"))} · Lv.{JsonData.Number(entry, "level", 1)}", 14, null, true), GameUi.Text($"马主 {GameIdentity.Name(entry, "神秘马主")} · {JsonData.Number(entry, "win_count", JsonData.Number(entry, "wins"))} 胜 / {JsonData.Number(entry, "race_count", JsonData.Number(entry, "races"))} 场", 12, GameUi.Muted), GameUi.Text(JsonData.Number(entry, "training_points", JsonData.Number(entry, "trainingPoints")).ToString("N0"), 12, GameUi.Cyan)));
        right.Children.Add(GameUi.Card(leaderboard, border: "#284353"));
        DetailBody.Children.Add(GameUi.Columns(left, right));
    }

    private Task HorseActionAsync(string action, string value = "", bool race = false, long amount = 0)
    {
        // Names are checked after trimming, so MaxLength alone does not prevent failure. " a "
        // trims to "a" with length 1 and throws before any request is sent.
        if ((action == "adopt" || action == "rename") && (value.Length < 2 || value.Length > 12)) throw new InvalidOperationException("马名须为 2–12 个字符。");
        return SubmitHorseAsync(action, value, race, amount);
    }

    private async Task SubmitHorseAsync(string action, string value, bool race, long amount)
    {
        // The mutation key is built from every argument, so identical submissions get the same
        // key. The outcome is rendered before the main window refreshes its balance and state.
        var key = MutationKey($"horse:{action}:{race}:{value}:{amount}"); var outcome = await Portal.HorseActionAsync(action, value, race, amount, key, _lifetime.Token); _requestKeys.Complete(key); Render(outcome); await Main.RefreshAfterGameAsync();
    }

    public async Task OpenReadOnlyRouteAsync(string route)
    {
        // _routing stays true for the whole navigation and is cleared in finally, even when
        // opening a game throws.
        _routing = true;
        try
        {
            Main?.NavigateCommand.Execute("Games");
            // Waits while _busy, polling every 100 ms, for at most 200 attempts, which is about 20
            // seconds, then carries on regardless.
            for (var attempt = 0; _busy && attempt < 200; attempt++) await Task.Delay(100);
            if (route == "lobby") { await RefreshLobbyAsync(); return; }
            if (route == "lucky:free") { await OpenGameAsync("lucky", 0, false, true); return; }
            var split = route.Split(':');
            // "texas:42" opens texas with id 42 and a third argument of true. "dice" opens with 0
            // and false. "texas:abc" gets id 0 but still true, because a second part exists.
            await OpenGameAsync(split[0], split.Length > 1 && long.TryParse(split[1], out var round) ? round : 0, split.Length > 1);
        }
        finally { _routing = false; }
    }

    /// <summary>
    /// Any unrecognised kind falls through to the dice entry here, as it also does in Symbol and
    /// Subtitle.
    /// </summary>
    private static string Title(string kind) => kind switch { "zhajinhua" => "炸金花", "showhand" => "梭哈", "tenhalf" => "十点半", "texas" => "德州扑克", "lucky" => "幸运轮盘", "horse" => "养马", "scratch" => "刮刮卡", _ => "论坛骰子" };
    private static string Symbol(string kind) => kind switch { "zhajinhua" => "spade", "showhand" => "cards", "tenhalf" => "ten", "texas" => "cards", "lucky" => "sparkle", "horse" => "horse", "scratch" => "scratch", _ => "dice" };
    private static string Subtitle(string kind) => kind switch { "zhajinhua" => "跨端实时牌桌", "showhand" => "五张比牌 · 四轮下注", "tenhalf" => "轻量庄闲对决", "texas" => "公牌对决 · 主池与边池", "lucky" => "转动今日好运", "horse" => "培养与参加赛事", "scratch" => "九格惊喜 · TG 同步", _ => "论坛下注 · 服务端同步" };

    private void UpdateLobbyCard(string kind)
    {
        var index = Array.IndexOf(_lobbyOrder!, kind);
        // A card holding keyboard focus is not replaced, so a user typing or tabbing inside it is
        // not interrupted.
        if (index < 0 || index >= _lobbyPanel.Children.Count || _lobbyPanel.Children[index] is FrameworkElement { IsKeyboardFocusWithin: true }) return;
        _lobbyPanel.Children.RemoveAt(index);
        _lobbyPanel.Children.Insert(index, ChannelCard(kind));
    }
    /// <summary>
    /// Re-attaches _lobbyPanel if other content replaced it in Channels, then recreates one card
    /// per kind in _lobbyOrder.
    /// </summary>
    private void BuildLobby() { if (!Channels.Children.Contains(_lobbyPanel)) { Channels.Children.Clear(); Channels.Children.Add(_lobbyPanel); } _lobbyPanel.Children.Clear(); foreach (var item in _lobbyOrder!) _lobbyPanel.Children.Add(ChannelCard(item)); }
}
