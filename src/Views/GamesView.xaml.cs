/*
 * Builds the dice and horse parts of the games page from server JSON and sends the user's actions
 * through RunAsync. RenderDicePage fills DetailBody with bet, auto-bet, streak and record cards,
 * and saves the user's choices in LocalPreferences, where SubmitDicePageAsync reads them to place
 * the bets or start the automation. StartDropMonitor sets up the drop pop-up and a polling timer.
 * On each tick PollGameDropsAsync fetches drops, lets _dropQueue pick one to show, confirms it and
 * shows the toast. When the signed-in user changes, ResetDropOwner bumps _dropGeneration so that polls
 * started for the old user throw their results away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text.Json;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    /// <summary>
    /// Lays out the whole dice page by appending cards to DetailBody. The JsonData.Text and Number
    /// calls carry the placeholder shown when a field is absent, such as 尚未读取到开放主题 for a missing
    /// round title.
    /// </summary>
    private void RenderDicePage(JsonElement root)
    {
        JsonElement round = JsonData.Get(root, "currentRound");
        JsonElement cookie = JsonData.Get(root, "cookie");
        JsonElement auto = JsonData.Get(root, "autoBet");

        // The badge text and its colour both follow cookie.configured, which also gates the submit
        // and auto-start buttons further down.
        DetailBody.Children.Add(GameUi.Card(GameUi.Stack(
            GameUi.Text("🎲 OBVIREL 论坛骰子", 24, bold: true),
            GameUi.Text("由 VPS 读取论坛开奖记录并提交回帖", 12, GameUi.Muted),
            GameUi.Badge(JsonData.Flag(cookie, "configured")
                ? "Cookie 正常" : "需要 Cookie",
                JsonData.Flag(cookie, "configured")
                    ? GameUi.Mint : GameUi.Color("#FF7588"))),
            "#284353"));

        var status = GameUi.Stack(
            GameUi.Text("当前下注主题", 20, bold: true),
            GameUi.Text(JsonData.Text(round, "title", "尚未读取到开放主题"), 15,
                bold: true),
            GameUi.Row(
                GameUi.Badge(JsonData.Flag(round, "canBet")
                    ? "开放下注" : "等待开奖"),
                GameUi.Text("魔力 " + JsonData.Text(root, "magic", "—"),
                    13, GameUi.Gold)));

        // Adds one line for each bet already placed this round; N0 groups the amount by thousands,
        // so 1500 shows as 1,500.
        foreach (JsonElement bet in JsonData.Array(round, "myBets"))
        {
            status.Children.Add(GameUi.Text(
                $"已下注：{JsonData.Text(bet, "kind")} " +
                $"{JsonData.Number(bet, "amount"):N0}",
                12, GameUi.Gold));
        }

        // Keeps each kind together with its checkbox and amount box so UpdateTotal can read them.
        // The submit path does not use this list; it reads the choices saved below.
        var form = new List<(string Kind, CheckBox Checked,
            System.Windows.Controls.TextBox Amount)>();
        var grid = new UniformGrid { Columns = 2 };
        // Each kind's checked state and amount are saved under dice.selected.<kind> and
        // dice.amount.<kind>, so the form comes back as the user left it when the page is rebuilt.
        // The amount defaults to 100.
        foreach (var kind in new[] { "小", "大", "豹子", "顺子" })
        {
            var check = new CheckBox
            {
                Content = kind,
                IsChecked = LocalPreferences.Read("dice.selected." + kind, false),
                Margin = new Thickness(0, 10, 8, 8)
            };
            check.Checked += (_, _) =>
                LocalPreferences.Save("dice.selected." + kind, true);
            check.Unchecked += (_, _) =>
                LocalPreferences.Save("dice.selected." + kind, false);
            var amount = GameUi.Amount(
                LocalPreferences.Read("dice.amount." + kind, "100"),
                value => LocalPreferences.Save("dice.amount." + kind, value));
            amount.Width = 120;
            form.Add((kind, check, amount));
            grid.Children.Add(GameUi.Card(
                GameUi.Row(check, amount), "#23465B", 10));
        }
        var total = GameUi.Text("", 16, GameUi.Gold, true);
        // Counts the checked kinds and sums their amounts. A checked amount that does not parse as
        // a long adds 0 but still counts as a bet: 小 checked with 100 and 大 checked with "abc"
        // gives 本轮合计：100 魔力（2 笔）.
        void UpdateTotal()
        {
            long checkedCount = form.Count(item => item.Checked.IsChecked == true);
            long sum = form.Where(item => item.Checked.IsChecked == true)
                .Sum(item => long.TryParse(item.Amount.Text, out var value)
                    ? value : 0);
            total.Text = checkedCount == 0 ? "请选择下注选项"
                : $"本轮合计：{sum:N0} 魔力（{checkedCount} 笔）";
        }
        // The handlers are attached only after the whole form list is built, because UpdateTotal
        // reads every entry. The direct call after the loop sets the starting text.
        foreach (var item in form)
        {
            item.Amount.TextChanged += (_, _) => UpdateTotal();
            item.Checked.Checked += (_, _) => UpdateTotal();
            item.Checked.Unchecked += (_, _) => UpdateTotal();
        }
        UpdateTotal();
        // Submitting is enabled only when the round reports canBet and the cookie reports
        // configured.
        var betCard = GameUi.Card(GameUi.Stack(
            GameUi.Text("本轮下注", 20, bold: true),
            GameUi.Text("多选按 30 秒间隔依次回帖", 12, GameUi.Muted),
            grid, total,
            GameUi.Button("提交下注", () => RunAsync(() => SubmitDicePageAsync(false)),
                primary: true,
                enabled: JsonData.Flag(round, "canBet") &&
                         JsonData.Flag(cookie, "configured"))), "#7B6944");

        var autoBox = GameUi.Stack(
            GameUi.Text("自动下注", 20, bold: true),
            GameUi.Badge(JsonData.Text(auto, "status", "未开启")),
            GameUi.Text(
                $"已完成 {JsonData.Number(auto, "completedRounds")}/" +
                $"{(JsonData.Number(auto, "totalRounds") > 0 ? JsonData.Number(auto, "totalRounds").ToString() : "∞")} 轮",
                12, GameUi.Muted));
        // The rounds text is saved exactly as typed. SubmitDicePageAsync checks it only when
        // automation starts.
        var rounds = GameUi.Amount(LocalPreferences.Read("dice.rounds", "5"),
            value => LocalPreferences.Save("dice.rounds", value));
        autoBox.Children.Add(GameUi.Text("轮数（0 = 持续运行）", 12, GameUi.Muted));
        autoBox.Children.Add(rounds);
        var pauses = new WrapPanel();
        // Each pause box is saved under dice.pause.<kind>, where SubmitDicePageAsync reads the pause
        // conditions it sends.
        foreach (var kind in new[] { "小", "大", "豹子", "顺子" })
        {
            var check = new CheckBox
            {
                Content = "命中" + kind + "暂停",
                IsChecked = LocalPreferences.Read("dice.pause." + kind, false),
                Margin = new Thickness(0, 0, 12, 10)
            };
            check.Checked += (_, _) =>
                LocalPreferences.Save("dice.pause." + kind, true);
            check.Unchecked += (_, _) =>
                LocalPreferences.Save("dice.pause." + kind, false);
            pauses.Children.Add(check);
        }
        autoBox.Children.Add(pauses);
        var state = JsonData.Text(auto, "status", "");
        // A session in RUNNING, PAUSED or ERROR gets buttons that send toggle or stop. Any other
        // status, including an empty one, gets a start button that is gated only on the cookie,
        // not on canBet.
        if (state is "RUNNING" or "PAUSED" or "ERROR")
        {
            autoBox.Children.Add(GameUi.Row(
                GameUi.Button(state is "RUNNING" ? "暂停" : "继续",
                    () => UpdateAutoAsync("toggle")),
                GameUi.Button("停止",
                    () => UpdateAutoAsync("stop"))));
        }
        else
        {
            autoBox.Children.Add(GameUi.Button("开始自动下注",
                () => RunAsync(() => SubmitDicePageAsync(true)), primary: true,
                enabled: JsonData.Flag(cookie, "configured")));
        }
        autoBox.Children.Add(GameUi.Text(
            JsonData.Text(auto, "message", ""), 12, GameUi.Muted));

        JsonElement stats = JsonData.Get(root, "statistics");
        JsonElement missing = JsonData.Get(stats, "missingStreaks");
        JsonElement exact = JsonData.Get(stats, "exactKinds");
        var currentMisses = GameUi.Stack(GameUi.Text("当前未出轮数", 20,
            GameUi.Gold, true), GameUi.Text(
            $"校验 {JsonData.Number(stats, "historyCount")} 条", 12,
            GameUi.Muted));
        // For each kind, the exactKinds flag picks the wording 已连续 or 至少连续 placed before the
        // missingStreaks count.
        foreach (var name in new[] { "小", "大", "豹子", "顺子" })
        {
            currentMisses.Children.Add(GameUi.Text(
                $"{name}    {(JsonData.Flag(exact, name) ? "已连续" : "至少连续")} {JsonData.Number(missing, name)} 轮未出", 14));
        }

        var records = GameUi.Stack(GameUi.Text("最近开奖", 20, GameUi.Cyan, true));
        // At most 30 records are shown. The empty notice below checks the full array, so it
        // appears only when there are no records at all.
        foreach (JsonElement record in JsonData.Array(root, "records").Take(30))
        {
            records.Children.Add(GameUi.Card(GameUi.Stack(
                GameUi.Text(JsonData.Text(record, "title"), 14, bold: true),
                GameUi.Text(JsonData.Text(record, "dice") + " · " +
                    JsonData.Text(record, "at"), 12, GameUi.Muted),
                GameUi.Text(JsonData.Text(record, "result") + " · 本期盈亏 " +
                    JsonData.Text(record, "profitLoss", "—"), 13, GameUi.Gold)),
                "#23465B", 12));
        }
        if (JsonData.Array(root, "records").Length == 0)
        {
            records.Children.Add(GameUi.Text("暂无开奖记录", 13, GameUi.Muted));
        }

        // Builds two columns: the status, bet and auto-bet cards on the left, and the miss streaks
        // and recent records on the right.
        DetailBody.Children.Add(GameUi.Columns(
            GameUi.Stack(GameUi.Card(status, "#284353"), betCard,
                GameUi.Card(autoBox, "#284353")),
            GameUi.Stack(GameUi.Card(currentMisses, "#7B6944"),
                GameUi.Card(records, "#284353"))));
    }

    /// <summary>
    /// The dice page's automation buttons: "toggle" pauses a RUNNING session and resumes any other
    /// (as the page's status shows it); other actions are sent as they are.
    /// </summary>
    private Task UpdateAutoAsync(string action) => RunAsync(() => DiceControlAsync(action != "toggle" ? action
        : JsonData.Text(JsonData.Get(_root, "autoBet"), "status") == "RUNNING" ? "pause" : "resume"));

    /// <summary>
    /// Sets up the drop pop-up. It spans _dropToast over three rows at Z-index 100, makes
    /// _dropClose hide it on its first tick, and starts _dropPoll.
    /// </summary>
    private void StartDropMonitor()
    {
        Grid.SetRowSpan(_dropToast, 3);
        Panel.SetZIndex(_dropToast, 100);
        Surface.Children.Add(_dropToast);
        _dropClose.Tick += (_, _) =>
        {
            _dropToast.Visibility = Visibility.Collapsed;
            _dropClose.Stop();
        };
        // The control follows Profile and IsAuthenticated changes only if Main is already set at
        // this point. Each such change calls ResetDropOwner, which returns early when the owner is
        // unchanged.
        if (Main is { } main)
        {
            main.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is "Profile" or "IsAuthenticated")
                {
                    ResetDropOwner();
                }
            };
        }
        _dropPoll.Tick += async (_, _) => await PollGameDropsAsync();
        _dropPoll.Start();
        // Unloading stops both timers; the handlers attached above stay in place.
        Unloaded += (_, _) =>
        {
            _dropPoll.Stop();
            _dropClose.Stop();
        };
    }

    /// <summary>
    /// Replaces the toast content and restarts _dropClose by stopping and starting it. It also sets
    /// _dropExpires to five seconds from now in Unix milliseconds, after which PollGameDropsAsync
    /// hides the toast.
    /// </summary>
    private void ShowDropToast(Models.GameDropEvent drop)
    {
        _dropToast.Child = GameUi.Stack(
            new ChatMessageText
            {
                MessageText = "🎮 游戏掉落",
                FontSize = 16,
                Foreground = GameUi.Gold,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            },
            GameUi.Text($"+{drop.Amount:N0} 银元", 30, GameUi.Mint, true),
            GameUi.Text(drop.Message, 12),
            GameUi.Text("已直接到账，无需确认", 11, GameUi.Muted));
        _dropClose.Stop();
        _dropClose.Start();
        _dropExpires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000;
        _dropToast.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The owner is the signed-in uid, or 0 when signed out. Bumping _dropGeneration makes polls
    /// still awaiting for the previous owner drop their results. Setting _lastDropRead to 0 lets
    /// the next poll read at once, and the reset queue takes its first batch as the starting point.
    /// </summary>
    private void ResetDropOwner()
    {
        long owner = Main?.IsAuthenticated == true ? Main.Profile.Uid : 0;
        if (_dropQueue.Owner == owner) return;
        _dropGeneration++;
        _dropQueue.Reset(owner);
        _lastDropRead = 0;
        _dropClose.Stop();
        _dropToast.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows a 0–100 stat as a label plus a bar, clamping values outside that range for both. 130
    /// displays 100/100 and -5 displays 0/100. FindResource throws if DownloaderProgress is not
    /// found.
    /// </summary>
    private UIElement HorseStat(string title, long value)
    {
        var bar = new ProgressBar
        {
            Style = (Style)FindResource("DownloaderProgress"),
            Minimum = 0,
            Maximum = 100,
            Value = Math.Clamp(value, 0, 100),
            Height = 5,
            Foreground = GameUi.Mint,
            Margin = new Thickness(0, 0, 0, 10)
        };
        return GameUi.Stack(GameUi.Text($"{title}    {Math.Clamp(value, 0, 100)}/100", 12, GameUi.Muted), bar);
    }

    /// <summary>
    /// Appends the horse section to the given panel. With no horse object, only a sync notice is
    /// shown. Without a horse_name, the three stat bars still appear but the care and race controls
    /// are skipped.
    /// </summary>
    private void AddHorseLobby(StackPanel panel, JsonElement root)
    {
        JsonElement horse = JsonData.Get(root, "horse");
        if (horse.ValueKind != JsonValueKind.Object)
        {
            panel.Children.Add(GameUi.Text("马匹状态、养护次数和赛事信息会从服务端同步。", 13, GameUi.Muted));
            return;
        }
        JsonElement profile = JsonData.Get(horse, "profile");
        bool adopted = JsonData.Text(profile, "horse_name").Length > 0;
        panel.Children.Add(GameUi.Text(adopted
            ? $"{JsonData.Text(profile, "horse_name")} · Lv.{JsonData.Number(profile, "level", 1)} · {JsonData.Number(profile, "win_count")} 胜"
            : "我的马厩 · 认养一匹马并参加比赛", 14, bold: true));

        var attributes = new UniformGrid { Columns = 3 };
        foreach ((string key, string label) in new[] { ("stamina", "体力"), ("mood", "心情"), ("satiety", "饱腹") })
        {
            attributes.Children.Add(new Border { Child = HorseStat(label, JsonData.Number(profile, key)), Margin = new Thickness(0, 0, 10, 0) });
        }
        panel.Children.Add(attributes);

        if (!adopted) return;
        JsonElement[] feeds = JsonData.Array(horse, "feeds");
        JsonElement stats = JsonData.Get(horse, "stats");
        // The isDead flag in profile.state (false by default) locks feeding, walking and both race
        // buttons.
        bool locked = JsonData.Flag(JsonData.Get(profile, "state"), "isDead", false);
        var picker = new System.Windows.Controls.ComboBox { ItemsSource = feeds.Select(feed => $"{JsonData.Text(feed, "label")} · {JsonData.Number(feed, "amount"):N0}").ToArray(), MinWidth = 140, Height = 34, Margin = new Thickness(0, 0, 10, 8) };
        // The saved feed index is clamped to the current list, so a saved 4 with two feeds selects
        // 1. Math.Max keeps the upper bound at 0 when there are no feeds.
        picker.SelectedIndex = Math.Clamp(LocalPreferences.Read<int>("games.horseFeed", 0), 0, Math.Max(0, feeds.Length - 1));
        picker.SelectionChanged += (_, _) => LocalPreferences.Save("games.horseFeed", picker.SelectedIndex);
        // Today's counts fall back to feedCount and walkCount, and the limits default to 3 feeds
        // and 4 walks. A button is disabled once its count reaches the limit, for example 3 of 3
        // feeds.
        panel.Children.Add(GameUi.Row(
            picker,
            GameUi.Button("喂马", () => HorseCareAsync("feed"), enabled: feeds.Length > 0 && !locked &&
                JsonData.Number(stats, "feedCountToday", JsonData.Number(stats, "feedCount")) < JsonData.Number(stats, "feedMax", 3)),
            GameUi.Button("遛马", () => HorseCareAsync("walk"), enabled: !locked && JsonData.Number(stats, "walkCountToday", JsonData.Number(stats, "walkCount")) < JsonData.Number(stats, "walkMax", 4))));
        panel.Children.Add(GameUi.Text($"今日喂养 {JsonData.Number(stats, "feedCountToday", JsonData.Number(stats, "feedCount"))}/{JsonData.Number(stats, "feedMax", 3)} · 遛马 {JsonData.Number(stats, "walkCountToday", JsonData.Number(stats, "walkCount"))}/{JsonData.Number(stats, "walkMax", 4)}", 11, GameUi.Muted));

        JsonElement competitions = JsonData.Get(horse, "competitions");
        panel.Children.Add(GameUi.Text($"玩家赛 #{JsonData.Number(JsonData.Get(competitions, "match"), "roundId")} · {JsonData.Text(JsonData.Get(competitions, "match"), "status", "未开赛")}", 12, GameUi.Muted));
        panel.Children.Add(GameUi.Text("当日官方赛马 · " + JsonData.Text(JsonData.Get(competitions, "official"), "status", "等待同步"), 12, GameUi.Muted));
        var race = GameUi.Amount(LocalPreferences.Read("games.horseRaceAmount", "100"), value => LocalPreferences.Save("games.horseRaceAmount", value));
        JsonElement match = JsonData.Get(competitions, "match"), official = JsonData.Get(competitions, "official");
        // The match button reads 已报名 when the match is active and joined, and is then disabled. It
        // reads 参加玩家赛 when active but not joined, and 快捷创建养马赛 otherwise. HorseRaceAsync receives
        // the active and joined flags.
        panel.Children.Add(GameVisuals.QuickRow(race, GameUi.Button(
            JsonData.Flag(match, "active")
                ? JsonData.Flag(match, "joined") ? "已报名" : "参加玩家赛"
                : "快捷创建养马赛",
            () => HorseRaceAsync(JsonData.Flag(match, "active"),
                JsonData.Flag(match, "joined")),
            primary: true, enabled: !locked && !JsonData.Flag(match, "joined"))));
        // The official-race button always passes true as the first argument and the joined flag as
        // the second, and marks the race as the official one; it is labelled 退出官方赛 once joined.
        panel.Children.Add(GameUi.Button(JsonData.Flag(official, "joined") ? "退出官方赛" : "立即报名官方赛", () => HorseRaceAsync(true, JsonData.Flag(official, "joined"), official: true), enabled: !locked));
    }

    /// <summary>
    /// The lobby card's race buttons. The horse game opens first, so the reply renders as the horse
    /// page rather than as the game shown before. The official race is joined, or left once joined.
    /// The player match takes the entry last typed in the card (kept in games.horseRaceAmount): one
    /// below 100 is refused in Status; it joins the active match, or creates one.
    /// </summary>
    private async Task HorseRaceAsync(bool active, bool joined, bool official = false)
    {
        if (official)
        {
            await OpenGameAsync("horse", 0, false);
            await RunAsync(() => HorseActionAsync(joined ? "official_leave" : "official_join", "", true));
            return;
        }
        if (!long.TryParse(LocalPreferences.Read("games.horseRaceAmount", "100"), out var amount) || amount < 100)
        {
            Status.Text = "报名額应至少为 100 银元。";
            Status.Visibility = Visibility.Visible;
            return;
        }
        if (!active)
        {
            await RunAsync(() => QuickCreateHorseAsync(amount));
            return;
        }
        await OpenGameAsync("horse", 0, false);
        await RunAsync(() => HorseActionAsync("join", "", true, amount));
    }

    /// <summary>
    /// The lobby card's care buttons, after the horse game opens: "feed" gives the feed picked in
    /// the card (its index kept in games.horseFeed) by its key; "walk" walks the horse.
    /// </summary>
    private async Task HorseCareAsync(string action)
    {
        var feeds = JsonData.Array(JsonData.Get(_lobby.GetValueOrDefault("horse"), "horse"), "feeds");
        var key = action == "feed" && feeds.Length > 0 ? JsonData.Text(feeds[Math.Clamp(LocalPreferences.Read<int>("games.horseFeed", 0), 0, feeds.Length - 1)], "key") : "";
        await OpenGameAsync("horse", 0, false);
        await RunAsync(() => HorseActionAsync(action, key));
    }
}
