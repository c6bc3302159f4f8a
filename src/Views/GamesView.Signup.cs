/*
 * Switches the games page from the lobby to a detail panel for a newly created game, the scratch
 * card, one round opened from a signup notice, or a Texas table. After a round, ObserveSettlement
 * shows a modal summary over Surface at most once per kind and round. It closes itself after six
 * one-second ticks and starts a reward check. A signup route ties its async work to a counter
 * value (_signupNavigation) and a cancellation source linked to the view's lifetime.
 * ClearSignupRoute revokes both, so a callback that finishes late sees a mismatch and drops its
 * result. Texas create and join reuse one TexasSession per user id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Media;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Controls;
using PelleNor.Services;
namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    /// <summary>
    /// Clears the detail and action panels for a game that was just created. The round resets to 0,
    /// and _tableOpen takes the caller's flag, which ObserveSettlement requires before it shows any
    /// settlement. The title text is set but kept collapsed, and the chat room is reset before
    /// Render draws the response.
    /// </summary>
    private void ShowCreatedGame(string kind, JsonElement response, bool table)
    {
        _kind = kind;
        _round = 0;
        _tableOpen = table;
        LobbyHeader.Visibility = Channels.Visibility = Visibility.Collapsed;
        GameDetail.Visibility = Visibility.Visible;
        DetailBody.Children.Clear();
        Actions.Children.Clear();
        GameTitle.Text = Title(kind);
        GameTitle.Visibility = Visibility.Collapsed;
        PageScroll.ScrollToTop();
        ResetChatRoom();
        Render(response);
    }
    /// <summary>
    /// Request keys are scoped to the current user id, with 0 used when there is no profile.
    /// </summary>
    private string MutationKey(string intent)
    {
        return _requestKeys.For(Main?.Profile?.Uid ?? 0, intent);
    }
    /// <summary>
    /// When the signed-in user id changes, the shown-settlement set is cleared so keys recorded for
    /// another account cannot suppress this user's modals. Only after that are drops polled.
    /// </summary>
    private async Task PrepareRewardTrackingAsync()
    {
        var uid = Main?.Profile?.Uid ?? 0;
        if (_rewardOwner != uid)
        {
            _rewardOwner = uid;
            _shownSettlements.Clear();
        }
        await PollGameDropsAsync();
    }
    /// <summary>
    /// ObserveSettlement calls this without awaiting it, so a failure here never blocks the modal.
    /// </summary>
    private Task CheckGameRewardsAsync()
    {
        return PollGameDropsAsync();
    }
    private void ShowScratch(ScratchSnapshot? preview = null)
    {
        // The chat subscription sync is started without awaiting, after both chat controls are
        // collapsed.
        ChatDock.Visibility = GameChatButton.Visibility = Visibility.Collapsed;SyncChatSubscriptionAsync();ActionDock.Visibility = Visibility.Collapsed;
        GameTitle.Visibility = Visibility.Collapsed;
        // ScratchView owns a live DispatcherTimer.  Its connect/update/settlement
        // states can rebuild this container, so re-entering the room must retain
        // the active instance instead of creating a second loop over the same
        // scratch session and service state.
        if (_scratchView is null || _scratchOwner != (Main?.Profile?.Uid ?? 0) || preview != null)
        {
            // A new instance is built only on first use, after a user id change, or when a preview
            // is supplied. In fixture mode it gets a null portal, and its callbacks refresh the
            // main model and report whether the user is still authenticated.
            _scratchOwner = Main?.Profile?.Uid ?? 0;
            _scratchView = new ScratchView(_fixtureMode ? null : Portal, () => Main.RefreshAfterGameAsync(), () => Main?.IsAuthenticated == true);
            if (preview != null) _scratchView.Preview(preview);
        }
        // The container is rebuilt on every call, but the same retained ScratchView is added back
        // after the banner.
        DetailBody.Children.Clear();DetailBody.Children.Add(GameVisuals.Banner("scratch", "刮刮卡"));DetailBody.Children.Add(_scratchView);
    }
    private async Task LoadScratchAsync()
    {
        ShowScratch();
        // ShowScratch always leaves _scratchView assigned, which is why the null-forgiving access
        // is sound here.
        await _scratchView!.RefreshAsync();
    }
    private void ObserveSettlement(JsonElement game, long focusedRound)
    {
        // Only one overlay exists at a time, and only while a table is open. A second settlement
        // that arrives while the modal is up is skipped, not queued.
        if (!_tableOpen || _settlementOverlay != null) return;
        var settlement = GameSettlement.Read(game, focusedRound, _kind);
        // The key is kind plus round, so "texas" round 42 becomes "texas:42". HashSet.Add returns
        // false for a repeat, and that key stays suppressed until PrepareRewardTrackingAsync sees
        // a different user.
        if (settlement is null || !_shownSettlements.Add(_kind + ":" + settlement.Round)) return;
        // Keep the room rendering path synchronous so a slow settlement-rewards
        // request cannot delay the settlement modal.
        _ = CheckGameRewardsAsync();
        StackPanel content = new();
        content.Children.Add(new TextBlock
        {
            Text = settlement.Participated ? "参与牌局结算" : "观战牌局结算",
            Foreground = (Brush)FindResource("GoldColor"),
            FontSize = 12
        });
        content.Children.Add(new TextBlock
        {
            Text = settlement.Title,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 10)
        });
        content.Children.Add(new TextBlock
        {
            Text = settlement.Summary,
            Foreground = (Brush)FindResource("AccentColor"),
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        StackPanel details = SettlementDetails(settlement);
        // Detail height is 42% of the view, clamped to 120–360. Before layout, ActualHeight is 0,
        // so 720 is assumed, giving 302.4. A 1000-pixel view gives 420, which is capped at 360.
        content.Children.Add(new ScrollViewer
        {
            Content = details,
            MaxHeight = Math.Max(120, Math.Min(360, (ActualHeight > 0 ? ActualHeight : 720) * 0.42)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 14, 0, 12)
        });
        var confirm = new Button
        {
            Content = "确认（6 秒后自动关闭）",
            Style = (Style)FindResource("PrimaryButtonStyle")
        };
        content.Children.Add(confirm);
        // Width is ActualWidth minus 40, clamped to 320–560. A 400-wide view gives 360, a 300-wide
        // view gives 320, and a 900-wide view gives 560.
        var frame = new Border
        {
            Width = Math.Min(560, Math.Max(320, ActualWidth - 40)),
            MaxWidth = 560,
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(24),
            Background = (Brush)FindResource("PanelBackground"),
            BorderBrush = (Brush)FindResource("AccentColor"),
            BorderThickness = new Thickness(1),
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The kind is captured so the countdown can notice that the user switched games and stop
        // without firing.
        var transientKind = _kind;
        _settlementOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x8F, 0, 0, 0)),
            Child = frame
        };
        // Spanning three rows with z-index 100 lets the dimmed backdrop cover the whole Surface
        // grid above other content.
        Grid.SetRowSpan(_settlementOverlay, 3);
        Panel.SetZIndex(_settlementOverlay, 100);
        Surface.Children.Add(_settlementOverlay);
        var remaining = 6;
        confirm.Click += (_, _) =>
        {
            // The timer is stopped first so no tick fires after removal. Nulling
            // _settlementOverlay reopens the gate at the top of this method for the next
            // settlement, and the reward check then runs without being awaited.
            _settlementTimer?.Stop();_settlementTimer=null;if(Surface.Children.Contains(_settlementOverlay))Surface.Children.Remove(_settlementOverlay);_settlementOverlay=null;_ = CheckGameRewardsAsync();
        };
        // In a held fixture preview no timer starts, so the overlay stays until confirm is
        // clicked.
        if (_fixtureMode && _fixtureHoldSettlement)
        {
            confirm.Content = "确认（本地布局预览）";
            return;
        }
        _settlementTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _settlementTimer.Tick += (_, _) =>
        {
            // If the kind changed or the overlay was already dismissed, the timer only stops
            // itself and leaves the overlay untouched.
            if (transientKind != _kind || _settlementOverlay == null) { _settlementTimer?.Stop(); _settlementTimer = null; return; }
            remaining--;
            // Starting at 6, the label counts down 5, 4, 3, 2, 1. On the sixth tick it raises
            // Click, which closes the modal through the same path as a manual confirm.
            if (remaining <= 0) confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            else confirm.Content = $"确认（{remaining} 秒后自动关闭）";
        };
        _settlementTimer.Start();
    }
    /// <summary>
    /// Sorts detail lines into three layouts: per-player net cards, section headings, and a
    /// two-column grid of label/value tiles.
    /// </summary>
    private StackPanel SettlementDetails(GameSettlement entry)
    {
        StackPanel root = new();
        UniformGrid grid = new() { Columns = 2 };
        foreach (var detail in entry.Details)
        {
            // Net lines, excluding the banker's total, are split on " · ". For "x 净结算 · a · b ·
            // −5", "x 净结算" becomes the header, "a · b" the muted subtitle, and "−5" the
            // right-aligned amount. The amount is red when it contains U+2212. A line with no
            // separator shows the same text as both header and amount.
            if (detail.Contains("净结算 ") && !detail.StartsWith("庄家净结算："))
            {
                var parts = detail.Split(" · ");
                var net = parts[0];
                var label = parts.Last();
                StackPanel card = new();
                DockPanel header = new();
                TextBlock amount = new() { Text = label, Foreground = label.Contains('−') ? GameUi.Color("#FF8291") : GameUi.Mint, FontWeight = FontWeights.Bold, FontSize = 13 };
                DockPanel.SetDock(amount, Dock.Right);
                header.Children.Add(amount);
                header.Children.Add(new TextBlock { Text = net, Foreground = Brushes.White, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(header);
                card.Children.Add(new TextBlock { Text = string.Join(" · ", parts.Skip(1).SkipLast(1)), TextWrapping = TextWrapping.Wrap, Foreground = GameUi.Muted, FontSize = 12, Margin = new Thickness(0, 7, 0, 0) });
                root.Children.Add(new Border { Child = card, Background = GameUi.Theme("PanelSoft", "#0B1E2B"), BorderBrush = GameUi.Color("#284353"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8) });
            }
            else if (detail == "闲家明细" || detail == "玩家明细")
            {
                // A heading closes the grid built so far and starts a new one, so the heading sits
                // between the tiles it separates.
                if (grid.Children.Count > 0) { root.Children.Add(grid); grid = new UniformGrid { Columns = 2 }; }
                root.Children.Add(new TextBlock { Text = detail, Foreground = GameUi.Cyan, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 8) });
            }
            else
            {
                // The line is split at the first full-width colon only. With no colon, split[0] is
                // the whole line, so it appears as both label and value.
                var split = detail.Split('：', 2);
                StackPanel item = new();
                item.Children.Add(new TextBlock { Text = split[0], Foreground = GameUi.Muted, FontSize = 11 });
                item.Children.Add(new TextBlock { Text = split.Length > 1 ? split[1] : detail, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
                grid.Children.Add(new Border { Child = item, Padding = new Thickness(10), Background = GameUi.Theme("PanelSoft", "#0B1E2B"), CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 6, 6) });
            }
        }
        // Tiles after the last heading are still in the open grid and must be flushed here.
        if (grid.Children.Count > 0) root.Children.Add(grid);
        return root;
    }
    // Returning to lobby deliberately revokes any in-flight signup route.  A
    // later open of the same game then performs a fresh cookie check and
    // exact round fetch instead of being accepted as the old navigation.
    private void ClearSignupRoute()
    {
        // Bumping the counter invalidates every navigation value captured earlier. The linked
        // token is cancelled and disposed, and the observed-active flag resets so the next target
        // starts unobserved.
        _routing=false;_signupNavigation++;_signupLifetime?.Cancel();_signupLifetime?.Dispose();_signupLifetime=null;_signupSession=null;_signupObservedActive=false;
    }
    public async Task OpenSignupRouteAsync(GameSignupNotice target)
    {
        var model=Main;
        // Authentication plus non-expiry is re-proven here, and a pending user
        // action blocks a new route.
        if(model is null || !model.IsAuthenticated || target.Expired(model.GameSignupNow) || _userActionPending)return;
        // Any earlier route is revoked before the new navigation number is read, so that number
        // belongs only to this call.
        ClearSignupRoute();
        // This monotonically increases on every cancel/previous route; async
        // callbacks must match it.
        var navigation=_signupNavigation;
        // The user id and cookie identity are captured now for comparison later. The token is
        // linked to _lifetime, so tearing down the view also cancels the route.
        var uid=model.Profile?.Uid;var cookie=Portal.SessionIdentity;_signupLifetime=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);var token=_signupLifetime.Token;
        // Every await is followed by this predicate: same route, still signed in, the Games section
        // still shown, same user, same cookie. If any one of them fails, the continuation is dropped.
        Func<bool> current=()=>_signupNavigation==navigation&&Main?.IsAuthenticated==true&&Main!.CurrentSection=="Games"&&Main.Profile?.Uid==uid&&Portal.SessionIdentity==cookie;
        var session=new GameSignupSession(Portal,uid.GetValueOrDefault(),target,current,()=>model.GameSignupNow,null);
        _signupSession=session;
        // Ensure opening from another section still lands on Games before the
        // shared table view is loaded.
        _routing=true; _gameNavigation++;
        // A cancelled wait or load exits quietly. The finally clears _routing only if no newer
        // route replaced this one, so it never unflags a route that is still live.
        try
        {
            model.NavigateCommand.Execute("Games");
            while (_busy) await Task.Delay(50, token);
            token.ThrowIfCancellationRequested();
            if(!current())return;
            // _root is reset so data from a previously shown table cannot leak into the signup
            // panel.
            _kind=target.GameKind;_round=target.RoundId;_tableOpen=true;_root=default;
            LobbyHeader.Visibility=Channels.Visibility=Visibility.Collapsed;GameDetail.Visibility=Visibility.Visible;DetailBody.Children.Clear();Actions.Children.Clear();ActionDock.Visibility=Visibility.Collapsed;
            DetailBody.Children.Add(GameUi.Text($"正在读取 {target.Title} #{target.RoundId}…",16));
            GameTitle.Text=target.Title;GameTitle.Visibility=Visibility.Visible;ResetChatRoom();PageScroll.ScrollToTop();
            await RunAsync(LoadAsync);
        }
        catch(OperationCanceledException){return;}
        finally{if(navigation==_signupNavigation)_routing=false;}
    }
    // Load exactly one room.  A just-ended exact round gets one bounded lookup
    // before notifying and returning to the lobby.
    private async Task LoadSignupAsync()
    {
        // Both fields are snapshotted, and the method does nothing when no route is active.
        var session=_signupSession;var lifetime=_signupLifetime;if(session is null||lifetime is null)return;
        await session.RefreshAsync(lifetime.Token);
        // Back/Open may replace the session while this refresh is in flight.
        if(!ReferenceEquals(_signupSession,session))return;
        var target=session.Target;
        // For horse, history lives under the root's "horse" node; for other kinds, under the
        // target's state. Rows match on "roundId", falling back to "id". When nothing matches,
        // endedRound stays default, with an Undefined kind.
        var root=target.State(session.Root);var endedRound=PelleNor.Models.JsonData.Array(target.GameKind=="horse"?PelleNor.Models.JsonData.Get(session.Root,"horse"):root,"history").FirstOrDefault(row=>PelleNor.Models.JsonData.Number(row,"roundId",PelleNor.Models.JsonData.Number(row,"id"))==target.RoundId);
        // The phase falls back from "phase" to "status" to "phaseLabel".
        var exactPhase=PelleNor.Models.JsonData.Text(root,"phase",PelleNor.Models.JsonData.Text(root,"status",PelleNor.Models.JsonData.Text(root,"phaseLabel")));
        // Closed counts only when the state is still on the target round. Settling phases are
        // excluded, so a round that is still settling keeps the room open.
        var exactClosed=PelleNor.Models.JsonData.Number(root,"roundId")==target.RoundId&&GameSettlement.Closed(exactPhase)&&!(exactPhase=="settling"||exactPhase=="settlement"||exactPhase=="结算中");
        // The round counts as ended when its state is closed, or when it no
        // longer matches and it was either observed active or is in history.
        if(exactClosed||(!target.Matches(session.Root)&&(_signupObservedActive||endedRound.ValueKind==JsonValueKind.Object)))
        {
            // The summary comes from the history row's "summary" or "label". For non-horse kinds,
            // an empty result falls back to the settlement read from the state.
            var endedSummary=PelleNor.Models.JsonData.Text(endedRound,"summary",PelleNor.Models.JsonData.Text(endedRound,"label"));
            if(endedSummary.Length==0&&target.GameKind!="horse")endedSummary=GameSettlement.Read(root,target.RoundId,target.GameKind)?.Summary??"";
            // The navigation number is bumped and captured, so the lobby fallback below runs only
            // if nothing newer has navigated since.
            ClearSignupRoute();_gameNavigation++;var navigation=_gameNavigation;_tableOpen=false;_round=0;ActionDock.Visibility=Visibility.Collapsed;
            DetailBody.Children.Clear();ResetChatRoom();PageScroll.ScrollToTop();
            try{await LoadAsync();}catch(Exception x)when(x is not OperationCanceledException){if(navigation==_gameNavigation)await ReturnFromSignupAsync();}
            // Never let a surviving late callback imply that the next target is
            // live after its round has ended.
            if(Main?.IsAuthenticated!=true||!IsVisible||_signupSession!=null||_kind!=target.GameKind)return;
            // The message is cleared after five seconds, but only if no other status text replaced
            // it in the meantime.
            var endedMessage=$"{target.Title} #{target.RoundId} 已结束"+(endedSummary.Length>0?" · "+endedSummary:"");
            Status.Text=endedMessage;Status.Visibility=Visibility.Visible;
            var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};
            timer.Tick+=(_,_)=>{timer.Stop();if(Status.Text==endedMessage)Status.Text="";};
            timer.Start();return;
        }
        // OR-assignment keeps this true once the target was seen live, so a later mismatch is
        // treated as the round ending.
        _signupObservedActive|=target.Matches(session.Root);
        // Replacing the panel around focus could erase a just-typed TenHalf
        // stake.  Pause only while that input still owns focus; other signup
        // targets do not have draft controls and refresh normally.
        if(target.GameKind=="tenhalf"&&DetailBody.IsKeyboardFocusWithin&&target.CanJoin(session.Root,Main!.GameSignupNow))return;
        RenderSignupTarget(session.Root);
    }
    private void RenderSignupTarget(JsonElement root)
    {
        // Reads the session at call time, so a button from an older panel renders whatever route
        // is now current, or nothing.
        var session=_signupSession;if(session is null)return;var target=session.Target;
        _root=root;_round=target.RoundId;Actions.Children.Clear();ActionDock.Visibility=Visibility.Collapsed;AutoSignup.Visibility=Visibility.Collapsed;AutoStart.Visibility=Visibility.Collapsed;
        DetailBody.Children.Clear();GameTitle.Text=target.Title;GameTitle.Visibility=Visibility.Visible;
        DetailBody.Children.Add(GameUi.Text($"{target.Title} · 场次 #{target.RoundId}",24,null,true));
        if(!target.Matches(root))
        {
            DetailBody.Children.Add(GameUi.Text("本局已结束或暂不可用。",17,GameUi.Gold,true));
        }
        else
        {
            var state=target.State(root);
            DetailBody.Children.Add(GameUi.Text(GameDisplay.Phase(JsonData.Text(state,"phaseLabel",JsonData.Text(state,"phase",JsonData.Text(state,"status")))),16));
            // Texas and horse read "amount". Other kinds read "ante", then "amount", then the
            // notice's own amount.
            var ante=JsonData.Number(state,target.GameKind=="texas"||target.GameKind=="horse"?"amount":"ante",JsonData.Number(state,"amount",target.Amount));
            if(ante>0)DetailBody.Children.Add(GameUi.Text($"{target.AmountLabel} {ante:N0} 银元",15,GameUi.Gold));
            // The head count falls back from "playerCount" to "entrantCount" to the length of the
            // players array.
            DetailBody.Children.Add(GameUi.Text($"{JsonData.Number(state,"playerCount",JsonData.Number(state,"entrantCount",JsonData.Array(state,"players").Length))} 人 · {(target.Joined(root)?"已报名":"未报名")}",14));
            if(!target.SupportsSignup)
            {
                DetailBody.Children.Add(GameUi.Text("本入口当前只读；服务端尚未完成目标场次报名校验。",14,GameUi.Gold));
            }
            else if(target.CanJoin(root,Main!.GameSignupNow))
            {
                if(target.GameKind=="tenhalf")
                {
                    // The TenHalf stake is restored from local preferences and saved on every
                    // change, so it survives a panel rebuild.
                    var stake=GameUi.Amount(LocalPreferences.Read("game.signup.tenhalf.amount",""),value=>LocalPreferences.Save("game.signup.tenhalf.amount",value));
                    DetailBody.Children.Add(GameUi.Text("请输入报名金额，不超过本局下注上限。",13,GameUi.Muted));
                    // A stake that does not parse is sent as 0. The session captured at render
                    // lets JoinSignupAsync reject a click from a replaced panel.
                    DetailBody.Children.Add(GameUi.Row(stake,GameUi.Button("报名本局",()=>RunAsync(()=>JoinSignupAsync(long.TryParse(stake.Text,out var value)?value:0,session),true),true)));
                }
                else DetailBody.Children.Add(GameUi.Button("报名本局",()=>RunAsync(()=>JoinSignupAsync(0,session),true),true));
            }
            else DetailBody.Children.Add(GameUi.Text(target.Expired(Main!.GameSignupNow)?"报名已截止":"当前已报名、已开局、满员或不允许报名。",13,GameUi.Muted));
            foreach(var player in JsonData.Array(state,"players"))DetailBody.Children.Add(GameUi.Text(GameIdentity.Name(player,"玩家"),13,GameUi.Muted));
            if(target.Joined(root)&&target.GameKind!="tenhalf")
                DetailBody.Children.Add(GameUi.Text("已报名；可返回游戏大厅进入本局继续游戏。",13,GameUi.Muted));
        }
        DetailBody.Children.Add(GameUi.Button("刷新本局状态",()=>RunAsync(LoadSignupAsync),false));
        DetailBody.Children.Add(GameUi.Button("返回游戏大厅",ReturnFromSignupAsync,false));
    }
    private async Task JoinSignupAsync(long tenhalfAmount,GameSignupSession expected)
    {
        // Nothing happens when there is no live route, or when the button's session is no longer
        // current.
        var session=_signupSession;var lifetime=_signupLifetime;if(session is null||lifetime is null)return;
        try
        {
            if(!ReferenceEquals(session,expected))return;
            await session.JoinAsync(lifetime.Token,tenhalfAmount);
            if(!ReferenceEquals(_signupSession,session))return;
            // The panel is redrawn from the joined state before the main model refreshes balances.
            RenderSignupTarget(session.Root);Status.Text="本局报名成功";Status.Visibility=Visibility.Visible;await Main!.RefreshAfterGameAsync();
        }
        catch
        {
            // A rejected join or interrupted success response still replaces the
            // panel; the user must be able to inspect live truth and retry.
            if(ReferenceEquals(_signupSession,session))
            {
                // Errors from this recovery refresh are swallowed so that the original join
                // failure is what propagates.
                try{await session.RefreshAsync(lifetime.Token);RenderSignupTarget(session.Root);}catch{}
            }
            throw;
        }
    }
    private async Task ReturnFromSignupAsync()
    {
        // The route is revoked and the game navigation bumped before the lobby reloads, so pending
        // signup or table callbacks become stale.
        ClearSignupRoute();_gameNavigation++;_tableOpen=false;_round=0;GameDetail.Visibility=ActionDock.Visibility=Visibility.Collapsed;
        LobbyHeader.Visibility=Channels.Visibility=Visibility.Visible;ResetChatRoom();await RefreshLobbyAsync();
    }
    /// <summary>
    /// After the boards refresh, the table is redrawn only if the view is still on Texas for the
    /// same user, generation and navigation, and is visible. Cancellation ends it silently.
    /// </summary>
    private async Task RefreshTexasBoardsForViewAsync(long uid, long generation, int navigation)
    {
        try
        {
            await RefreshTexasBoardsAsync();
            if (_kind == "texas" && (Main?.Profile?.Uid ?? 0) == uid && generation == _texasGeneration && navigation == _gameNavigation && GameDetail.IsVisible)
                RenderTexas(_root);
        }
        catch (OperationCanceledException)
        {
        }
    }
    /// <summary>
    /// Round 0 marks a new table; _kind and _round are set before the session is ensured and the
    /// create is submitted.
    /// </summary>
    private async Task QuickCreateTexasAsync(long amount)
    {
        _kind = "texas";
        _round = 0;
        await EnsureTexasAsync();
        await SubmitTexasAsync("create", amount);
    }
    /// <summary>
    /// Join targets the given round with the same ordering: the round is set, then the session is
    /// ensured, then the join is submitted.
    /// </summary>
    private async Task JoinTexasAsync(long round, long amount)
    {
        _kind = "texas";
        _round = round;
        await EnsureTexasAsync();
        await SubmitTexasAsync("join", amount);
    }
    /// <summary>
    /// Runs synchronously. It keeps the existing session unless there is none or the user id
    /// changed, then returns a completed task.
    /// </summary>
    private Task EnsureTexasAsync()
    {
        var uid = Main?.Profile?.Uid ?? 0;
        if (_texas is null || _texasOwner != uid)
        {
            _texas = new TexasSession(Portal, uid, null);
            _texasOwner = uid;
        }
        return Task.CompletedTask;
    }
}
