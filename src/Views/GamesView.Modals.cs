/*
 * Builds the leaderboard modals, the auto sign-up and auto-start dialog, the countdown on
 * settlement result overlays, and sending emotes at the poker table. Ordinary boards are fetched
 * from the portal's leaderboards for each opening. Texas boards come from _texasBoards after an
 * async refresh.
 * Each modal redraws one panel in place when a period button is pressed. Both settlement
 * countdowns share one DispatcherTimer field and one overlay field. Work that resumes after an
 * await checks the current kind, profile uid or a generation or navigation counter, so a late
 * reply is dropped instead of drawn.
 */
using PelleNor.Controls;

using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GameUi = PelleNor.Controls.GameUi;
namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    private async void Leaderboards(object sender, RoutedEventArgs e)
    {
        // Texas boards have their own data source and layout, so that branch fetches them first
        // and renders them separately.
        if (_kind == "texas")
        {
            await RefreshTexasBoardsAsync();
            RenderTexasBoards();
            return;
        }
        var contents = new StackPanel();
        // The boards are fetched at each opening (the game's own reply carries none); after a
        // failed fetch the dialog shows the boards fetched last.
        try { _leaderboards = await Portal.LeaderboardsAsync(_lifetime.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception error) { Status.Text = "排行榜读取失败：" + error.Message; Status.Visibility = Visibility.Visible; }
        var pair = JsonData.Get(JsonData.Get(_leaderboards, "leaderboards"), _kind);
        void Render(string period)
        {
            contents.Children.Clear();
            var rows = JsonData.Get(pair, period);
            // A period may hold a bare array or an object with a "rows" array; both shapes are
            // handled.
            var items = rows.ValueKind == JsonValueKind.Array ? rows.EnumerateArray().ToArray() : JsonData.Array(rows, "rows");
            if (items.Length == 0) contents.Children.Add(GameUi.Text("暂无可展示的榜单数据", 12, GameUi.Muted));
            // Only the first ten rows are shown. The amount falls back from netAmount to
            // silverGain, then to 0.
            foreach (var x in items.Take(10))
                contents.Children.Add(GameUi.Text($"{GameIdentity.Name(x, "玩家")}    {JsonData.Number(x, "netAmount", JsonData.Number(x, "silverGain", 0)):N0} 银元", 13, null));
        }
        Render("today");
        var today = GameUi.Button("今日", () => { Render("today"); return Task.CompletedTask; });
        var total = GameUi.Button("累计", () => { Render("total"); return Task.CompletedTask; });
        // Re-invokes the whole handler, which builds a new panel and modal instead of updating
        // this one.
        var refresh = GameUi.Button("刷新排行榜", () => { Leaderboards(this, new RoutedEventArgs()); return Task.CompletedTask; });
        ShowModal("排行榜", GameUi.Stack(contents, today, total, refresh));
    }
    /// <summary>
    /// Reads _texasBoards and _texasBoardError, which RefreshTexasBoardsAsync fills, so it must run
    /// after that refresh.
    /// </summary>
    private void RenderTexasBoards()
    {
        var rowsPanel = new StackPanel();
        void Render(string period)
        {
            rowsPanel.Children.Clear();
            var leaderboards = JsonData.Get(JsonData.Get(_texasBoards, "leaderboards"), "texas");
            var rows = JsonData.Get(leaderboards, period);
            var items = rows.ValueKind == JsonValueKind.Array ? rows.EnumerateArray().ToArray() : JsonData.Array(rows, "rows");
            // The error text appears above any rows, so stale rows can still show beneath it.
            if (_texasBoardError.Length > 0) rowsPanel.Children.Add(GameUi.Text(_texasBoardError, 13, GameUi.Gold));
            if (items.Length == 0) rowsPanel.Children.Add(GameUi.Text("暂无已结算的排行记录", 13, GameUi.Muted));
            // Shows up to twenty rows. Index 0 gets 🥇 and index 3 gets "4". The net format turns
            // 1500 into "+1,500", -20 into "-20" and 0 into "0".
            for (var i = 0; i < Math.Min(20, items.Length); i++)
            {
                var x = items[i];
                rowsPanel.Children.Add(GameUi.Stack(
                    GameUi.Text((i < 3 ? new[] { "🥇", "🥈", "🥉" }[i] : (i + 1).ToString()) + " " + JsonData.Text(x, "label", GameIdentity.Name(x, "玩家")), 15, GameUi.Gold, true),
                    GameUi.Text($"{JsonData.Number(x, "games")} 局 · {JsonData.Number(x, "wins")} 胜 · 净收益 {JsonData.Number(x, "netAmount").ToString("+#,0;-#,0;0")} 银元", 12, GameUi.Muted)));
            }
        }
        Render("today");
        var today = GameUi.Button("今日", () => { Render("today"); return Task.CompletedTask; });
        var total = GameUi.Button("累计", () => { Render("total"); return Task.CompletedTask; });
        // After a refresh the view always returns to the today period, even if total was showing.
        var refresh = GameUi.Button("刷新排行榜", async () => { await RefreshTexasBoardsAsync(); Render("today"); });
        ShowModal("德州排行榜", GameUi.Stack(rowsPanel, today, total, refresh));
    }
    /// <summary>
    /// start=true configures auto-start and false configures auto sign-up.
    /// </summary>
    private void ShowAutomation(bool start)
    {
        var enabled = GameUi.CheckBox("开启自动化", false, null);
        var min = NumberBox(1);
        var max = NumberBox(1);
        var count = NumberBox(1);
        var fields = new StackPanel();
        fields.Children.Add(GameUi.Field("最低银元", min));
        fields.Children.Add(GameUi.Field("最高银元", max));
        fields.Children.Add(GameUi.Field("局数", count));
        Button save = null!;
        save = GameUi.Button("保存", () => RunAsync(async () =>
        {
            // Minimum must be positive and rounds must be 1 to 100. Max must be at least min only
            // for sign-up. Auto-start skips that range check.
            if (!long.TryParse(min.Text, out var minimum) || minimum <= 0
                || !long.TryParse(max.Text, out var maximum)
                || (!start && maximum < minimum)
                || !int.TryParse(count.Text, out var rounds) || rounds < 1 || rounds > 100)
                throw new InvalidOperationException("请输入有效金额范围及 1–100 局。");
            // The key is derived from every input, so a changed setting produces a new key.
            var key = MutationKey($"auto:{_kind}:{start}:{enabled.IsChecked}:{minimum}:{maximum}:{rounds}");
            // Auto-start sends the minimum as both bounds: min 500 with max 0 sends 500 and 500.
            var result = await Portal.GameAutomationAsync(_kind, start, enabled.IsChecked == true, minimum, start ? minimum : maximum, rounds, key, _lifetime.Token);
            // Complete runs only after the call returns, so a throwing save never reaches it.
            _requestKeys.Complete(key);
            Render(result);
            await Main!.RefreshAfterGameAsync();
        }, true));
        void Update()
        {
            fields.Visibility = enabled.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ((TextBlock)save.Content).Text = "保存并" + (enabled.IsChecked == true ? "开启" : "关闭") + (start ? "自动开局" : "自动报名");
        }
        enabled.Checked += (_, _) => Update();
        enabled.Unchecked += (_, _) => Update();
        // Runs once so the collapsed fields and the label match the initially unchecked box.
        Update();
        ShowModal(start ? "自动开局" : "自动报名", GameUi.Stack(enabled, fields, save));
    }
    /// <summary>
    /// True only outside fixture mode, when signed in as the owner uid and this view is visible.
    /// </summary>
    private bool OwnsVisibleTable(long owner) =>
        !_fixtureMode && Main?.IsAuthenticated == true && Main.Profile?.Uid == owner && IsVisible;
    /// <summary>
    /// Compares the model, uid, session cookie and navigation counter captured before an await. Any
    /// change means the signup reply belongs to a stale session or page.
    /// </summary>
    private bool SignupStillCurrent(MainViewModel model, long? uid, string cookie, int navigation) =>
        ReferenceEquals(Main, model) && model.IsAuthenticated && model.Profile?.Uid == uid
        && Portal.SessionIdentity == cookie && navigation == _signupNavigation;
    private void StartSettlementTimer(EventHandler tick)
    {
        // Stops any earlier countdown first, so only one timer ticks at a time.
        _settlementTimer?.Stop();
        _settlementTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _settlementTimer.Tick += tick;
        _settlementTimer.Start();
    }
    private void ArmSettlementClose(string kind, GameSettlement entry, Button confirm, int remaining)
    {
        async Task CloseAsync()
        {
            // Both the click and the timer reach here; the null check makes the second call do
            // nothing.
            if (_settlementOverlay is null) return;
            _settlementTimer?.Stop();
            Surface.Children.Remove(_settlementOverlay);
            _settlementOverlay = null;
            // The overlay is removed even when the game kind has changed; only the table switch is
            // skipped.
            if (_fixtureMode || _kind != kind) return;
            // Move on to the next open round, preferring a table this player already joined.
            var tables = GameLobby.Tables(JsonData.Get(_root, "game"))
                .Where(t => JsonData.Number(t, "roundId", 0) != entry.Round && !GameSettlement.Closed(JsonData.Text(t, "phase", "")))
                .ToArray();
            var next = tables.FirstOrDefault(t => JsonData.Text(t, "action", "") == "joined");
            // When no table has a "joined" action, FirstOrDefault yields an Undefined element, so
            // the first remaining table is used.
            if (next.ValueKind != JsonValueKind.Object) next = tables.FirstOrDefault();
            // With no remaining tables, roundId reads 0, so _tableOpen becomes false.
            _round = JsonData.Number(next, "roundId", 0);
            _tableOpen = _round > 0;
            ResetChatRoom();
            await RunAsync(LoadAsync, false);
        }
        confirm.Click += async (_, _) => await CloseAsync();
        StartSettlementTimer(async (_, _) =>
        {
            // With remaining at 5, the label reads 4 after the first second, and the overlay
            // closes on the fifth tick.
            remaining--;
            confirm.Content = $"确认（{remaining} 秒后自动关闭）";
            if (remaining <= 0) await CloseAsync();
        });
    }
    /// <summary>
    /// Like ArmSettlementClose, but it only removes the overlay and never moves to another table.
    /// </summary>
    private void ArmSettlementDismiss(Button confirm, int remaining)
    {
        void Dismiss()
        {
            _settlementTimer?.Stop();
            if (_settlementOverlay is not null) Surface.Children.Remove(_settlementOverlay);
            _settlementOverlay = null;
        }
        confirm.Click += (_, _) => Dismiss();
        StartSettlementTimer((_, _) =>
        {
            remaining--;
            ((TextBlock)confirm.Content).Text = $"确认（{remaining} 秒后自动关闭）";
            if (remaining <= 0) Dismiss();
        });
    }
    /// <summary>
    /// A number input prefilled with value, read back as text by the caller.
    /// </summary>
    private static TextBox NumberBox(long value) => GameUi.Amount(value.ToString(), _ => { });
    /// <summary>
    /// Shows content in a dialog over the page that only closes; nothing is submitted.
    /// </summary>
    private void ShowModal(string title, UIElement content)
    {
        var dialog = new FormDialog(this, title, 640);
        dialog.AddElement(content);
        dialog.Submit.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
    }
    private async Task SendTexasEmoteAsync(JsonElement item, long uid)
    {
        // The busy flag drops a second emote while one is in flight, and finally always clears it.
        if (_texasEmoteBusy) return;
        _texasEmoteBusy = true;
        var generation = _texasGeneration;
        try
        {
            var (state, sent) = await _texas.SubmitAsync("emote:" + JsonData.Text(item, "key", ""), 0, _round, _lifetime.Token, false);
            // If the signed-in user changed during the await, the result is discarded.
            if (Main?.Profile?.Uid != uid) return;
            if (sent) _lastTexasEmote = DateTime.UtcNow;
            // The render is skipped if the view left Texas or the generation moved on during the
            // send.
            if (_kind == "texas" && generation == _texasGeneration) RenderTexas(state);
        }
        catch (Exception exception)
        {
            Status.Text = exception.Message;
            Status.Visibility = Visibility.Visible;
        }
        finally
        {
            _texasEmoteBusy = false;
        }
    }
}
