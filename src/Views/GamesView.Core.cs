/*
 * Code-behind for the mini-games page. It moves between the lobby, a game's detail page and an
 * open table, and renders card games from the server's JSON. OnLoaded starts a poll timer and a
 * one-second countdown timer, and wires visibility and unload handlers. Every server call goes
 * through RunAsync, which uses the _busy and _userActionPending flags so that background polls
 * never overlap a user's submission. Render is the hub: it fills the page from a JSON root and
 * keeps it in _root. SubmitCardAsync and Automation later read limits and state from that cached
 * _root.
 */
using System;
using System.Linq;
using System.CodeDom.Compiler;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using PelleNor.Controls;
using PelleNor.Models;
using System.Threading.Tasks;

namespace PelleNor.Views;

public partial class GamesView : UserControl, IComponentConnector, IStyleConnector
{
    private static readonly string[] GameKinds = GameMenuOrder.Default;
    /// <summary>
    /// The _initialized guard stops a second Loaded event from adding duplicate handlers and
    /// timers. Unloaded does not reset the flag; a later Loaded restarts the timers stopped there.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized=true; InitializeGameAccount(); StartDropMonitor();
        if (!_fixtureMode) { ChatDock.Visibility=Visibility.Collapsed; SetChatHeight(); ResetChatRoom(); }
        // The interval is reset on each tick and takes effect from the next one: 1 second only
        // while a tenhalf game is shown with the lobby hidden, 3 seconds otherwise. Polls pass
        // disable=false to RunAsync, so they never lock the surface and give way to a pending user
        // action.
        _poll.Tick += async (_,_) => { _poll.Interval=TimeSpan.FromSeconds(Channels.IsVisible||_kind!="tenhalf"?3:1); if (!IsVisible||Main?.IsAuthenticated!=true||_busy) return; if (Channels.IsVisible) await RefreshLobbyAsync(); else if(_kind=="scratch"&&_scratchView!=null) await _scratchView.RefreshExpiredAsync(); else await RunAsync(LoadAsync,false); await RefreshChatDockAsync(); }; _poll.Start();
        // Hiding the page during a sign-up route drops it back to the lobby: the route is cleared,
        // the navigation counter is bumped and the table is closed. Becoming visible again reloads
        // whichever page is showing, unless _routing is set.
        IsVisibleChanged += async (_,_) => { if(!IsVisible&&_signupSession!=null){ClearSignupRoute(); _gameNavigation++; _tableOpen=false; _round=0; LobbyHeader.Visibility=Channels.Visibility=Visibility.Visible; GameDetail.Visibility=ActionDock.Visibility=Visibility.Collapsed;} if (!_routing && IsVisible && Main?.IsAuthenticated==true) { if(Channels.IsVisible) await RefreshLobbyAsync(); else await RunAsync(LoadAsync,false); } };
        // The timer is local, so the Unloaded handler below captures it in order to stop it.
        var countdown=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)}; countdown.Tick+=(_,_)=>UpdateCountdown(); countdown.Start();
        // After an unload, the next Loaded renews _lifetime and restarts both timers.
        Loaded += (_,_) => { if (_poll.IsEnabled) return; if (_lifetime.IsCancellationRequested) _lifetime=new CancellationTokenSource(); _poll.Start(); countdown.Start(); };
        Unloaded += (_,_) =>
        {
            ClearSignupRoute();
            _poll.Stop();
            countdown.Stop();
            // Cancelling _lifetime ends any pending delay or portal call that uses its token.
            _lifetime.Cancel();
        };
        // Loads the lobby at once instead of waiting for the first poll tick.
        if (IsVisible && Main?.IsAuthenticated==true) _=RefreshLobbyAsync();
    }

    /// <summary>
    /// User actions (disable=true) set _userActionPending, disable Surface, then poll every 50 ms
    /// until a running background load releases _busy. Background calls simply return if either
    /// flag is set. Sign-in is checked again after each await, because the member can sign out
    /// during the wait.
    /// </summary>
    private async Task RunAsync(Func<Task> action, bool disable = true)
    {
        if (_fixtureMode) { Status.Text="本地布局预览不连接服务器，禁止提交操作。"; Status.Visibility=Visibility.Visible; return; }
        if (!disable && (_busy || _userActionPending)) return;
        if (disable && _userActionPending) return;
        if (Main?.IsAuthenticated != true) { Status.Text="请先登录社区账号。"; Status.Visibility=Visibility.Visible; return; }
        if (disable) { _userActionPending=true; Surface.IsEnabled=false; Status.Text="正在提交，请稍候…"; Status.Visibility=Visibility.Visible; }
        var ownsBusy=false;
        try
        {
            while (_busy) await Task.Delay(50, _lifetime.Token);
            if (Main?.IsAuthenticated != true) throw new InvalidOperationException("请先登录社区账号。");
            _busy=true; ownsBusy=true;
            if (disable) await PrepareRewardTrackingAsync();
            if (Main?.IsAuthenticated != true) throw new InvalidOperationException("请先登录社区账号。");
            await action();
            if (disable) CheckGameRewardsAsync();
        }
        catch (OperationCanceledException) { Status.Text="请求已取消。"; Status.Visibility=Visibility.Visible; if (disable) Status.BringIntoView(); }
        catch (Exception ex) { Status.Text=ex.Message; Status.Visibility=Visibility.Visible; if (disable) Status.BringIntoView(); }
        finally { if(ownsBusy) _busy=false; if(disable) _userActionPending=false; Surface.IsEnabled=!_userActionPending; }
    }

    private async void ChooseGame(object sender, RoutedEventArgs e) { await OpenGameAsync((string)((Button)sender).Tag, 0, false, false); }
    /// <summary>
    /// Back works in two steps: from an open table to the game page, then from the game page to the
    /// lobby. A pending sign-up route takes priority over both.
    /// </summary>
    private async void BackToChannels(object sender, RoutedEventArgs e)
    {
        if (_signupSession != null) { await ReturnFromSignupAsync(); return; }
        _gameNavigation++;
        _texasGeneration++;
        if (_tableOpen)
        {
            _tableOpen=false; _round=0; ActionDock.Visibility=Visibility.Collapsed;
            // Re-renders the cached state at once with _tableOpen false, so table-only buttons
            // disappear before the reload finishes.
            if (_root.ValueKind==JsonValueKind.Object) Render(_root);
            ResetChatRoom();
            PageScroll.ScrollToTop(); await RunAsync(LoadAsync, false);
        }
        else { LobbyHeader.Visibility=Channels.Visibility=Visibility.Visible; GameDetail.Visibility=ActionDock.Visibility=Visibility.Collapsed; ResetChatRoom(); PageScroll.ScrollToTop(); await RefreshLobbyAsync(); }
    }
    private async void Refresh(object sender, RoutedEventArgs e) { await RunAsync(LoadAsync); }

    /// <summary>
    /// Sign-up, scratch and texas states are drawn by their own renderers and do not replace _root.
    /// The remaining kinds store root there for later submits.
    /// </summary>
    private void Render(JsonElement root)
    {
        if (_signupSession!=null) { RenderSignupTarget(root); return; }
        if (_kind=="scratch") { ShowScratch(Models.ScratchSnapshot.Parse(root)); return; }
        if (_kind=="texas") { RenderTexas(root); return; }
        _root=root;
        Actions.Children.Clear(); Hand.Text=""; Players.ItemsSource=null; MyCards.ItemsSource=null; CardSeats.ItemsSource=null;
        Tables.Visibility=Visibility.Collapsed;
        AutoSignup.Visibility=AutoStart.Visibility=_kind is "zhajinhua" or "showhand" or "tenhalf" ? Visibility.Visible : Visibility.Collapsed;
        GameTitle.Text=_kind switch { "zhajinhua"=>"炸金花", "showhand"=>"梭哈", "tenhalf"=>"十点半", "lucky"=>"幸运轮盘", "horse"=>"养马", _=>"论坛骰子" };
        if (_kind is "lucky" or "horse" or "dice") { RenderOther(root); RenderSpecialPage(root); return; }
        var previousRound=_round; var game=JsonData.Get(root,"game"); var self=JsonData.Get(game,"self");
        // While a table is open with a known round, the server's roundId is ignored so the member
        // stays on their table.
        if (!_tableOpen || _round<=0) _round=JsonData.Number(game,"roundId", _round);
        GameSummary.Text=$"#{_round} · {GameDisplay.Phase(JsonData.Text(game,"phaseLabel", JsonData.Text(game,"phase","")))} · 底池 {JsonData.Number(game,"pot",0):N0} · 当前 {JsonData.Text(game,"currentPlayerName","—")}";
        Hand.Text=JsonData.Text(self,"handTypeLabel", JsonData.Text(self,"totalLabel",""));
        MyCards.ItemsSource=GameSeats.Cards(self, JsonData.Flag(self,"handHidden"));
        CardSeats.ItemsSource=GameSeats.Players(game,_kind=="tenhalf",_kind,Main?.Profile?.DisplayName??"");
        var tableItems=JsonData.Array(game,"tables").Select(t => new GameTable(JsonData.Number(t,"roundId",0), GameDisplay.Phase(JsonData.Text(t,"phaseLabel", JsonData.Text(t,"phase","")) ), JsonData.Number(t,"ante",0), (int)JsonData.Number(t,"playerCount",0), (int)JsonData.Number(t,"maxPlayers",6), JsonData.Number(t,"pot",0))).ToArray();
        // _settingTables makes TableChanged ignore the selection events caused by filling the
        // list.
        _settingTables=true; Tables.ItemsSource=tableItems; Tables.SelectedItem=tableItems.FirstOrDefault(t=>t.Id==_round); _settingTables=false;
        Tables.Visibility=tableItems.Length==0?Visibility.Collapsed:Visibility.Visible;
        foreach (var action in GameActionPresentation.Ordered(game,_kind,_tableOpen))
        {
            var button=GameUi.Button(GameActionPresentation.Label(action,_kind,JsonData.Flag(self,"foldConfirm")),()=>RunAsync(()=>SubmitCardAsync(action)),true,true,false);
            button.Background=GameUi.Color(GameActionPresentation.Fill(action.Key)); button.Foreground=Brushes.White;
            if (button.Content is TextBlock text) text.Foreground=Brushes.White;
            Actions.Children.Add(button);
        }
        History.ItemsSource=JsonData.Array(game,"history").Select(h=>{
            var settlement=JsonData.Get(JsonData.Get(h,"settlement"),"self");
            // Shows a net result when selfDelta is a number or settlement.self is an object,
            // taking selfDelta first and settlement delta second. Otherwise the entry is labelled
            // as a spectator settlement.
            var mine=settlement.ValueKind==JsonValueKind.Object||JsonData.Get(h,"selfDelta").ValueKind==JsonValueKind.Number?$"我的净结算 {JsonData.Number(h,"selfDelta",JsonData.Number(settlement,"delta",0)):N0}":"观战结算";
            return $"#{JsonData.Number(h,"roundId",0)} · {JsonData.Text(h,"winner","本局结算")} · {mine}";
        }).ToArray();
        var auto=JsonData.Get(game,"autoSignup");
        Status.Text=JsonData.Text(JsonData.Get(root,"result"),"message",$"状态已同步 · {DateTime.Now:HH:mm:ss}")+(JsonData.Flag(auto,"enabled")?$" · 自动报名剩余 {JsonData.Number(auto,"remainingRounds",0)} 局":"");
        RenderPokerPage(game);
        // Passes the round from before this render when it was positive. For example, if the
        // server moves from round 12 to 13, round 12's settlement is the one observed.
        ObserveSettlement(game,previousRound>0?previousRound:_round);
    }
    /// <summary>
    /// The last button argument is true only for labels containing 跟注 or 创建.
    /// </summary>
    private void AddAction(string label, Func<Task> action) => Actions.Children.Add(GameUi.Button(label,()=>RunAsync(action),true,true,label.Contains("跟注")||label.Contains("创建")));

    private async void TableChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the change while the list is being filled or a call is running. Otherwise the
        // chosen table's id becomes _round before the reload.
        if (_settingTables || _busy || Tables.SelectedItem is not GameTable table) return; _round=table.Id; await RunAsync(LoadAsync);
    }

    private async Task SubmitCardAsync(GameAction action)
    {
        var game=JsonData.Get(_root,"game"); var limits=JsonData.Get(game,"limits");
        // The minimum falls back from minAnte to minAmount to 100. The maximum falls back from
        // maxAnte to maxAmount to 10000.
        var minimumAnte=JsonData.Number(limits,"minAnte",JsonData.Number(limits,"minAmount",100));
        var amount=GameActionPresentation.SubmittedAmount(action);
        if (action.Key=="start")
        {
            if (amount<=0 && !long.TryParse(DockAmount.Text,out amount)) throw new InvalidOperationException("请输入有效底注。");
            var maximumAnte=JsonData.Number(limits,"maxAnte",JsonData.Number(limits,"maxAmount",10_000));
            var step=GameLobby.AnteStep(_kind,limits);
            // The stake must sit on the step grid counted from the minimum. For example, with min
            // 100 and step 50, 250 passes (150 % 50 = 0) but 260 fails (160 % 50 = 10).
            if (amount<minimumAnte || amount>maximumAnte || (amount-minimumAnte)%step != 0) throw new InvalidOperationException("底注超出允许范围或不符合步长。");
        }
        else if (action.Key=="join")
        {
            if (_kind=="tenhalf")
            {
                // For tenhalf, the typed stake must be positive and no larger than the game's
                // amount, which falls back to the limits' maxAmount and then to 10000.
                if (!long.TryParse(DockAmount.Text,out amount) || amount<=0 || amount>JsonData.Number(game,"amount",JsonData.Number(limits,"maxAmount",10_000)))
                    throw new InvalidOperationException("报名金额应为正整数，且不超过本桌下注上限。");
            }
            else amount=JsonData.Number(game,"ante",JsonData.Number(game,"amount",minimumAnte));
        }
        // The key is built from kind, action, round and amount. After success it is marked
        // complete in _requestKeys.
        var key=MutationKey($"card:{_kind}:{action.Key}:{_round}:{amount}");
        // Start sends round 0 because no table exists yet. Other actions target _round.
        var result=await Portal.CardActionAsync(_kind,action.Key,amount,action.Key=="start"?0:_round,key,_lifetime.Token);
        _requestKeys.Complete(key);
        // A successful start or join opens the table view before rendering the result.
        if (action.Key is "start" or "join") _tableOpen=true;
        Render(result); await Main.RefreshAfterGameAsync();
    }

    private async void Automation(object sender,RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        await RunAsync(async () =>
        {
            // The button's Tag picks the mode: "start" edits autoStart and shows only an ante
            // field; any other tag edits autoSignup with a minimum and maximum.
            var start=(string)button.Tag=="start";
            var game=JsonData.Get(_root,"game"); var state=JsonData.Get(game,start?"autoStart":"autoSignup");
            var dialog=new FormDialog(this,start?"自动开局":"自动报名",540); var enabled=dialog.Check("启用",JsonData.Flag(state,"enabled"));
            var minimum=dialog.Field(start?"底注":"最低底注",JsonData.Number(state,start?"amount":"minAmount",100).ToString());
            var maximum=start?null:dialog.Field("最高底注",JsonData.Number(state,"maxAmount",10000).ToString());
            var rounds=dialog.Field("局数","5"); dialog.Text("启用后，服务端会自动执行并扣除相应银元。");
            // One key is made per dialog, so repeated submits from the same dialog reuse it.
            var key="windows_"+Guid.NewGuid().ToString("N");
            dialog.OnSubmit(async () =>
            {
                // The stake must be positive, and the round count must be between 1 and the
                // state's maxRounds, which defaults to 100.
                if (!long.TryParse(minimum.Text,out var value) || value<=0 || !int.TryParse(rounds.Text,out var count) || count<1 || count>JsonData.Number(state,"maxRounds",100)) throw new InvalidOperationException("请输入有效底注与局数。");
                // For auto-start there is no maximum field, so the maximum equals the ante. For
                // auto-signup the maximum must not be below the minimum.
                long max=value; if (maximum!=null) { if (!long.TryParse(maximum.Text,out var maxValue) || maxValue<value) throw new InvalidOperationException("最高底注不得低于最低底注。"); max=maxValue; }
                var result=await Portal.GameAutomationAsync(_kind,start,enabled.IsChecked==true,value,max,count,key,_lifetime.Token); _requestKeys.Complete(key); Render(result); await Main.RefreshAfterGameAsync();
            });
            // The dialog runs inside RunAsync, so the page stays disabled until the dialog closes.
            dialog.ShowDialog();
        }, true);
    }
    /// <summary>
    /// Shows the current kind's today and total boards, with the first 20 rows of each. A board may
    /// be a bare array or an object with rows. Net gain falls back to silverGain and game count
    /// falls back to spins. Submit is hidden because the dialog only displays results.
    /// This is the dialog's other version; the 排行榜 button reaches Leaderboards (GamesView.Modals.cs).
    /// </summary>
    private async void LeaderboardTotals(object sender,RoutedEventArgs e) => await RunAsync(async () => { var root=JsonData.Get(JsonData.Get(await Portal.LeaderboardsAsync(_lifetime.Token),"leaderboards"),_kind); var dialog=new FormDialog(this,"游戏排行榜",640); foreach (var board in new[]{"today","total"}) { dialog.Text(board=="today"?"今日榜":"总榜"); var value=JsonData.Get(root,board); foreach (var row in (value.ValueKind==JsonValueKind.Array?JsonData.Items(value):JsonData.Array(value,"rows")).Take(20)) dialog.Text($"{GameIdentity.Name(row,"玩家")} · 净收益 {JsonData.Number(row,"netAmount",JsonData.Number(row,"silverGain",0)):N0} · 胜 {JsonData.Number(row,"wins",0)} / 场 {JsonData.Number(row,"games",JsonData.Number(row,"spins",0))}"); } dialog.Submit.Visibility=Visibility.Collapsed; dialog.ShowDialog(); });
}
