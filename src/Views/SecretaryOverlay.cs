/*
 * Builds a right-aligned floating panel from one shared session snapshot. It holds a life card,
 * shown full or folded to a narrow tab, and a drop card that appears only while the drop is
 * active. Render clears and rebuilds every child in three cases: when the session changes, when
 * the appearance changes, or when the one-second timer sees the drop's active state flip. Each
 * card opens at most one detail window of its kind, and that window is reused until it closes. The
 * preview class runs the same overlay from an in-memory snapshot through a service that refuses
 * snapshot and submit calls. SecretaryUi supplies the themed text, buttons, cards and cropped
 * portraits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

/// 小秘边缘悬浮入口：人生卡片与掉落卡片复用同一个服务快照。
public sealed class SecretaryOverlay : StackPanel
{
    /// <summary>
    /// Null until Bind runs, and Render draws nothing while it is null.
    /// </summary>
    private SecretaryActivitySession? _session;
    /// <summary>
    /// Each detail slot holds one window per card kind, and the window's Closed handler in Open
    /// sets the slot back to null.
    /// </summary>
    private SecretaryDetailWindow? _lifeWindow;
    private SecretaryDetailWindow? _dropWindow;
    /// <summary>
    /// Folded state, read from the settings file at construction and rewritten only by
    /// SetCollapsed.
    /// </summary>
    private bool _collapsed;
    /// <summary>
    /// Drop state as last drawn, so the timer rebuilds only when a drop starts or expires, not on
    /// every tick.
    /// </summary>
    private bool _wasActive;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The card is folded only when this per-user file holds exactly "1".
    /// </summary>
    private readonly string _settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "secretary-collapsed.txt");

    public SecretaryOverlay()
    {
        MaxWidth = 300;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        // A missing file or an IOException leaves the card unfolded.
        try { _collapsed = File.Exists(_settings) && File.ReadAllText(_settings) == "1"; }
        catch (IOException) { }
        // With no session the left side is false, so a tick rebuilds only if a drop was shown
        // before.
        _timer.Tick += (_, _) => { if ((_session is not null && SecretaryActivity.ActiveDrop(_session.Drop, _session.Now)) != _wasActive) Render(); };
        // The timer and the subscription to the static appearance event live only while the
        // overlay is in the visual tree, so a removed overlay is not kept alive or redrawn.
        Loaded += (_, _) => { _timer.Start(); AppAppearance.Changed += Render; };
        Unloaded += (_, _) => { _timer.Stop(); AppAppearance.Changed -= Render; };
    }
    public void Bind(SecretaryActivitySession? session)
    {
        // Rebinding the same session does nothing, so any open detail windows stay open.
        if (ReferenceEquals(_session, session)) return;
        if (_session is not null) _session.Changed -= Render;
        // Open windows were built from the old session, so they are closed before the swap.
        _lifeWindow?.Close(); _dropWindow?.Close(); _lifeWindow = _dropWindow = null;
        _session = session;
        if (_session is not null) _session.Changed += Render;
        Render();
    }
    private void SetCollapsed(bool value)
    {
        // The preference is saved before the field changes, and a failed save still folds or
        // unfolds the card for this run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_settings)!); File.WriteAllText(_settings, value ? "1" : "0"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 折叠偏好不影响功能 */ }
        _collapsed = value;
        Render();
        SecretaryUi.Fade(this);
    }
    private void Render()
    {
        // Session events may arrive off the UI thread, so the call is queued to the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Render); return; }
        // Every render starts from empty; no earlier element survives a rebuild.
        Children.Clear();
        if (_session is null) return;
        var life = _session.Life;
        if (SecretaryActivity.Exists(life))
        {
            if (_collapsed)
            {
                // The folded tab is 36 px wide and unfolds the card when clicked.
                var collapsed = SecretaryUi.Button("小\n秘\n人\n生", () => SetCollapsed(false)); collapsed.Width = 36; collapsed.Padding = new(8); collapsed.HorizontalAlignment = HorizontalAlignment.Right; collapsed.ToolTip = "展开小秘人生";
                Children.Add(collapsed);
            }
            else
            {
                // The star column holds the card button and the Auto column holds the fold arrow
                // beside it.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var content = new DockPanel();
                var portrait = SecretaryUi.Portrait(life, 46, 56); portrait.Margin = new(0, 0, 12, 0);
                content.Children.Add(portrait);
                var text = new StackPanel();
                text.Children.Add(SecretaryUi.Text($"小秘人生 · {JsonData.Text(life, "age")} 岁", 12, AppAppearance.Light ? "PrimaryText" : "AccentColor"));
                var title = SecretaryUi.Text(JsonData.Text(life, "title"), 14, "PrimaryText"); title.TextWrapping = TextWrapping.Wrap; title.TextTrimming = TextTrimming.CharacterEllipsis; text.Children.Add(title);
                // A missing or null myVote means no choice has been made in this chapter yet.
                text.Children.Add(SecretaryUi.Text(JsonData.Get(life, "myVote").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "查看人生档案" : "本章已选择", 11, "MutedText"));
                content.Children.Add(text);
                // The button is created with empty text and its content is then replaced by the
                // portrait-and-text panel.
                var button = SecretaryUi.Button("", () => Open(true)); button.Content = content; button.Padding = new(0);
                grid.Children.Add(button);
                var collapse = SecretaryUi.Button("›", () => SetCollapsed(true)); collapse.Width = 30; collapse.ToolTip = "靠边折叠小秘人生卡片"; Grid.SetColumn(collapse, 1); grid.Children.Add(collapse);
                Children.Add(SecretaryUi.Card(grid));
            }
        }
        // Recorded at draw time so the timer compares against what is actually on screen.
        _wasActive = SecretaryActivity.ActiveDrop(_session.Drop, _session.Now);
        if (_wasActive)
        {
            var drop = _session.Drop;
            var text = new StackPanel();
            text.Children.Add(new ChatMessageText { MessageText = "✨ " + JsonData.Text(drop, "title", "呲呲呲掉落"), FontSize = 15, Foreground = SecretaryUi.Brush(AppAppearance.Light ? "PrimaryText" : "AccentColor") });
            text.Children.Add(SecretaryUi.Text($"剩余 {JsonData.Number(drop, "remainingCount")}/{JsonData.Number(drop, "totalCount")} 份", 13, "PrimaryText"));
            // When canClaim is false, disabledReason is shown, or the default text if it is
            // absent.
            text.Children.Add(SecretaryUi.Text(JsonData.Flag(drop, "canClaim") ? $"本时段已领 {JsonData.Number(drop, "myClaimCount")}/{JsonData.Number(drop, "claimLimit")} · 去领取" : JsonData.Text(drop, "disabledReason", "本时段已领满"), 11, "MutedText"));
            var button = SecretaryUi.Button("", () => Open(false)); button.Content = text; button.Padding = new(0);
            Children.Add(SecretaryUi.Card(button));
        }
        // Any session message becomes the tooltip of the whole overlay, and an empty message
        // clears it.
        ToolTip = string.IsNullOrEmpty(_session.Message) ? null : _session.Message;
    }
    private void Open(bool life)
    {
        if (_session is null) return;
        var existing = life ? _lifeWindow : _dropWindow;
        // A second click brings the existing window to the front instead of opening a duplicate.
        if (existing is not null) { existing.Activate(); return; }
        var window = new SecretaryDetailWindow(_session, life) { Owner = Window.GetWindow(this) };
        // Clearing the slot on close lets the next click create a fresh window.
        window.Closed += (_, _) => { if (life) _lifeWindow = null; else _dropWindow = null; };
        if (life) _lifeWindow = window; else _dropWindow = window;
        window.Show();
    }
}
/// <summary>
/// Shows a standalone window with the overlay bound to sample data. "voted" sets myVote and
/// disables voting, "ended" marks the life as ended, and the named modes also open a detail window.
/// </summary>
internal static class SecretaryPreview
{
    // 此入口使用内存示例，不得触碰真实会话、凭据或发起网络请求。
    internal static void Show(string mode)
    {
        var now = DateTimeOffset.UtcNow;
        var time = now.ToUnixTimeMilliseconds();
        // The drop's ten buttons mark indices 6–9 as claimed, which leaves 6 unclaimed to match
        // remainingCount 6. Both expiry times are 600,000 ms, or ten minutes, after now.
        var drop = JsonSerializer.SerializeToElement(new
        {
            serverTimeMs = time,
            revision = 1,
            cici = new { roundId = "offline-drop", status = "active", expiresAtMs = time + 600_000, totalCount = 10, remainingCount = 6, myClaimCount = 1, claimLimit = 3, canClaim = true, title = "小秘呲呲呲掉落 · 离线示例", buttons = Enumerable.Range(0, 10).Select(i => new { id = i.ToString(), label = $"第 {i + 1} 份", claimed = i > 5 }), myResults = new[] { "第 2 份 · 离线示例，不产生收益" } },
            life = new { lifeId = "offline-life", sessionId = "chapter1", revision = 1, historyRevision = "offline", status = mode == "ended" ? "ended" : "voting", age = "37", stage = "成年", attributes = new { health = "80", pressure = "130", career = "105", family = "88", luck = "62", courage = "90" }, title = "在生活的岔路口", body = "小秘站在新的路口，思考事业与生活的平衡。此内容为独立离线状态示例，不是线上剧情。", expiresAtMs = time + 600_000, myVote = mode == "voted" ? "family" : null, canVote = mode != "voted", disabledReason = mode == "voted" ? "本章已选择" : null, rewardRiskText = "离线示例，无真实奖励或扣款。", result = (string?)null, options = new[] { new { id = "career", label = "专注事业" }, new { id = "family", label = "陪伴家人" } } }
        });
        var session = new SecretaryActivitySession(new Offline(), "https://offline.invalid", 1, Path.Combine(Path.GetTempPath(), "obvirel-secretary-preview"));
        // Accept loads the snapshot directly, so the session never has to fetch one from the
        // service.
        session.Accept(drop);
        var window = new Window { Title = "小秘活动 · 独立离线状态示例", Width = 1100, Height = 780, Background = SecretaryUi.Brush("AppBackground") };
        var root = new Grid { Margin = new(28) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The star row is shared by the sample list, pinned bottom-left, and the overlay, which
        // sits top-right.
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(SecretaryUi.Text("OBVIREL 公共聊天室 · 独立离线示例", 28, "PrimaryText"));
        var stack = new StackPanel();
        stack.Children.Add(SecretaryUi.Card(SecretaryUi.Text("此页面只验证悬浮层、折叠及详情布局。\n示例不会访问公网或执行领取、投票。", 14, "PrimaryText")));
        var list = new Border { Child = stack, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 430 };
        Grid.SetRow(list, 1);
        root.Children.Add(list);
        var overlay = new SecretaryOverlay(); overlay.Bind(session);
        Grid.SetRow(overlay, 1);
        root.Children.Add(overlay);
        var composer = new TextBox { Text = "离线示例输入区", MinHeight = 44, Margin = new(0, 12, 0, 0) };
        Grid.SetRow(composer, 2);
        root.Children.Add(composer);
        window.Content = root;
        Application.Current.MainWindow = window;
        window.Show();
        // Any other mode shows only the overlay. "drop" opens the drop detail, and the other named
        // modes open the life detail.
        if (mode is "life" or "voted" or "ended" or "drop") new SecretaryDetailWindow(session, mode is not "drop") { Owner = window }.Show();
    }
    // 示例通道不执行真实读取或操作，只返回离线档案示例。
    private sealed class Offline : ISecretaryService
    {
        /// <summary>
        /// Snapshot and submit throw, so any refresh or claim attempted from the preview fails
        /// instead of doing work.
        /// </summary>
        public Task<JsonElement> SecretarySnapshotAsync(long? revision, CancellationToken token) => throw new InvalidOperationException("离线状态示例");
        public Task<JsonElement> SecretarySubmitAsync(SecretaryOperation operation, CancellationToken token) => throw new InvalidOperationException("离线示例，不执行真实操作");
        /// <summary>
        /// Returns a fixed archive with two chapters listed newest first, whatever lifeId is
        /// passed.
        /// </summary>
        public Task<JsonElement> SecretaryArchiveAsync(string lifeId, CancellationToken token) => Task.FromResult(JsonSerializer.SerializeToElement(new { lifeId, revision = "offline", totalCount = 2, summary = "小秘一路经历选择与成长。这是离线公开档案示例。", phases = new[] { new { title = "成长与探索", body = "在选择中寻找自己的方向。" } }, chapters = new[] { new { id = "2", title = "成年 · 生活的岔路口", body = "新的事业与家庭选择" }, new { id = "1", title = "童年 · 初见", body = "好奇心 curiosity +5，健康 health +2" } } }));
    }
}
internal static class SecretaryUi
{
    /// <summary>
    /// Throws if the key is missing, whereas Text falls back to white through TryFindResource.
    /// </summary>
    internal static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
    internal static TextBlock Text(string value, double size = 14, string color = "PrimaryText") => new() { Text = value, FontSize = size, Foreground = Application.Current.TryFindResource(color) as Brush ?? Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
    /// <summary>
    /// primary picks the primary style over the flat one, and every click runs the given action.
    /// </summary>
    internal static Button Button(string title, Action action, bool enabled = true, bool primary = false) { var button = new Button { Content = title, IsEnabled = enabled, MinHeight = 44, Margin = new(0, 4, 0, 4), Style = (Style)System.Windows.Application.Current.FindResource(primary ? "PrimaryButtonStyle" : "FlatButton"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new(12, 8, 12, 8) }; button.Click += (_, _) => action(); return button; }
    /// <summary>
    /// The drop shadow is left out when high contrast is on.
    /// </summary>
    internal static Border Card(UIElement content) => new() { Child = content, CornerRadius = new(18), Padding = new(14), Margin = new(0, 0, 0, 8), Background = Brush("PanelBackground"), Effect = !SystemParameters.HighContrast ? new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = .18 } : null, BorderBrush = Brush("LineColor"), BorderThickness = new(1) };
    internal static Image Portrait(JsonElement life, double width, double height)
    {
        var source = new BitmapImage(new Uri("pack://application:,,,/Assets/Secretary/LifeAges.png"));
        // The sheet is split into six equal frames. For a 1200 px sheet each frame is 200 px, so
        // index 2 starts at x = 400, and integer division drops any leftover pixels.
        var step = source.PixelWidth / 6;
        var crop = new CroppedBitmap(source, new(step * SecretaryActivity.PortraitIndex(life), 0, step, source.PixelHeight));
        // UniformToFill scales the frame to cover the requested size and clips the overflow.
        return new() { Width = width, Height = height, Source = crop, Stretch = Stretch.UniformToFill, ToolTip = "小秘的" + SecretaryActivity.Stage(life) + "形象 · AI 生成的虚构人物" };
    }
    /// <summary>
    /// The fade does nothing when the system turns off client-area animation.
    /// </summary>
    internal static void Fade(UIElement view) { if (SystemParameters.ClientAreaAnimation) view.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(.2))); }
}
