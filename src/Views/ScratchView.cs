/*
 * Builds a nine-cell scratch card that draws itself from either a live ScratchSession or a fixed
 * snapshot passed to Preview. With a portal, the session's Changed event drives Render. Without
 * one, tiles can be enabled, but ActAsync ignores every action. Actions go to the session and then
 * trigger the wallet callback. Each RefreshExpiredAsync call reloads once an open card's timer
 * reads zero, and otherwise only redraws the stats countdown.
 */
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelleNor.Views;

public sealed class ScratchView : StackPanel
{
    private readonly ScratchSession? _session;
    private readonly Func<Task>? _wallet;
    /// <summary>
    /// Gate for every action and for tile enabling. When no delegate is given, it is true exactly
    /// when a portal was supplied.
    /// </summary>
    private readonly Func<bool> _authorized;
    /// <summary>
    /// Read only when there is no session.
    /// </summary>
    private ScratchSnapshot? _snapshot;
    /// <summary>
    /// Id of the card whose tiles are built. It is 0 when no card exists, and a different id forces
    /// a rebuild.
    /// </summary>
    private long _cardId;
    private readonly UniformGrid _tiles = new() { Columns = 3, Rows = 3 };
    private readonly StackPanel _stats = new();
    private readonly StackPanel _actions = new();
    private readonly TextBlock _notice = GameUi.Text("", 12, GameUi.Gold);
    private readonly TextBlock _hint = GameUi.Text("拖动刮开，或点击单格揭晓", 11, GameUi.Muted);
    private readonly Grid _layout = new();
    private readonly List<ScratchTile> _cells = [];

