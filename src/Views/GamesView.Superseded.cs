/*
 * Left out of the build (README, "Files left out of the build"): the first versions of GamesView
 * members and pieces whose other version the build reaches, as the first commit wrote them. Each is
 * preceded by a note naming the version the build reaches and what this one calls that the build
 * does not hold. The first headers of GamesView.xaml.cs and GamesView.Horse.cs, which told of
 * these versions, follow.
 *
 * GamesView.xaml.cs:
 * Builds the dice and horse parts of the games page from server JSON and sends the user's actions
 * back through Main.Api. RenderDicePage fills DetailBody with bet, auto-bet, streak and record
 * cards, and saves the user's choices in LocalPreferences. SubmitDicePageAsync later finds those
 * same controls again in DetailBody, checks them, asks for confirmation, posts a bet or an
 * auto-bet session and then reloads the page. StartDropMonitor sets up the drop pop-up and a
 * polling timer. On each tick PollGameDropsAsync fetches drops, lets _dropQueue pick one to show,
 * confirms it and shows the toast. When the signed-in user changes, ResetDropOwner bumps
 * _dropGeneration so that polls started for the old user throw their results away.
 *
 * GamesView.Horse.cs:
 * Builds the horse-stable detail page from a server JSON snapshot, adds a leaderboard tab strip,
 * opens games from route strings, and keeps the lobby's game cards current. Every horse button
 * goes through HorseActionAsync, which checks names and then calls SubmitHorseAsync; that posts to
 * the portal, renders the returned outcome and refreshes the main window. RefreshLobbyAsync
 * fetches each game kind, stores the response in _lobbyStates, and either patches one card in
 * _lobbyPanel or rebuilds the whole panel. The _lobbyRefreshing flag and the refresh generation
 * keep lobby refreshes from overlapping, and deep refreshes are spaced at least a minute apart.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    // The dice page's submit of GamesView.xaml.cs. The build reaches SubmitDicePageAsync of
    // GamesView.Submit.cs (with this one's confirmation, running check, manual retry through
    // PortalClient.DiceBetVerifyAsync, games/dice/bet?verify=1&retry=, and final message; it sends
    // each bet in turn where this one sends one choices map). This one posts through
    // Main.Api (GetGamesAsync, PostGameAsync with the uid and passkey: dice/bet with a choices map,
    // dice/autobet, bet?verify=1&retry=), Main.RunBusyAsync, AppPage, CurrentPage and
    // LoadCurrentPageAsync, and finds its fields by Tag in DetailBody, none of which the build holds.
    /// <summary>
    /// Reads the page controls back from DetailBody rather than from RenderDicePage's locals, so it
    /// sees whatever DetailBody holds right now. If no dice checkboxes are present, it stops at the
    /// 请至少选择 message.
    /// </summary>
    private async Task SubmitDicePageAsync(bool automation)
    {
        long total = 0;
        var selected = new List<(string Kind, long Amount)>();
        // The exact-match filter keeps the 命中…暂停 pause checkboxes out. Each kind is paired with
        // the first TextBox whose Tag equals 骰子, a space and the kind.
        var form = DetailBody.Descendants<CheckBox>()
            .Where(box => box.Content is string kinds &&
                kinds is "小" or "大" or "豹子" or "顺子")
            .Select(box => new
            {
                Kind = (string)box.Content,
                Check = box,
                Amount = DetailBody.Descendants<System.Windows.Controls.TextBox>()
                    .FirstOrDefault(item => item.Tag is string label &&
                        label == ("骰子 " + (string)box.Content))
            })
            .ToArray();
        foreach (var item in form.Where(item => item.Check.IsChecked == true))
        {
            // A blank, non-numeric, zero or negative amount on any checked kind stops the whole
            // submission before anything is sent. A missing amount box is treated the same way
            // through the null-conditional.
            if (!long.TryParse(item.Amount?.Text.Trim(), out long amount) || amount <= 0)
            {
                await Main!.RunBusyAsync("骰子", async () => await Task.CompletedTask);
                System.Windows.MessageBox.Show("请填写有效的下注金额",
                    "ObviRel 游戏", MessageBoxButton.OK);
                return;
            }
            selected.Add((item.Kind, amount));
            total += amount;
        }
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show("请至少选择一个下注选项",
                "ObviRel 游戏", MessageBoxButton.OK);
            return;
        }
        // Manual bets keep rounds at 1. For automation, the box tagged 自动下注轮数 must parse to 0 or
        // more, where 0 means run until stopped.
        long rounds = 1;
        if (automation)
        {
            var rounds2 = DetailBody.Descendants<System.Windows.Controls.TextBox>()
                .FirstOrDefault(item => item.Tag is string label2 && label2 == "自动下注轮数");
            if (!long.TryParse(rounds2?.Text.Trim(), out rounds) || rounds < 0)
            {
                await Main!.RunBusyAsync("骰子自动下注",
                    async () => await Task.CompletedTask);
                System.Windows.MessageBox.Show("自动下注轮数必须是 0 或正整数",
                    "ObviRel 游戏", MessageBoxButton.OK);
                return;
            }
        }
        // Nothing is sent unless the user answers Yes. The total is the sum of the checked
        // amounts, so 小 100 and 顺子 200 show 300.
        var confirm = System.Windows.MessageBox.Show(
            automation
                ? $"将用 {total:N0} 魔力开始自动下注（每轮 30 秒间隔）。消息内容由本地小程序随机生成，不向论坛透露账号或 Mana。是否继续？"
                : $"将用 {total:N0} 魔力回复论坛下注：{string.Join("、", selected.Select(item => $"{item.Kind} {item.Amount:N0}"))}。是否继续？",
            automation ? "开启骰子自动下注" : "确认骰子下注",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        string action = automation ? "骰子自动下注" : "骰子下注";
        // The server round-trip runs inside Main.RunBusyAsync. The page reload after it runs only
        // once that call has completed.
        await Main!.RunBusyAsync(action, async () =>
        {
            string message;
            if (automation)
            {
                // Before starting, the games list is fetched again and the item whose kind is dice
                // is taken, so the running check uses the current server state rather than the
                // rendered page.
                JsonElement[] items = JsonData.Array(
                    await Main.Api.GetGamesAsync(Main.Profile.Uid,
                        Main.Profile.Passkey), "items");
                JsonElement dice = items.FirstOrDefault(item =>
                    item.ValueKind == JsonValueKind.Object &&
                    item.TryGetProperty("kind", out var kind) &&
                    kind.GetString() == "dice");
                // FirstOrDefault yields a default JsonElement, whose ValueKind is Undefined, when
                // no item matches, so that case also throws here.
                if (dice.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException("没有读取到骰子数据。");
                }
                JsonElement dices = JsonData.Get(dice, "dice");
                JsonElement auto = JsonData.Get(dices, "autoBet");
                string state = JsonData.Text(auto, "status");
                // A session that is already RUNNING or STARTING is not restarted; the user only
                // gets a message telling them to pause or stop it first.
                if (state is "RUNNING" or "STARTING")
                {
                    message = "骰子自动下注会话已经在运行。若要调整选项、轮数或暂停条件，请先在此页面点击“暂停”或“停止”。";
                }
                else
                {
                    // Pause conditions come from the checked 命中…暂停 boxes. The [2..^2] slice drops
                    // two characters from each end, so 命中豹子暂停 becomes 豹子.
                    var body = new
                    {
                        options = selected.Select(item => new
                        {
                            kind = item.Kind,
                            amount = item.Amount
                        }).ToArray(),
                        totalRounds = rounds,
                        intervalMs = 30000,
                        pauseConditions = DetailBody.Descendants<CheckBox>()
                            .Where(box => box.Content is string kinds2 &&
                                kinds2.StartsWith("命中") && kinds2.EndsWith("暂停") &&
                                box.IsChecked == true)
                            .Select(box => ((string)box.Content)[2..^2])
                            .ToArray()
                    };
                    // The reply text is read from the root's message property; GetProperty throws
                    // if that property is absent.
                    message = (await Main.Api.PostGameAsync("dice",
                        Main.Profile.Uid, Main.Profile.Passkey,
                        "autobet", JsonSerializer.Serialize(body)))
                        .RootElement.GetProperty("message").GetString() ?? "";
                }
            }
            else
            {
                // Manual bets go out as one choices object that maps each kind to its amount, for
                // example {"小":100,"顺子":200}.
                var body = new
                {
                    choices = selected.ToDictionary(item => item.Kind,
                        item => item.Amount)
                };
                using var response = await Main.Api.PostGameAsync("dice",
                    Main.Profile.Uid, Main.Profile.Passkey, "bet",
                    JsonSerializer.Serialize(body));
                JsonElement result = response.RootElement.GetProperty("data");
                message = JsonData.Text(result, "message");
                // When the reply sets manualRetry, the user is asked to post the bet by hand. A
                // verify request is then sent with retry=1 when forceRetry is set, and the final
                // message depends on the Yes/No answer.
                if (JsonData.Flag(result, "manualRetry"))
                {
                    // kind and amount are read as text. The diagnostic suffix in the dialog is
                    // left out when either one is empty.
                    string kind = JsonData.Text(result, "kind");
                    string amount = JsonData.Text(result, "amount");
                    System.Windows.MessageBox.Show(
                        $"论坛尚未返回 [quote…]开奖[/quote] 引用编号，系统没有写入 Cookie 验证标记，也不会再次扣费。\n\n请打开论坛骰子页面，手动发送论坛容许的下注消息：小/大/豹子/顺子，并选择上面的金额{(kind.Length == 0 || amount.Length == 0 ? "" : $"（当前诊断：{kind} {amount}）")}。\n\n发送成功后再点击“我已人工发送”；发送失败或金额/选项有误请点击“取消并重试”。最近结构：{JsonData.Text(result, "structure")}",
                        "需要人工验证骰子开奖编号",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning);
                    await Main.Api.PostGameAsync("dice", Main.Profile.Uid,
                        Main.Profile.Passkey,
                        $"bet?verify=1&retry={(JsonData.Flag(result, "forceRetry") ? 1 : 0)}",
                        JsonSerializer.Serialize(new { kind, amount }));
                    message = System.Windows.MessageBox.Show(
                        "请确认这笔骰子是否已经手动发送到论坛。若论坛产生费用但系统没有记录，会导致余额不一致。",
                        "确认骰子下注结果",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes
                        ? "Cookie 已人工验证并锁定；系统将不会再次自动下注这笔费用。"
                        : "已取消等待验证的骰子下注；请修正选项/金额后重新手动发送并点击提交。";
                }
                else
                {
                    message = "下注提交成功。开奖可能有延迟，页面将按轮询状态更新。";
                }
            }
            // The page is switched to GamesLoading before the result message is shown.
            // LoadCurrentPageAsync then rebuilds it once RunBusyAsync returns.
            CurrentPage = AppPage.GamesLoading;
            await Task.CompletedTask;
            System.Windows.MessageBox.Show(message, "ObviRel 游戏",
                MessageBoxButton.OK);
        });
        await LoadCurrentPageAsync(true);
    }

    // The drop poll of GamesView.xaml.cs. The build reaches PollGameDropsAsync of
    // GamesView.Polling.cs over PortalClient.GameDropsAsync (games/drops after a cursor), with this
    // one's back-off, reset on a lost session (a 401), confirm of the shown drop by its id and with
    // no id on the first read and after the shown drop expired (PortalClient.ConfirmGameDropAsync),
    // and next interval from minimumPollMs held to 2–10 s; the drop's id serves as its EventId, the
    // toast's 5 s as its ExpiresAtMs, and the local clock as observedAtMs. This one
    // reads Main.Api's GetGameDropsAsync and ConfirmGameDropAsync (uid, passkey), the drop
    // queue's Accept and RestoreOwner, IsCurrentOwner, ApiAuthenticationException and a drop's
    // EventId and ExpiresAtMs, none of which the build holds.
    /// <summary>
    /// Runs on each _dropPoll tick and returns at once when no user is signed in. generation and
    /// owner are captured before any await, so results can be matched to the user who asked for
    /// them.
    /// </summary>
    private async Task PollGameDropsAsync()
    {
        if (Main is not { IsAuthenticated: true } main)
        {
            return;
        }
        int generation = _dropGeneration;
        long owner = main.Profile.Uid;
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Because && binds tighter than ||, this branch runs when nothing has been read yet,
            // or when an expiry is set and has passed. It confirms with no event id, stores now in
            // both fields and skips the fetch for this tick.
            if (_lastDropRead == 0 || _dropExpires > 0 && now >= _dropExpires)
            {
                await main.Api.ConfirmGameDropAsync(
                    main.Profile.Uid, main.Profile.Passkey, null);
                _lastDropRead = _dropExpires = now;
                return;
            }
            (JsonElement root, IReadOnlyList<Models.GameDropEvent> drops) =
                await main.Api.GetGameDropsAsync(
                    main.Profile.Uid, main.Profile.Passkey);
            // The user may change during the await. Results for a stale owner are dropped, and
            // _dropQueue.RestoreOwner is called instead of accepting them.
            if (!IsCurrentOwner(generation, owner))
            {
                _dropQueue.RestoreOwner();
                return;
            }
            // _dropQueue.Accept returns the drop to show, or null. Only a drop that will be shown
            // is confirmed by its EventId, and ownership is checked again after that await.
            var displayed = _dropQueue.Accept(drops);
            if (displayed is not null)
            {
                await main.Api.ConfirmGameDropAsync(
                    main.Profile.Uid, main.Profile.Passkey,
                    displayed.EventId);
            }
            if (!IsCurrentOwner(generation, owner))
            {
                _dropQueue.RestoreOwner();
                return;
            }
            // The server's minimumPollMs (2500 by default) sets the next interval, clamped to 2–10
            // s, so 500 becomes 2000 and 30000 becomes 10000. observedAtMs, or the local clock
            // when it is absent, becomes _lastDropRead.
            long interval = JsonData.Number(root, "minimumPollMs", 2500);
            _dropPoll.Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(interval, 2000, 10000));
            _lastDropRead = JsonData.Number(root, "observedAtMs",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (displayed is not null)
            {
                _dropExpires = displayed.ExpiresAtMs;
                ShowDropToast(displayed);
            }
        }
        catch (ApiAuthenticationException)
        {
            // An authentication failure resets the queue to owner 0 and hides the toast. Resetting
            // _lastDropRead sends the next signed-in poll through the confirm step.
            _dropQueue.Reset(0);
            _lastDropRead = 0;
            _dropClose.Stop();
            _dropToast.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any other failure is swallowed and only slows polling to 5.5 s, until a successful
            // poll sets the interval again.
            _dropPoll.Interval = TimeSpan.FromSeconds(5.5);
        }
    }

    // The Texas submit of GamesView.Texas.cs. The build reaches SubmitTexasAsync of
    // GamesView.Submit.cs over TexasSession.SubmitAsync (with this one's buy-in, new-table and
    // live-phase checks). This one resumes a table through GameResumeStore.ReadAsync and a session's
    // CreateAsync, OperateAsync, AcknowledgeAsync, ResumedTableId and Snapshot, builds a
    // TexasOperation from a snapshot, and calls Prompt.Confirm, BeginSubscription and
    // HandleResumeFailureAsync, none of which the build holds.
    private async Task SubmitTexasAsync(string action, long amount = 0)
    {
        try
        {
            // Without a session only "create" is accepted, and the buy-in in DockAmount must parse
            // as a positive whole number; "0" or "abc" throws before any request is sent.
            if (_texas is null)
            {
                if (action != "create")
                    throw new InvalidOperationException("请先点击“创建 / 加入牌局”。");
                if (!long.TryParse(DockAmount.Text, out var amount1) || amount1 <= 0)
                    throw new InvalidOperationException("创建牌局必须填写买入银元。");
                // A resumed table id above zero means an older table exists. Declining the prompt
                // skips CreateAsync but still subscribes to the resumed session.
                _texas = await GameResumeStore.ReadAsync("texas", _gameAccountCookie, Portal);
                bool resumed = _texas.ResumedTableId > 0;
                if (!resumed || Prompt.Confirm(this, "只创建新牌局", $"当前有牌局 #{_texas.ResumedTableId}，确认仍创建新牌局？旧牌局会保留在房间列表。"))
                    await _texas.CreateAsync(amount1, resumed, _texas.Snapshot.Self);
                BeginSubscription("texas", _texas);
                Status.Text = $"已进入德州牌局 #{_texas.Snapshot.RoundId}";
                return;
            }

            // An unacknowledged operation is reused as is. Otherwise CreateAsync(1, true, …)
            // fetches the current table so the code below can read its snapshot.
            var operation = _texas.Pending(false) ?? new TexasOperation(await _texas.CreateAsync(1, true, _texas.Snapshot.Self));
            if (_texas.Pending(false) is null)
            {
                var target = operation.Snapshot;
                // Only live phases are accepted; any other phase, such as a settled table, stops
                // here with a message.
                if (target.Phase is not ("waiting" or "joining" or "preflop" or "flop" or "turn" or "river"))
                    throw new InvalidOperationException("这桌已结算，请回到房间列表重新选择当前牌局。");
                // Counts as joined only when self.joined is the JSON literal true. Otherwise
                // "join" is sent whatever button was pressed.
                bool joined = target.ValueKind == JsonValueKind.Object && target.TryGetProperty("self", out var self) && self.TryGetProperty("joined", out var value) && value.ValueKind == JsonValueKind.True;
                operation = await _texas.OperateAsync(joined ? action : "join", action == "create" ? "" : action == "join" ? action : action, amount, operation.Snapshot.RoundId);
            }
            // Pending is checked again after OperateAsync, so any operation left unacknowledged is
            // the one acknowledged and rendered.
            var result = _texas.Pending(false) ?? operation;
            await _texas.AcknowledgeAsync(result);
            RenderTexas(result.Snapshot);
            Status.Text = JsonData.Text(result.Result, "message", "德州操作已提交");
        }
        catch (Exception exception)
        {
            // The second callback drops the session, which forces the next submit through the
            // create path. Any exception the helper does not handle is shown as plain status text.
            var handled = await HandleResumeFailureAsync(exception, _texas, () => Status.Text = "无法确认牌局，已停止操作", () => { _texas = null; Status.Text = "请重新进入当前牌局"; });
            if (!handled)
                Status.Text = exception.Message;
        }
    }

    // The Texas emote button's first action (AddTexasEmotes, GamesView.Texas.cs), which let a
    // refused emote escape. The button reaches SendTexasEmoteAsync (GamesView.Modals.cs).
    void AddTexasEmoteButton(WrapPanel icons, JsonElement item, long uid, bool participant)
    {
            // The owner id is captured at render time. The busy flag is set before the await, and
            // the finally block re-renders so the enabled state is worked out again.
            icons.Children.Add(GameUi.Button(JsonData.Text(item, "icon") + " " + JsonData.Text(item, "label"), async () =>
            {
                _lastTexasEmote = DateTime.UtcNow;
                _texasEmoteBusy = true;
                try
                {
                    if (_texas is not null)
                        await _texas.EmoteAsync(JsonData.Text(item, "kind"), uid.ToString());
                    Status.Text = "云端台词已发送。";
                }
                finally { _texasEmoteBusy = false; RenderTexas(_root); }
            }, false, participant && !_texasEmoteBusy && DateTime.UtcNow - _lastTexasEmote > TimeSpan.FromSeconds(10)));
    }

    // The leaderboard tab strip of GamesView.Horse.cs. The build's LoadLeaderboardAsync
    // (GamesView.Polling.cs) keeps the boards the card pages and the 排行榜 dialog show. This one
    // inserts a tab strip of games from the official lobby list through GameSurface.Tabs,
    // GameLeaderboardTabs.Build and LoadAsync(kind), none of which the build holds.
    private async Task LoadLeaderboardAsync()
    {
        // Leaderboards load only for a signed-in user; otherwise the method returns without adding
        // tabs.
        if (Main?.IsAuthenticated != true) return;
        try
        {
            var kind = Norm(_kind);
            var title = GameUi.Text(Title(kind), 15, GameUi.Gold, true);
            // Choosing the current tab does nothing. Otherwise the busy hint is shown and
            // LoadAsync is deferred to ContextIdle so the hint can paint first. The finally block
            // hides the bar even if loading fails.
            Action<string> select = value =>
            {
                if (Norm(value) == kind) return;
                BusyBar.Visibility = Visibility.Visible;
                BusyHint.Text = $"正在切换到 {Title(value)}…";
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, async () =>
                {
                    try { await LoadAsync(value); }
                    finally { BusyBar.Visibility = Visibility.Collapsed; }
                });
            };
            var response = await Portal.ListGamesAsync("leaderboard", GameActivities.Official, _lifetime.Token);
            // Inserting at index 0 puts the tab strip above whatever the detail body already
            // contains.
            DetailBody.Children.Insert(0, GameSurface.Tabs(GameLeaderboardTabs.Build(response, kind, title), select));
        }
        catch { /* leaderboards are secondary; they never disturb the active table */ }
    }

    // The lobby refresh of GamesView.Horse.cs. The build reaches RefreshLobbyAsync of
    // GamesView.LobbyCards.cs, which keeps this one's cycle (GameLobbyRefresh.Cycle), skips unchanged
    // cards and keeps a card's last result with a note on failure. This one patches the first
    // text-only lobby cards (a Border over one TextBlock, with UiUpdate's metrics, Entries, BetText
    // and Main.SetTransientStatus) and replaces the saved card order with the kinds fetched, which
    // the build's cards (ChannelCard) and order (EditLobbyOrder) do not fit.
    /// <summary>One lobby snapshot per visit, with a full refresh of every game at most once a minute.</summary>
    private async Task RefreshLobbyAsync()
    {
        // Returns at once if a refresh is already running, the user is signed out, or fixture mode
        // is on.
        if (_lobbyRefreshing || Main?.IsAuthenticated != true || _fixtureMode) return;
        _lobbyRefreshing = true;
        // The generation and uid are captured now. The validity check below stops applying results
        // if the user changes, and finally clears the flag only when the generation still matches.
        var generation = _lobbyRefreshGeneration; var uid = Main.Profile?.Uid;
        // A deep cycle runs when more than 60 s have passed since the last one. A refresh 45 s
        // later takes the quick path.
        var deepCycle = DateTime.UtcNow - _slowLobbyRefresh > TimeSpan.FromSeconds(60);
        // Quick cycles fetch only the first three kinds plus texas, so the card order differs from
        // that of deep cycles.
        var kinds = deepCycle ? GameKinds : GameKinds.Take(3).Append("texas");
        try
        {
            // Results apply only while the view is alive, the same user is signed in and the lobby
            // is showing. On error, the matching card's text gets a failure note once, keeping its
            // last entry and bet figures, and a short status message appears.
            var work = Services.GameLobbyRefresh.RunAsync(kinds,
                kind => Portal.ListGamesAsync(kind, GameActivities.Op, _lifetime.Token),
                () => !_lifetime.IsCancellationRequested && Main?.IsAuthenticated == true && Main.Profile?.Uid == uid && _kind == "lobby",
                (kind, response) =>
                {
                    var oldCount = _lobbyOrder?.Length ?? 0;
                    // On a quick cycle with the same order, a card whose active count already
                    // matches the new response is left alone.
                    var unchanged = !deepCycle && _lobbyOrder is not null && oldCount == kinds.Count() && _lobbyOrder.SequenceEqual(kinds) && UiUpdate.TryMetric(response, "activeCount", out var active) && UiUpdate.TryMetric(_lobbyPanel.Children[kinds.TakeWhile(item => item != kind).Count()], "lobby_card", active);
                    // The state and order are stored before the early return, so later rebuilds
                    // use the newest data even for skipped cards.
                    _lobbyStates[kind] = response; _lobbyOrder = [.. kinds]; _lobbyLoadedSections.Add(kind);
                    if (unchanged) return;
                    // A changed card count means positions shifted, so the panel is rebuilt. An
                    // InvalidOperationException while patching also falls back to a full rebuild.
                    try { if (oldCount != kinds.Count()) BuildLobby(); else UpdateLobbyCard(kind); }
                    catch (InvalidOperationException) { BuildLobby(); }
                },
                (kind, error) => { if (_lobbyOrder is null) return; var previous = ((System.Windows.Controls.TextBlock)((System.Windows.Controls.Border)_lobbyPanel.Children[kinds.TakeWhile(k => k != kind).Count()]).Child).Text; ((System.Windows.Controls.TextBlock)((System.Windows.Controls.Border)_lobbyPanel.Children[kinds.TakeWhile(k => k != kind).Count()]).Child).Text = previous.Contains("刷新失败") ? previous : $"今日活跃 — · {Entries(kind)} 位 · {BetText(kind)} · 刷新失败（显示上次结果）"; Main?.SetTransientStatus($"{Title(kind)} 暂不可用，已保留上一份结果。"); }
            );
            if (deepCycle)
            {
                // The time is stamped when the deep cycle starts, and the leaderboard load is
                // started without awaiting it, so it runs alongside the card fetches.
                _slowLobbyRefresh = DateTime.UtcNow;
                _ = LoadLeaderboardAsync();
            }
            await work;
        }
        finally { if (generation == _lobbyRefreshGeneration) _lobbyRefreshing = false; }
    }

    // The dice dialog's first submit (DiceDialogAsync, GamesView.cs). The build reaches
    // DiceSubmission.SubmitQueueAsync (GamesView.Panels.cs) with this one's outcome codes, 30
    // minimum and 1000-round cap (GameDice). This one places manual bets through the site's forum
    // form: AdvancedForm, FormSnapshot, RenderedForms, SubmissionAttempt, Portal.DiceProofAsync,
    // DialogValueValidator and UserFacingException, none of which the build holds.
    void SubmitDiceDialog(FormDialog dialog, List<(string Kind, CheckBox Selected, TextBox Amount, CheckBox? Pause)> fields, bool automation, TextBox? rounds, CancellationTokenSource cancellation, Dictionary<string, string> requests, HashSet<string> submitted)
    {
            // Maps the displayed outcome to its request code; anything not listed, including 小,
            // becomes small.
            static string Code(string kind) => kind switch { "大" => "big", "豹子" => "triple", "顺子" => "straight", _ => "small" };
            dialog.OnSubmit(async () =>
            {
                CancellationToken token = cancellation.Token;
                token.ThrowIfCancellationRequested();
                var selected = fields.Where(item => item.Selected.IsChecked == true).ToArray();
                if (selected.Length == 0) throw new UserFacingException("请至少选择一项下注");
                var amounts = new long[selected.Length];
                // Every selected amount must parse as an integer of at least 30. For example, 20
                // or 1.5 rejects the whole submission before anything is sent.
                for (int index = 0; index < selected.Length; index++)
                    if (!long.TryParse(selected[index].Amount.Text.Trim(), out amounts[index]) || amounts[index] < 30)
                        throw new UserFacingException("每次投注必须是至少 30 的整数魔力");
                if (automation)
                {
                    // Zero rounds means continuous running, as the field label states.
                    int count = DialogValueValidator.NonNegativeInteger(rounds!.Text, "总轮数", 1000);
                    // Example: 小 at 100 and 豹子 at 50 selected gives bets [(small, 100), (triple,
                    // 50)], while pauses lists every outcome with its pause box ticked, selected
                    // or not.
                    var bets = selected.Select((field, index) => (Code(field.Kind), amounts[index])).ToArray();
                    var pauses = fields.Where(item => item.Pause?.IsChecked == true).Select(item => Code(item.Kind)).ToArray();
                    await Portal.DiceAutomationAsync("start", bets, count, pauses, token);
                }
                else
                {
                    // Manual bets first submit the site's dice form, then capture a snapshot of
                    // the returned action, whose signature and hashes are reused for every bet
                    // below.
                    var result = await AdvancedForm.SubmitAsync(dialog, "骰子下注", null, new(), "小", "improve_dice_btn", "bet", [], token);
                    var snapshot = await FormSnapshot.CaptureAsync(result.Action, token);
                    var form = result.Form;
                    bool first = true;
                    for (int index = 0; index < selected.Length; index++)
                    {
                        string code = Code(selected[index].Kind), value = amounts[index].ToString();
                        if (submitted.Contains(code)) continue;
                        // Waits 30 seconds between consecutive bets, the interval announced in the
                        // dialog text.
                        if (!first) await Task.Delay(TimeSpan.FromSeconds(30), token);
                        first = false;
                        // Starts from the form's own values, writes the bet code into the first
                        // non-file control and the amount into the amount input found on the
                        // rendered page.
                        var values = new Dictionary<string, string>(form.Values) { [form.Controls.First(control => control.Type != "file").Name] = code, [RenderedForms.FindAmountInput(form.Page)!.Name] = value };
                        // The dispatch key is stable for the same bet on the same captured form.
                        // The first argument appends a fresh GUID after a NUL separator, so each
                        // attempt also has its own identity.
                        string dispatchKey = $"dice:manual:{result.Action}:{snapshot.SourceHashHex}:{code}:{value}";
                        var child = await SubmissionAttempt.ProveOrCreateAsync(dialog, dispatchKey + "\u0000" + Guid.NewGuid().ToString("N"), dispatchKey, snapshot.SignatureHex, snapshot.ScopeTokenHex, () => Portal.DiceBetAsync(result.Action, values, snapshot.SignatureHex, token), proof => Portal.DiceProofAsync(token), token);
                        requests[code] = child.RequestId;
                        submitted.Add(code);
                    }
                }
                if (automation) LocalPreferences.Save("dice.rounds", rounds!.Text);
                foreach (var field in fields) LocalPreferences.Save("dice.selected." + field.Kind, field.Selected.IsChecked == true);
                foreach (var field in fields) LocalPreferences.Save("dice.amount." + field.Kind, field.Amount.Text);
                foreach (var field in fields.Where(item => item.Pause is not null)) LocalPreferences.Save("dice.pause." + field.Kind, field.Pause!.IsChecked == true);
                await LoadAsync();
            });
    }
}
