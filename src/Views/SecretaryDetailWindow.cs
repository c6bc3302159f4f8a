/*
 * 文件用途：小秘完整详情窗口，包含人生概览、当前故事（投票）、人物属性和人生足迹，或掉落详情（领取）；档案读取、投票、领取与结算状态全部委托会话处理。
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

/// <summary>
/// Window for one secretary activity record, built entirely in code. It rebuilds its content
/// whenever the session's data changes and shows either the life archive (voting) or a timed drop
/// (claiming). A one-second timer keeps the countdown and button states current between rebuilds.
/// </summary>
public sealed class SecretaryDetailWindow : Window
{
    private readonly PelleNor.Services.SecretaryActivitySession _session;
    /// <summary>
    /// Chosen once in the constructor and never changed: true shows the life archive, false shows a
    /// drop, and almost every method branches on it.
    /// </summary>
    private readonly bool _life;
    /// <summary>
    /// Holds the record this window is bound to. Current replaces it with newer data only when the
    /// lifeId or roundId still matches, so a later life or round never takes over an open window.
    /// </summary>
    private JsonElement _original;
    private readonly StackPanel _content = new() { Margin = new Thickness(24) };
    private readonly ScrollViewer _scroll;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Each button that needs live enabling, paired with its readiness test. Tick re-evaluates
    /// these every second, and Render clears them whenever the buttons are rebuilt.
    /// </summary>
    private readonly List<(Button Button, Func<bool> Ready)> _actions = new();
    /// <summary>
    /// Countdown text block, or null when the current page has none; Tick writes to it only when it
    /// is set.
    /// </summary>
    private TextBlock? _deadline;
    /// <summary>
    /// Selected life section. It is part of the render fingerprint, so changing it forces a
    /// rebuild.
    /// </summary>
    private string _section = "人生概览";
    /// <summary>
    /// Holds "lifeId:historyRevision" of the last archive load; EnsureArchive loads again only when
    /// it changes.
    /// </summary>
    private string _archiveKey = "";
    /// <summary>
    /// Concatenated state from the last full rebuild, compared in Render to skip unchanged
    /// rebuilds.
    /// </summary>
    private string _fingerprint = "";
    /// <summary>
    /// Whether the drop page was last built as ended. Tick compares it with ActiveDrop to spot a
    /// state flip.
    /// </summary>
    private bool _ended;
    private Image? _portrait;
    /// <summary>
    /// Portrait transforms exist only after RenderLife has run, so they stay null in drop mode and
    /// the animation methods check for them.
    /// </summary>
    private ScaleTransform? _scale;
    private TranslateTransform? _translation;

    // ── 主构造函数 ──
    public SecretaryDetailWindow(PelleNor.Services.SecretaryActivitySession session, bool life)
    {
        _session = session;
        _life = life;
        // In drop mode the window opens on the running drop when one exists, otherwise on the last
        // finished drop.
        _original = life ? session.Life : (SecretaryActivity.Exists(session.Drop) ? session.Drop : session.LastDrop);
        _scroll = new ScrollViewer(); _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _timer = new DispatcherTimer(); _timer.Interval = TimeSpan.FromSeconds(1);
        Title = life ? "小秘 · 人生档案" : "呲呲呲掉落";
        Width = life ? 960.0 : 620.0; Height = 820; MinWidth = 420; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = SecretaryUi.Brush("AppBackground");
        Foreground = Brushes.White;
        // 窗口尺寸不超过当前显示器工作区
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;

        var root = new DockPanel();
        var header = new DockPanel { Margin = new Thickness(24, 16, 24, 0) };
        var done = SecretaryUi.Button("完成", Close, primary:false);
        DockPanel.SetDock(done, Dock.Right); header.Children.Add(done);
        header.Children.Add(SecretaryUi.Text(Title, 22, "AccentColor"));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        _scroll.Content = _content;
        root.Children.Add(_scroll);
        Content = root;
        // The handler is subscribed here and removed in Closed, so the session stops calling
        // Render on a closed window.
        session.Changed += OnSessionChanged;
        // Building waits until Loaded so the scroll viewer exists in the visual tree before the
        // first offset restore. The archive load for the life view starts here as well.
        Loaded += (_, _) => { Render(); _timer.Start(); EnsureArchive(); };
        Closed += (_, _) =>
        {
            _timer.Stop();
            session.Changed -= OnSessionChanged;
            StopPortrait();
        };
        // The portrait only breathes while the window is focused; StartPortrait also checks
        // IsActive itself.
        Activated += (_, _) => StartPortrait();
        Deactivated += (_, _) => StopPortrait();
        _timer.Tick += (_, _) => Tick();
    }

    // ── 当前数据源：同一 lifeId/roundId 的最新数据 → 已结束的 lastDrop → 打开时的快照 ──
    private JsonElement Current
    {
        get
        {
            // The id field used for matching depends on the mode: lifeId for the archive, roundId
            // for a drop.
            var idKey = _life ? "lifeId" : "roundId";
            var updated = _life ? _session.Life : _session.Drop;
            var originalId = JsonData.Text(_original, idKey, "");
            var updatedId = JsonData.Text(updated, idKey, "");
            // Adopts the session's record when it exists and carries the same id as the shown one.
            // For example, round R5 stays bound to the newer R5 data, but a new R6 is ignored.
            if (SecretaryActivity.Exists(updated) && updatedId == originalId) { _original = updated; }
            else if (!_life && JsonData.Text(_session.LastDrop, idKey, "") == originalId) { _original = _session.LastDrop; }
            // A drop that has moved from Drop to LastDrop with the same roundId is followed there;
            // otherwise the last adopted snapshot stays.
            return _original;
        }
    }

    /// <summary>
    /// True only when the session's running drop is active at the session clock and belongs to the
    /// same round this window shows.
    /// </summary>
    private bool ActiveDrop => SecretaryActivity.ActiveDrop(_session.Drop, _session.Now) && JsonData.Text(_session.Drop, "roundId", "") == JsonData.Text(_original, "roundId", "");

    // ── 会话状态变更事件处理器 ──
    // 具名方法，让 += 和 -= 指向同一个方法；非 UI 线程时转交 Dispatcher。
    private void OnSessionChanged()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnSessionChanged)); return; }
        Render();
        EnsureArchive();
    }

    // ── 档案读取：lifeId 或 historyRevision 变化时重新读取 ──
    private void EnsureArchive()
    {
        if (!_life)
            return;
        var life = Current;
        // A new lifeId or historyRevision changes the key, for example from "L1:7" to "L1:8",
        // which triggers one reload.
        var key = JsonData.Text(life, "lifeId", "") + ":" + JsonData.Text(life, "historyRevision", "");
        if (_archiveKey == key)
            return;
        // The key is stored before the load starts, so repeated Changed events during loading do
        // not start duplicate requests.
        _archiveKey = key;
        // The task is discarded here; the result is read later through _session.Archive during the
        // next render.
        _ = _session.LoadArchiveAsync(life);
    }

    // ── 主渲染方法 ──
    private void Render()
    {
        var data = Current;
        // The fingerprint covers everything the page shows: the record JSON, the archive, the busy
        // flag, the pending request key, the message, the section and whether the drop is active.
        var before = data.GetRawText() + (_session.Archive.ValueKind == JsonValueKind.Object ?
            _session.Archive.GetRawText() : "") + _session.Busy.ToString() +
            _session.Pending?.RequestKey + _session.Message + _section + ActiveDrop;
        // 指纹相同则只刷新倒计时与按钮状态
        if (before == _fingerprint)
        {
            Tick();
            return;
        }
        _fingerprint = before;
        // The offset is captured before the content is cleared, because clearing collapses the
        // scrollable height.
        var offset = _scroll.VerticalOffset;
        // The old portrait is about to be removed, so its animations are stopped before its
        // transforms are replaced.
        StopPortrait();
        // Old buttons and the old countdown are dropped so Tick never updates detached controls.
        _content.Children.Clear(); _actions.Clear(); _deadline = null;
        if (_life) RenderLife(data);
        else RenderDrop(data);
        Tick();
        // 必须通过 Dispatcher.BeginInvoke 让滚动在布局后执行，
        // 直接调 ScrollToVerticalOffset 会在新内容实测前设置而被丢弃，导致详情页回到顶部。
        Dispatcher.BeginInvoke(new Action(() => _scroll.ScrollToVerticalOffset(offset)), DispatcherPriority.Loaded);
    }

    private void Tick()
    {
        foreach (var action in _actions) action.Button.IsEnabled = action.Ready();
        var data = Current;
        if (_deadline != null)
        {
            // Milliseconds left, clamped at zero. For example, 125000 becomes "2 分钟 5 秒" via
            // 125000/60000 and 125%60, and 3725000 shows as 62 minutes because hours are not split
            // out.
            var left = Math.Max(0, JsonData.Number(data, "expiresAtMs") - _session.Now);
            _deadline.Text = _life
                ? (left == 0 ? "投票已截止" : $"距离截止 {left / 60000} 分钟 {left / 1000 % 60} 秒")
                : $"截止时间：{DateTimeOffset.FromUnixTimeMilliseconds(JsonData.Number(data, "expiresAtMs")).ToLocalTime():yyyy-MM-dd HH:mm:ss}";
        }
        // The drop page is rebuilt when its ended state no longer matches, for example when the
        // round expires while the page still shows claim buttons. RenderDrop resets _ended, so the
        // nested Tick does not loop.
        if (!_life && _ended == ActiveDrop)
        {
            _fingerprint = ""; Render();
        }
    }

    private void Feedback(StackPanel parent)
    {
        if (_session.Busy) parent.Children.Add(SecretaryUi.Text("正在提交，请稍候…", 13, "AccentColor"));
        if (_session.Message.Length > 0) parent.Children.Add(SecretaryUi.Text(_session.Message, 13, "AccentColor"));
        if (_session.Pending != null)
        {
            // The confirm button is shown only while a pending operation exists and is re-enabled
            // by Tick once the session is no longer busy.
            var confirm = SecretaryUi.Button("查询并确认操作结果", async () => await _session.ConfirmAsync(), enabled:!_session.Busy, primary:false);
            _actions.Add((confirm, () => !_session.Busy));
            parent.Children.Add(confirm);
        }
        // Refresh is not added to _actions, so it stays enabled even while busy.
        parent.Children.Add(SecretaryUi.Button("刷新状态", async () => await _session.RefreshAsync(), primary:false));
    }

    // ── 掉落详情 ──
    private void RenderDrop(JsonElement drop)
    {
        // Set before anything else so that Tick's comparison matches the state this page was built
        // for.
        _ended = !ActiveDrop;
        _content.Children.Add(SecretaryUi.Text(JsonData.Text(drop, "title", "呲呲呲掉落"), 26, "AccentColor"));
        _content.Children.Add(SecretaryUi.Text(_ended ? "本轮已结束" : $"剩余 {JsonData.Number(drop, "remainingCount")}/{JsonData.Number(drop, "totalCount")} 份", 20, "PrimaryText"));
        _content.Children.Add(SecretaryUi.Text($"本时段已领 {JsonData.Number(drop, "myClaimCount")}/{JsonData.Number(drop, "claimLimit")}", 14, "MutedText"));
        _deadline = SecretaryUi.Text("", 14, "PrimaryText"); _content.Children.Add(_deadline);
        // When the server reports canClaim as false, its disabledReason is shown, falling back to
        // a text saying the limit for this period is reached.
        if (!JsonData.Flag(drop, "canClaim")) _content.Children.Add(SecretaryUi.Text(JsonData.Text(drop, "disabledReason", "本时段已领满"), 14, "MutedText"));
        var buttons = new WrapPanel();
        foreach (var choice in JsonData.Array(drop, "buttons"))
        {
            var claimed = JsonData.Flag(choice, "claimed");
            var label = claimed ? "已领取" : JsonData.Text(choice, "label");
            // The lambdas capture this render's drop and choice. The claim and the readiness check
            // both use that snapshot until the next rebuild.
            var button = SecretaryUi.Button(label, async () => await _session.ClaimAsync(drop, choice), _session.CanClaim(drop, choice), true);
            button.MinWidth = 110; button.MaxWidth = 200; button.Margin = new Thickness(4);
            buttons.Children.Add(button); _actions.Add((button, () => _session.CanClaim(drop, choice)));
        }
        _content.Children.Add(buttons);
        Feedback(_content);
        _content.Children.Add(SecretaryUi.Text("我的领取结果", 20, "PrimaryText"));
        // Each result is printed with JsonElement.ToString, so a string shows its value and an
        // object shows its raw JSON.
        foreach (var result in JsonData.Array(drop, "myResults")) _content.Children.Add(SecretaryUi.Text(result.ToString(), 14, "PrimaryText"));
        _content.Children.Add(SecretaryUi.Text("奖励与额度以服务器为准；实际到账记录请查看钱包流水。", 12, "MutedText"));
    }

    // ── 人生档案详情：人生概览 / 当前故事 / 人物属性 / 人生足迹 ──
    private void RenderLife(JsonElement life)
    {
        // 顶部人物肖像靠右，左侧叠加档案摘要。
        var hero = new Grid { Height = 300, ClipToBounds = true };
        // The portrait is 200 by 300, and the mist overlay below uses the same 200 width so it
        // covers only the portrait.
        _portrait = SecretaryUi.Portrait(life, 200, 300);
        _portrait.HorizontalAlignment = HorizontalAlignment.Right; _portrait.RenderTransformOrigin = new Point(.5, .5);
        // The scale starts at 1.025, within the animation range. Even at the smallest scale of
        // 1.017, the 300-pixel-high image overhangs 2.55 px top and bottom, which is more than the
        // ±2 px drift, so the clipped hero shows no gap.
        _scale = new ScaleTransform(1.025, 1.025); _translation = new TranslateTransform();
        var transform = new TransformGroup(); transform.Children.Add(_scale); transform.Children.Add(_translation); _portrait.RenderTransform = transform;
        hero.Children.Add(_portrait);
        // 压力过高时为肖像叠加紫色薄雾
        if (JsonData.Number(JsonData.Get(life, "attributes"), "pressure") > 100)
            hero.Children.Add(new Border { Width = 200, HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Color.FromArgb(30, 75, 0, 130)), IsHitTestVisible = false });
        // Grid children stack in order, so this horizontal gradient (angle 0) lies over the
        // portrait. It fades from an opaque dark color on the left to nearly transparent on the
        // right, darkening the text area while leaving the portrait visible.
        hero.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(255, 8, 22, 33), Color.FromArgb(20, 8, 22, 33), 0) });
        // The 150 right margin keeps the summary text mostly clear of the right-aligned portrait.
        var introStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 8, 150, 20),
        };
        introStack.Children.Add(SecretaryUi.Text("THE LIFE OF XIAOMI", 12, "AccentColor"));
        introStack.Children.Add(SecretaryUi.Text("小秘，" + JsonData.Text(life, "age", "") + " 岁", 32, "PrimaryText"));
        introStack.Children.Add(SecretaryUi.Text(SecretaryActivity.Stage(life) + " · " + SecretaryActivity.Mood(life), 14, "PrimaryText"));
        introStack.Children.Add(SecretaryUi.Text("正在经历 · " + JsonData.Text(life, "title"), 15, "PrimaryText"));
        introStack.Children.Add(SecretaryUi.Text("AI 生成的虚构人物 · 形象随年龄阶段变化", 11, "MutedText"));
        hero.Children.Add(introStack);
        _content.Children.Add(SecretaryUi.Card(hero));
        // Animation starts right after the new transforms exist; outside an active window it
        // returns without effect.
        StartPortrait();

        var nav = new WrapPanel();
        foreach (var name in new[] { "人生概览", "当前故事", "人物属性", "人生足迹" })
        {
            // A click sets the section and rebuilds; the changed _section alters the fingerprint,
            // so the rebuild cannot be skipped.
            var button = SecretaryUi.Button(name, () => { _section = name; _scroll.ScrollToTop(); Render(); }, primary:name == _section);
            button.Margin = new Thickness(0, 0, 8, 12);
            nav.Children.Add(button);
        }
        _content.Children.Add(nav);
        // The overview section shows all four blocks, and each other section shows only its own.
        if (_section == "人生概览") Overview(life);
        if (_section is "人生概览" or "当前故事") Story(life);
        if (_section is "人生概览" or "人物属性") Attributes(life);
        if (_section is "人生概览" or "人生足迹") Timeline();
    }

    // 【人生概览】上一时段结算与档案摘要
    private void Overview(JsonElement life)
    {
        var previous = JsonData.Get(life, "previousSettlement");
        var settlement = SecretaryActivity.PreviousSettlementBody(life);
        var panel = new StackPanel();
        panel.Children.Add(SecretaryUi.Text("上一时段 · 投票与结算", 22, "AccentColor"));
        panel.Children.Add(SecretaryUi.Text(JsonData.Text(previous, "title"), 16, "PrimaryText"));
        panel.Children.Add(SecretaryUi.Text(settlement, 14, "PrimaryText"));
        _content.Children.Add(SecretaryUi.Card(panel));
        var archive = _session.Archive;
        var card = new StackPanel();
        card.Children.Add(SecretaryUi.Text("一路走来", 22, "AccentColor"));
        // The status phrase reads "ended" first; otherwise a missing or null myVote means the user
        // has not voted yet.
        card.Children.Add(SecretaryUi.Text($"{SecretaryActivity.Stage(life)} · 公开记录 {JsonData.Number(archive, "totalCount")} 条 · " + (JsonData.Text(life, "status") == "ended" ? "人生已落幕" : JsonData.Get(life, "myVote").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "等待你的选择" : "已作出选择"), 14, "PrimaryText"));
        card.Children.Add(SecretaryUi.Text(JsonData.Text(archive, "summary", "正在读取 VPS 统一整理的人生档案…"), 14, "PrimaryText"));
        var chapters = JsonData.Array(archive, "chapters");
        // The code treats chapters as newest first: the last element is named as the start and the
        // first as the latest. With a single chapter, both titles are the same.
        if (chapters.Length > 0) card.Children.Add(SecretaryUi.Text($"从「{JsonData.Text(chapters[chapters.Length - 1], "title")}」到「{JsonData.Text(chapters[0], "title")}」", 12, "MutedText"));
        foreach (var phase in JsonData.Array(archive, "phases"))
        {
            card.Children.Add(SecretaryUi.Text(JsonData.Text(phase, "title"), 15, "AccentColor"));
            card.Children.Add(SecretaryUi.Text(JsonData.Text(phase, "body"), 14, "PrimaryText"));
        }
        // Clearing the key makes the next EnsureArchive treat the archive as unread as well as
        // reloading it now.
        card.Children.Add(SecretaryUi.Button("重新读取人生档案", async () => { _archiveKey = ""; await _session.LoadArchiveAsync(life); }, primary:false));
        _content.Children.Add(SecretaryUi.Card(card));
    }

    // 【当前故事】剧情、投票选项（可投票 / ✓ 我的选择）与本章结果
    private void Story(JsonElement life)
    {
        var panel = new StackPanel();
        panel.Children.Add(SecretaryUi.Text("当前故事线 · " + JsonData.Text(life, "title"), 22, "AccentColor"));
        panel.Children.Add(SecretaryUi.Text(JsonData.Text(life, "body"), 14, "PrimaryText"));
        // The countdown exists only while voting. In every other status _deadline stays null, and
        // Tick shows nothing.
        if (JsonData.Text(life, "status") == "voting")
        {
            _deadline = SecretaryUi.Text("", 12, "MutedText");
            panel.Children.Add(_deadline);
        }
        foreach (var choice in JsonData.Array(life, "options"))
        {
            // An option is marked as the user's own when its id equals myVote.
            var mine = JsonData.Text(life, "myVote") == JsonData.Text(choice, "id");
            var button = SecretaryUi.Button((mine ? "✓ " : "○ ") + JsonData.Text(choice, "label") + (mine ? " · 我的选择" : ""), async () => await _session.VoteAsync(life, choice), _session.CanVote(life), false);
            button.Content = SecretaryUi.Text((string)button.Content, 14, "PrimaryText");
            // Every option shares the same readiness test, so all of them enable or disable
            // together.
            _actions.Add((button, () => _session.CanVote(life)));
            panel.Children.Add(button);
        }
        panel.Children.Add(SecretaryUi.Text(JsonData.Text(life, "disabledReason"), 12, "MutedText"));
        panel.Children.Add(SecretaryUi.Text(JsonData.Text(life, "rewardRiskText"), 12, "MutedText"));
        Feedback(panel);
        panel.Children.Add(SecretaryUi.Text(JsonData.Text(life, "status") == "ended" ? "人生结局" : "本章结果", 18, "PrimaryText"));
        panel.Children.Add(SecretaryUi.Text(JsonData.Text(life, "result", "故事尚未结算，等待服务端公布结果。"), 14, "PrimaryText"));
        _content.Children.Add(SecretaryUi.Card(panel));
    }

    // 【人物属性】全部公开属性，数值型属性附进度条
    private void Attributes(JsonElement life)
    {
        var attributesPanel = new StackPanel();
        attributesPanel.Children.Add(SecretaryUi.Text("此刻的她 · 全部公开属性", 22, "AccentColor"));
        var attributes = JsonData.Get(life, "attributes");
        var panel = new WrapPanel();
        if (attributes.ValueKind == JsonValueKind.Object)
        {
            // Sorting by key keeps the card order stable across rebuilds, whatever order the
            // server sends.
            foreach (var property in attributes.EnumerateObject().OrderBy(p => p.Name))
            {
                var card = new StackPanel { Width = 190, Margin = new Thickness(0, 0, 18, 18) };
                // Keys without a display name are shown raw.
                var name = SecretaryActivity.AttributeNames.GetValueOrDefault(property.Name, property.Name);
                card.Children.Add(SecretaryUi.Text(name + "  " + property.Value.ToString(), 15, "PrimaryText"));
                // 进度条只显示 0-100；超出部分以文字标明实际值。
                if (double.TryParse(property.Value.ToString(), out var number) && double.IsFinite(number))
                {
                    // Example: a value of 130 fills the bar at 100 and adds the note below, while
                    // -5 shows an empty bar with no note. Risk and pressure are drawn in orange.
                    var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = Math.Clamp(number, 0, 100), Height = 5, Foreground = property.Name is "risk" or "pressure" ? Brushes.Orange : SecretaryUi.Brush("AccentColor") };
                    card.Children.Add(bar);
                    // Values that parse as numbers include numeric strings; double.IsFinite rules
                    // out NaN and infinities, which double.TryParse accepts.
                    if (number > 100)
                        card.Children.Add(SecretaryUi.Text("超过 100 · 实际值 " + property.Value.ToString(), 11, "MutedText"));
                }
                panel.Children.Add(card);
            }
        }
        attributesPanel.Children.Add(panel);
        _content.Children.Add(SecretaryUi.Card(attributesPanel));
    }

    // 【人生足迹】档案章节，从最初到现在
    private void Timeline()
    {
        var panel = new StackPanel();
        panel.Children.Add(SecretaryUi.Text("人生足迹 · 从最初到现在", 22, "AccentColor"));
        var lines = JsonData.Array(_session.Archive, "chapters");
        if (lines.Length == 0) panel.Children.Add(SecretaryUi.Text("暂无公开记录，或正在读取档案。", 14, "MutedText"));
        // 正文中的属性键替换为中文名称，长键优先。
        foreach (var line in Enumerable.Reverse(lines))
        {
            var row = new StackPanel { Margin = new Thickness(14, 0, 0, 18) };
            row.Children.Add(SecretaryUi.Text("● " + JsonData.Text(line, "title"), 16, "AccentColor"));
            var body = JsonData.Text(line, "body");
            // A shorter key inside a longer one would otherwise be replaced first and break the
            // longer key's match.
            foreach (var pair in SecretaryActivity.AttributeNames.OrderByDescending(p => p.Key.Length)) body = body.Replace(pair.Key, pair.Value);
            row.Children.Add(SecretaryUi.Text(body, 14, "MutedText"));
            panel.Children.Add(row);
        }
        _content.Children.Add(SecretaryUi.Card(panel));
    }

    // ── 肖像呼吸动画 ──
    private void StartPortrait()
    {
        // Animation runs only in an active window with client-area animation enabled by the
        // system, and only once RenderLife has created the transforms.
        if (!IsActive || !SystemParameters.ClientAreaAnimation || _scale is null || _translation is null) return;
        var duration = TimeSpan.FromSeconds(6);
        // One direction lasts 6 seconds and reverses, so a full breath takes 12 seconds. The same
        // animation drives X and Y to keep the aspect ratio.
        var scale = new DoubleAnimation(1.017, 1.033, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        // A 24 fps cap is enough for this slow movement and keeps rendering work low.
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(scale, 24);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        var translation = new DoubleAnimation(-2, 2, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(translation, 24);
        _translation.BeginAnimation(TranslateTransform.YProperty, translation);
    }

    private void StopPortrait()
    {
        // Passing null removes the animation, so the transform falls back to its base values of
        // 1.025 scale and zero offset.
        _scale?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _translation?.BeginAnimation(TranslateTransform.YProperty, null);
    }
}