    public ScratchView(PortalClient? portal, Func<Task>? wallet = null, Func<bool>? authorized = null)
    {
        _wallet = wallet; _authorized = authorized ?? (() => portal is not null);
        if (portal is not null)
        {
            _session = new ScratchSession(portal); _session.Changed += Render;
        }
        MaxWidth = 980;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Header
        var balance = GameUi.Text("", 13, GameUi.Gold, true);
        balance.HorizontalAlignment = HorizontalAlignment.Right;
        // Binds to BalanceText on the inherited DataContext. This class never sets one.
        balance.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("BalanceText") { StringFormat = "{0} 银元" });
        Children.Add(balance);
        Children.Add(GameUi.Text("刮出今日好运", 28, bold: true));
        Children.Add(GameUi.Text(
            "九格惊喜 · 与 TG /scratch 同步",
            13, GameUi.Muted));
        var ticket = GameUi.Card(GameUi.Stack(
            GameUi.Text(
                "✨ OBVIREL 幸运刮刮卡",
                14, GameUi.Gold, true),
            _tiles, _hint, _actions), "#665338", 14);
        ticket.SetResourceReference(Border.BackgroundProperty, "PanelSoft");
        var stats = GameUi.Card(_stats, "#183441", 18);
        stats.SetResourceReference(Border.BackgroundProperty, "PanelSoft");
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.Children.Add(ticket);
        _layout.Children.Add(stats);
        // At 640 or more pixels wide, stats sit in column 1 beside the ticket. Narrower, stats
        // move to row 1 and column 1 collapses to zero width.
        void Arrange()
        {
            var wide = ActualWidth >= 640;
            Grid.SetColumn(stats, wide ? 1 : 0); Grid.SetRow(stats, wide ? 0 : 1);
            _layout.ColumnDefinitions[1].Width = wide ? new GridLength(1.4, GridUnitType.Star) : new GridLength(0);
            ticket.Margin = new Thickness(0, 0, wide ? 18 : 0, 14);
        }
        // Also runs on Loaded so placement is right before any size change.
        SizeChanged += (_, _) => Arrange(); Loaded += (_, _) => Arrange();
        Children.Add(_layout);
        Children.Add(_notice);
        Render();
    }

    /// <summary>
    /// Never calls the portal in preview or when unauthorized.
    /// </summary>
    public Task RefreshAsync() => _session is null || !_authorized() ? Task.CompletedTask : _session.RefreshAsync();

    public async Task RefreshExpiredAsync()
    {
        // Only an open card whose SecondsLeft is exactly 0 triggers a reload.
        if (_session?.Snapshot?.Card is { IsOpen: true } card
            && card.SecondsLeft(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) == 0)
        {
            await RefreshAsync();
        }
        else
        {
            RenderStats();
        }
    }

    public void Preview(ScratchSnapshot snapshot)
    {
        // A still-running card gets its expiry reset to 30 seconds from now; for example, a
        // fixture expiring in an hour shows a 30-second countdown. Expired cards stay as given.
        if (snapshot.Card is { IsOpen: true } card
            && card.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            snapshot = snapshot with
            {
                Card = card with { ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 30_000 }
            };
        }
        _snapshot = snapshot;
        Render();
    }

    private void Render()
    {
        var snapshot = _session?.Snapshot ?? _snapshot;
        var card = snapshot?.Card;
        var busy = _session?.Busy == true;
        var preview = _session is null && _snapshot is not null;
        // Tiles are rebuilt only when the card id changes or none exist yet. Otherwise the
        // existing tiles are updated in place.
        if (_cardId != (card?.Id ?? 0) || _cells.Count == 0)
        {
            _cardId = card?.Id ?? 0; _tiles.Children.Clear(); _cells.Clear();
            if (card is not null) foreach (var item in card.Cells)
            {
                // snapshot is non-null here because card was read from it.
                var tile = new ScratchTile(item, snapshot!.Cost);
                tile.Reveal += async position => await ActAsync("reveal", position);
                _cells.Add(tile); _tiles.Children.Add(tile);
            }
        }
        if (card is not null)
        {
            foreach (var tile in _cells)
            {
                // First throws if a built tile's position is missing from the current cells.
                // Positions must stay stable for a card id.
                tile.Update(card.Cells.First(cell => cell.Position == tile.Cell.Position), !busy);
                // A tile is clickable only when not busy, the card is open, time remains, and
                // either preview mode applies or the session is reconciled and authorized.
                tile.IsEnabled = !busy && card.IsOpen
                    && (preview || (_session?.Reconciled == true && _authorized()))
                    && card.SecondsLeft(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) > 0;
            }
        }
        _actions.Children.Clear();
        var canAct = !busy && (preview || (_session?.Reconciled == true && _authorized()));
        if (card?.IsOpen == true)
        {
            // Price of the unopened cells; for example, 3 opened at cost 100 gives 6 × 100 = 600.
            // Cost falls back to 100.
            var remainingCost = (9 - card.Opened) * (snapshot?.Cost ?? 100);
            _actions.Children.Add(GameUi.Row(
                GameUi.Button($"一键刮开 · {remainingCost:N0} 银元", () => ActAsync("all"), true, canAct, true),
                GameUi.Button("放弃本张", () => ActAsync("abandon"), false, canAct, false)));
        }
        else
        {
            _actions.Children.Add(GameUi.Button("⊕ 领取新卡", () => ActAsync("start"), true, canAct, true));
        }
        // Checked in order: busy, all nine opened, no card, open, ended.
        _hint.Text = busy ? "正在揭晓…" : card?.Opened == 9 ? "本张已全部揭晓"
            : card is null ? "开卡免费 · 每格 100 银元"
            : card.IsOpen ? "拖动刮开，或点击单格揭晓" : "本张已结束，未刮格子不扣款";
        // A session error takes precedence over the snapshot notice.
        _notice.Text = _session?.Error ?? snapshot?.Notice ?? "";
        RenderStats();
    }

    private void RenderStats()
    {
        var snapshot = _session?.Snapshot ?? _snapshot;
        var card = snapshot?.Card;
        _stats.Children.Clear();
        // The format +0;-0;0 always shows a sign, so 250 becomes +250, −80 becomes -80 and 0 stays
        // 0.
        foreach (var item in new[]
        {
            GameUi.Text("本张战绩", 18, bold: true), GameUi.Text($"已刮格子                       {(card?.Opened ?? 0)} / 9", 12),
            GameUi.Text("实际净收益", 12, GameUi.Muted), GameUi.Text(
                $"{card?.Net ?? 0:+0;-0;0}",
                30, GameUi.Gold, true), GameUi.Text("银元 · 已计入结算手续费", 10, GameUi.Muted),
            GameUi.Text($"每格 {snapshot?.Cost ?? 100:N0} 银元\n每张 9 格", 13),
            GameUi.Text($"{snapshot?.IdleSeconds ?? 30} 秒无操作结束本张，未刮格子不扣款。奖额与手续费规则和 TG 群内一致。",
                12, GameUi.Muted),
            GameUi.Text("有效银元结算可能触发游戏随机掉落，受概率、冷却和每小时次数限制。", 12, GameUi.Muted)
        })
        {
            _stats.Children.Add(item);
        }
        // The countdown is computed at call time, so it changes only when RenderStats runs again.
        if (card?.IsOpen == true)
        {
            _stats.Children.Add(GameUi.Text(
                $"剩余操作时间 {card.SecondsLeft(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())} 秒",
                12, GameUi.Cyan));
        }
    }

    private async Task ActAsync(string action, int position = 0)
    {
        if (_session is null || !_authorized()) return;
        if (action == "all")
        {
            // Uses the session snapshot, so 4 opened at cost 100 gives 5 cells and 500.
            var remaining = 9 - (_session.Snapshot?.Card?.Opened ?? 0);
            var amount = remaining * (_session.Snapshot?.Cost ?? 100);
            if (MessageBox.Show(Window.GetWindow(this),
                $"刮开剩余 {remaining} 格，共 {amount:N0} 银元。余额不足时将保留已成功揭晓的格子。",
                "一键刮开", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        }
        try
        {
            await _session.ActAsync(action, position);
            // The wallet refreshes only after the action succeeds and the user is still
            // authorized.
            if (_authorized() && _wallet is not null) await _wallet();
        }
        catch (Exception error)
        {
            // The next Render replaces this text with the session error or the snapshot notice.
            _notice.Text = error.Message;
        }
    }
}
