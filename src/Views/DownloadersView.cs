/*
 * The downloader tab of the Resources page. It keeps the qBittorrent and Transmission servers of
 * DownloaderStore (added by hand or imported from the member's cloud downloaders), polls the chosen
 * one through DownloaderClient while the tab is on screen, draws the transfer rates into a speed
 * chart and lists the tasks through DownloaderTaskPolicy's filter and sort. Selected tasks can be
 * paused, resumed, rechecked, reannounced, tagged, limited or deleted; new tasks come from a link
 * or a torrent file. Forms and task details open as nested pages over the list (a qBittorrent task
 * in DownloaderQBView); NavigationChanged tells the host when one is open. A fixture view (the
 * layout preview) shows sample data and changes nothing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

/// <summary>
/// A UserControl whose Content switches between the main list panel and the top page of a stack of
/// nested pages. The polling timer, the speed samples, the tick set and the current snapshot are
/// shared by the list, the toolbar actions and every page opened from it.
/// </summary>
public sealed class DownloadersView : UserControl
{
    /// <summary>
    /// Thrown by every change in fixture mode, so the page that tried it shows this as its notice
    /// and stays open.
    /// </summary>
    private const string PreviewNotice = "界面预览，不会修改下载器。";
    private readonly DownloaderStore _store = new();
    private readonly DownloaderClient _client = new();
    /// <summary>
    /// Nested pages, newest on top; ShowTop shows the top one, or the main panel when the stack is
    /// empty.
    /// </summary>
    private readonly Stack<FrameworkElement> _pages = new();
    private readonly DockPanel _main = new();
    private readonly ComboBox _servers = new() { DisplayMemberPath = nameof(DownloaderConfig.Display), MinHeight = 34 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Shared with the speed chart, which is given this list in the constructor and redrawn by
    /// Render. PollAsync keeps at most 60 samples, which at the three-second tick is 60 × 3 = 180
    /// seconds of history.
    /// </summary>
    private readonly List<DownloaderSpeedSample> _samples = [];
    private readonly DownloaderSpeedChart _chart;
    private readonly TextBox _query = new() { MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The selected index becomes the Status field of the filter record; the sort box below does
    /// the same for Sort.
    /// </summary>
    private readonly ComboBox _state = new() { ItemsSource = DownloaderTaskPolicy.StatusNames, SelectedIndex = 0, Margin = new Thickness(8, 0, 0, 0) };
    private readonly ComboBox _sort = new() { ItemsSource = DownloaderTaskPolicy.SortNames, SelectedIndex = 0, Margin = new Thickness(8, 0, 0, 0) };
    private readonly CheckBox _reversed = new() { Content = "倒序", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly StackPanel _rows = new();
    private readonly ScrollViewer _taskScroll;
    /// <summary>
    /// Converts a task to a brush; Row passes an empty parameter for the text and progress colour
    /// and "soft" for the chip background.
    /// </summary>
    private readonly DownloaderStatusBrush _statusBrush = new();
    /// <summary>
    /// Ids of the ticked tasks; kept across polls and trimmed to the tasks the server still has.
    /// </summary>
    private readonly HashSet<string> _selected = [];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Null until the first successful poll, and again after a server change; Render shows no rows
    /// while it is null.
    /// </summary>
    private DownloaderSnapshot? _snapshot;
    /// <summary>
    /// Replaced whole through with-expressions, so each control changes one field and keeps the
    /// others.
    /// </summary>
    private DownloaderFilters _filters = new();
    /// <summary>
    /// Set by LoadServers, so the saved servers are read from the store once, on the first showing
    /// or the first inspection.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The running poll, which a refresh asked for meanwhile waits for instead of starting another.
    /// </summary>
    private Task _refresh = Task.CompletedTask;

    /// <summary>
    /// Set by the layout preview before the view loads: no store, no network, no changes.
    /// </summary>
    public bool IsFixture { get; init; }
    /// <summary>
    /// Raised with true when a nested page opens over the task list and false when the list is back.
    /// </summary>
    public event Action<bool>? NavigationChanged;

    /// <summary>
    /// Builds the main panel once; the nested pages are made on demand by the action handlers
    /// below.
    /// </summary>
    public DownloadersView()
    {
        _chart = new DownloaderSpeedChart(_samples) { Margin = new Thickness(0, 0, 0, 10) };
        _taskScroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        // Bar adds its buttons docked right, and the server box added after them fills the space
        // left of the buttons.
        var servers = Bar(new DockPanel(), ("添加下载器", () => ServerPage(null)), ("编辑", () => { if (Current is { } config) ServerPage(config); }),
            ("删除", RemoveServerPage), ("云端导入", () => _ = CloudImportAsync()), ("刷新", () => _ = RefreshAsync()));
        servers.Children.Add(_servers);
        var filters = Bar(new DockPanel { Margin = new Thickness(0, 0, 0, 8) }, ("更多筛选", FiltersPage));
        // Each element docked right sits left of the ones before it, so the row reads query,
        // status, sort, reverse from left to right, with the query box filling the rest.
        foreach (var element in new FrameworkElement[] { _reversed, _sort, _state })
        {
            DockPanel.SetDock(element, Dock.Right);
            filters.Children.Add(element);
        }
        filters.Children.Add(_query);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var (label, action) in new (string, Action)[]
        {
            ("添加任务", AddTaskPage), ("全选", SelectAll), ("暂停", () => Control("pause")), ("继续", () => Control("resume")),
            ("重新校验", () => Control("recheck")), ("重新汇报", () => Control("reannounce")), ("标签", TagsPage), ("限速", LimitsPage), ("删除", DeletePage)
        }) actions.Children.Add(ActionButton(label, action));
        // The bars stack at the top in this order, and the task scroller, added last, fills the
        // remaining height.
        foreach (var element in new FrameworkElement[] { servers, _status, _chart, filters, actions })
        {
            DockPanel.SetDock(element, Dock.Top);
            _main.Children.Add(element);
        }
        _main.Children.Add(_taskScroll);
        Content = _main;
        // A new server starts clean: the old server's tasks, speed history and ticks are dropped
        // before the poll for the new one.
        _servers.SelectionChanged += (_, _) => { _snapshot = null; _samples.Clear(); _selected.Clear(); Render(); _ = RefreshAsync(); };
        _query.TextChanged += (_, _) => ApplyFilters(_filters with { Query = _query.Text });
        _state.SelectionChanged += (_, _) => ApplyFilters(_filters with { Status = Math.Max(0, _state.SelectedIndex) });
        _sort.SelectionChanged += (_, _) => ApplyFilters(_filters with { Sort = Math.Max(0, _sort.SelectedIndex) });
        _reversed.Click += (_, _) => ApplyFilters(_filters with { Reversed = _reversed.IsChecked == true });
        // Each tick goes through RefreshAsync, so a slow server never has two polls running at
        // once.
        _timer.Tick += (_, _) => _ = RefreshAsync();
        // Polls only while the tab is on screen; the first showing loads the saved servers.
        IsVisibleChanged += (_, _) =>
        {
            // The fixture is driven only by PreviewAsync and never polls.
            if (IsFixture) return;
            if (!IsVisible) { _timer.Stop(); return; }
            if (!_loaded) LoadServers(null);
            _timer.Start();
            _ = RefreshAsync();
        };
        // Leaving the visual tree stops polling; becoming visible again restarts it through
        // IsVisibleChanged.
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Null when no server is selected, including an empty store.
    /// </summary>
    private DownloaderConfig? Current => _servers.SelectedItem as DownloaderConfig;

    /// <summary>
    /// Scrolls the task list by the wheel delta when the pointer is over it; false leaves the
    /// wheel to the host.
    /// </summary>
    public bool HandleTaskWheel(MouseWheelEventArgs e)
    {
        // Scrolls by the raw delta, so one wheel notch up (delta 120) moves the list up 120
        // device-independent pixels.
        if (!IsVisible || !_taskScroll.IsMouseOver) return false;
        _taskScroll.ScrollToVerticalOffset(_taskScroll.VerticalOffset - e.Delta);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Lets an inspection load and poll without waiting for the tab to become visible.
    /// </summary>
    public async Task RefreshInspectionAsync()
    {
        if (!_loaded) LoadServers(null);
        await RefreshAsync();
    }

    /// <summary>
    /// Refreshes, then opens the first task's detail page.
    /// </summary>
    public async Task OpenTasksInspectionAsync()
    {
        await RefreshInspectionAsync();
        if (_snapshot?.Tasks.FirstOrDefault() is { } task) await OpenTaskAsync(task);
    }

    /// <summary>
    /// Shows the fixture data at route: "tasks" (the list), "add", "server", or a qBittorrent
    /// detail tab ("info", "trackers", "peers", "files").
    /// </summary>
    public async Task PreviewAsync(string route)
    {
        // One qBittorrent server, so OpenTaskAsync opens the full detail view for the preview
        // tabs.
        var config = new DownloaderConfig("preview", "qbittorrent", "界面预览", "http://qbittorrent.local", "admin", HideUrl: true, IsDefault: true);
        _servers.ItemsSource = new[] { config };
        _servers.SelectedIndex = 0;
        _snapshot = Fixture.Snapshot();
        // Thirty samples three seconds apart, from 90 s before now up to 3 s before now. Download
        // is (2 + sin(i/3)) MiB/s and upload (1 + cos(i/4)) × 256 KiB/s. At i = 0 that gives
        // 2,097,152 and 524,288 bytes per second.
        for (var i = 0; i < 30; i++) _samples.Add(new(DateTime.Now.AddSeconds(3 * (i - 30)), (long)((2 + Math.Sin(i / 3.0)) * 1_048_576), (long)((1 + Math.Cos(i / 4.0)) * 262_144)));
        Render();
        if (route == "add") AddTaskPage();
        else if (route == "server") ServerPage(config);
        else if (Array.IndexOf(new[] { "info", "trackers", "peers", "files" }, route) is var tab and >= 0 && await OpenTaskAsync(_snapshot.Tasks[0]) is DownloaderQBView view)
            view.SelectTab(tab);
    }

    /// <summary>
    /// Picks the requested id first, then the default server, then the first one. An empty store
    /// leaves nothing selected and a hint in the status line.
    /// </summary>
    private void LoadServers(string? select)
    {
        _loaded = true;
        try
        {
            var configs = _store.Load();
            _servers.ItemsSource = configs;
            _servers.SelectedItem = configs.FirstOrDefault(c => c.Id == select) ?? configs.FirstOrDefault(c => c.IsDefault) ?? configs.FirstOrDefault();
            if (configs.Count == 0) _status.Text = "还没有下载器，点击“添加下载器”连接 qBittorrent 或 Transmission。";
        }
        catch (InvalidOperationException error) { _status.Text = error.Message; }
    }

    /// <summary>
    /// One poll of the chosen server, or the one already running; a poll that finishes after the
    /// choice changed is dropped.
    /// </summary>
    private Task RefreshAsync() => _refresh.IsCompleted ? _refresh = PollAsync() : _refresh;

    private async Task PollAsync()
    {
        if (IsFixture) { Render(); return; }
        // With no server chosen there is nothing to poll, and the status line keeps its last text.
        if (Current is not { } config) return;
        try
        {
            var snapshot = await _client.RefreshAsync(config, _store.Password(config));
            // The selection may have changed while the request was running; this result then
            // belongs to the old server and is dropped.
            if (!Equals(config, Current)) return;
            _snapshot = snapshot;
            _samples.Add(new(DateTime.Now, snapshot.DownloadSpeed, snapshot.UploadSpeed));
            // Drops the oldest sample once there are more than 60, so the 61st poll removes the
            // first one.
            if (_samples.Count > 60) _samples.RemoveAt(0);
            Render();
        }
        catch (Exception error) { _status.Text = "读取下载器失败：" + error.Message; }
    }

    private void ApplyFilters(DownloaderFilters filters) { _filters = filters; Render(); }

    private void Render()
    {
        // The rows are cleared and the chart invalidated before the early return, so a server
        // change shows an empty list at once.
        _rows.Children.Clear();
        _chart.InvalidateVisual();
        if (_snapshot is not { } snapshot || Current is not { } config) return;
        // Keeps the tick set to tasks the server still reports, so a deleted task cannot stay
        // ticked.
        _selected.IntersectWith(snapshot.Tasks.Select(t => t.Id));
        // Zero or a negative limit means no limit and is shown as the word for unlimited.
        static string Limit(long value) => value > 0 ? DownloadFormat.Rate(value) : "不限";
        _status.Text = $"{config.Display} · {config.AddressLabel} · 版本 {snapshot.Version.Trim()}\n{snapshot.Summary}\n" +
            $"限速 ↓ {Limit(snapshot.DownloadLimit)} ↑ {Limit(snapshot.UploadLimit)} · 本次 ↓ {DownloadFormat.Bytes(snapshot.SessionDownload)} ↑ {DownloadFormat.Bytes(snapshot.SessionUpload)} · 累计 ↓ {DownloadFormat.Bytes(snapshot.AllTimeDownload)} ↑ {DownloadFormat.Bytes(snapshot.AllTimeUpload)}";
        var tasks = DownloaderTaskPolicy.Filter(snapshot.Tasks, _filters);
        // Tells "no tasks on the server" apart from "tasks exist but the filter hides them all".
        if (tasks.Length == 0) _rows.Children.Add(Muted(snapshot.Tasks.Count == 0 ? "下载器中没有任务。" : "没有符合筛选条件的任务。"));
        foreach (var task in tasks) _rows.Children.Add(Row(task));
    }

    private Border Row(DownloadTaskItem task)
    {
        var brush = (Brush)_statusBrush.Convert(task, typeof(Brush), "", CultureInfo.CurrentCulture);
        // Rows are rebuilt on every Render, so each tick box is read back from the tick set rather
        // than kept in the control.
        var check = new CheckBox { IsChecked = _selected.Contains(task.Id), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        check.Click += (_, _) => { if (check.IsChecked == true) _selected.Add(task.Id); else _selected.Remove(task.Id); };
        var chip = new Border
        {
            Background = (Brush)_statusBrush.Convert(task, typeof(Brush), "soft", CultureInfo.CurrentCulture), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = task.StatusLabel, Foreground = brush }
        };
        // The name is a flat button that opens the task's detail page.
        var name = new Button { Content = new TextBlock { Text = task.Name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold }, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
        name.SetResourceReference(StyleProperty, "FlatButton");
        name.Click += async (_, _) => await OpenTaskAsync(task);
        var body = new StackPanel();
        body.Children.Add(name);
        var progress = new ProgressBar { Maximum = 100, Value = task.ProgressPercent, Foreground = brush, Margin = new Thickness(0, 6, 0, 6) };
        progress.SetResourceReference(StyleProperty, "DownloaderProgress");
        body.Children.Add(progress);
        body.Children.Add(Muted($"{task.Detail} · {task.Speeds} · 剩余 {task.EtaText} · {task.AddedText}"));
        var row = new DockPanel();
        DockPanel.SetDock(check, Dock.Left);
        DockPanel.SetDock(chip, Dock.Right);
        row.Children.Add(check);
        row.Children.Add(chip);
        row.Children.Add(body);
        return Card(row);
    }

    /// <summary>
    /// Ticked tasks come from the whole snapshot, not just the filtered view, so a ticked task
    /// hidden by a later filter is still acted on.
    /// </summary>
    private DownloadTaskItem[] Selected() => _snapshot?.Tasks.Where(t => _selected.Contains(t.Id)).ToArray() ?? [];

    private void SelectAll()
    {
        if (_snapshot is null) return;
        // Select-all works only on the tasks the current filter shows; ticks on hidden tasks are
        // kept.
        var shown = DownloaderTaskPolicy.Filter(_snapshot.Tasks, _filters).Select(t => t.Id).ToArray();
        // A second press with everything shown already ticked unticks it all.
        if (shown.All(_selected.Contains)) _selected.ExceptWith(shown); else _selected.UnionWith(shown);
        Render();
    }

    /// <summary>
    /// Runs one change against the chosen server, then polls it again. The fixture and a missing
    /// server throw, so a page shows the reason and stays open.
    /// </summary>
    private async Task ChangeAsync(Func<DownloaderConfig, string, Task> action)
    {
        // Both checks throw rather than return, so the OnSubmit or Edit caller puts the message on
        // the page.
        if (IsFixture) throw new InvalidOperationException(PreviewNotice);
        var config = Current ?? throw new InvalidOperationException("请先添加下载器。");
        await action(config, _store.Password(config));
        // Polls again so the list and status reflect the change.
        await RefreshAsync();
    }

    /// <summary>
    /// async void, so every failure is caught here and shown in the status line.
    /// </summary>
    private async void Control(string action)
    {
        var ids = Selected().Select(t => t.Id).ToArray();
        if (ids.Length == 0) { _status.Text = "请先勾选任务。"; return; }
        try { await ChangeAsync((config, password) => _client.ControlAsync(config, password, ids, action, false)); }
        catch (Exception error) { _status.Text = error.Message; }
    }

    /// <summary>
    /// Opens a nested page; a DownloaderPage without its own close action closes back to this one.
    /// </summary>
    private void Push(FrameworkElement page)
    {
        // Pages made by this view leave ClosePage unset, so their close and submit buttons pop
        // back one level.
        if (page is DownloaderPage { ClosePage: null } nested) nested.ClosePage = Pop;
        _pages.Push(page);
        ShowTop();
    }

    private void Pop()
    {
        if (_pages.Count == 0) return;
        // A popped page that holds resources is disposed as it leaves the stack.
        if (_pages.Pop() is IDisposable disposable) disposable.Dispose();
        ShowTop();
    }

    private void ShowTop()
    {
        Content = _pages.Count > 0 ? _pages.Peek() : _main;
        // Tells the host whether a nested page now covers the list.
        NavigationChanged?.Invoke(_pages.Count > 0);
    }

    /// <summary>
    /// qBittorrent tasks open the full detail view; Transmission tasks a page of files, trackers,
    /// peers and the location and label edits. Returns the page opened.
    /// </summary>
    private async Task<FrameworkElement?> OpenTaskAsync(DownloadTaskItem task)
    {
        if (Current is not { } config) return null;
        // Any kind other than qbittorrent gets the simpler page built below.
        if (config.Kind == "qbittorrent")
        {
            // In fixture mode there is no stored password, and the sample details are passed in
            // place of server reads. The page is pushed before LoadAsync so it is on screen while
            // it loads.
            var view = new DownloaderQBView(_client, config, IsFixture ? "" : _store.Password(config), task, Push, Pop, RefreshAsync, IsFixture ? Fixture.Details(task) : null);
            Push(view);
            await view.LoadAsync();
            return view;
        }
        var page = new DownloaderPage(task.Name, "关闭");
        foreach (var line in new[] { task.Detail, task.Speeds, "保存路径：" + task.SavePath, "标签：" + task.Tags, "Tracker：" + task.Tracker }) page.Text(line);
        var location = page.Field("保存位置", task.SavePath);
        page.Body.Children.Add(ActionButton("移动", () => Edit(page, (c, p) => _client.EditTaskAsync(c, p, task.Id, "location", location.Text.Trim()))));
        var labels = page.Field("标签（逗号分隔）", task.Tags);
        page.Body.Children.Add(ActionButton("保存标签", () => Edit(page, (c, p) => _client.EditTaskAsync(c, p, task.Id, "tags", labels.Text.Trim()))));
        Push(page);
        // The fixture page shows only the fields already in the task item.
        if (IsFixture) return page;
        try
        {
            // Files, trackers and peers are read in turn; a failure stops the later sections and
            // shows the reason as the page notice.
            var password = _store.Password(config);
            var files = await _client.FilesAsync(config, password, task.Id);
            page.Text($"文件 · {files.Count}");
            foreach (var file in files)
            {
                page.Text($"{file.Name}\n{file.Detail}");
                var levels = new WrapPanel();
                // Each button sends one of the priority values 0, 1 or 6 for this single file
                // index.
                foreach (var (label, priority) in new[] { ("不下载", 0), ("普通", 1), ("高", 6) })
                    levels.Children.Add(ActionButton(label, () => Edit(page, (c, p) => _client.FilePriorityAsync(c, p, task.Id, [file.Index], priority))));
                page.Body.Children.Add(levels);
            }
            page.Text("Tracker");
            foreach (var tracker in await _client.TrackerDetailsAsync(config, password, task.Id)) page.Text(tracker);
            page.Text("用户");
            foreach (var peer in await _client.PeerDetailsAsync(config, password, task.Id)) page.Text(peer);
        }
        catch (Exception error) { page.Notice.Text = "读取详情失败：" + error.Message; }
        return page;
    }

    /// <summary>
    /// A change made from a page that stays open; the outcome goes to the page's notice.
    /// </summary>
    private async void Edit(DownloaderPage page, Func<DownloaderConfig, string, Task> action)
    {
        try { await ChangeAsync(action); page.Notice.Text = "已保存。"; }
        catch (Exception error) { page.Notice.Text = error.Message; }
    }

    private void AddTaskPage()
    {
        var page = new DownloaderPage("添加任务", "取消");
        var url = page.Field("磁力或种子链接");
        // The chosen file's bytes and name are captured by the submit closure; with no file
        // picked, torrent stays null and fileName empty.
        byte[]? torrent = null;
        var fileName = "";
        var pick = new Button { Content = "选择种子文件", Margin = new Thickness(0, 0, 8, 12), HorizontalAlignment = HorizontalAlignment.Left };
        pick.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "种子文件|*.torrent" };
            // A cancelled dialog keeps any file chosen earlier.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            torrent = File.ReadAllBytes(dialog.FileName);
            fileName = Path.GetFileName(dialog.FileName);
            pick.Content = fileName;
        };
        page.Body.Children.Add(pick);
        // Defaults to the server's own save path when a snapshot has been read.
        var path = page.Field("保存路径（可选）", _snapshot?.DefaultSavePath ?? "");
        var category = page.Field("分类（可选）");
        var tags = page.Field("标签，逗号分隔（可选）");
        var down = page.Field("下载限速 KiB/s，0 为不限速", "0");
        var up = page.Field("上传限速 KiB/s，0 为不限速", "0");
        var paused = Check(page, "添加后暂停");
        // The limit fields are parsed only when the change runs, after the fixture and server
        // checks. Non-integer text then throws into the page notice and the page stays open.
        page.OnSubmit(() => ChangeAsync((config, password) => _client.AddAsync(config, password, url.Text.Trim(), torrent, fileName, path.Text.Trim(),
            paused.IsChecked == true, category.Text.Trim(), tags.Text.Trim(), default, Integer(down), Integer(up))), "添加");
        Push(page);
    }

    /// <summary>
    /// Pages that act on the ticked tasks; with none ticked the status line asks for a choice.
    /// </summary>
    private bool SelectedPage(string title, out DownloadTaskItem[] tasks, out DownloaderPage page)
    {
        tasks = Selected();
        page = new DownloaderPage(title, "取消");
        if (tasks.Length == 0) { _status.Text = "请先勾选任务。"; return false; }
        // Names at most five tasks; with seven ticked, five names are shown followed by an
        // ellipsis.
        page.Text($"已选 {tasks.Length} 个任务：" + string.Join("、", tasks.Take(5).Select(t => t.Name)) + (tasks.Length > 5 ? " …" : ""));
        return true;
    }

    private void TagsPage()
    {
        if (!SelectedPage("批量标签", out var tasks, out var page)) return;
        // The tags the tasks carry now are removed, then the field's list is added.
        var current = string.Join(",", tasks.SelectMany(t => t.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Distinct());
        var tags = page.Field("标签（逗号分隔）", current);
        page.OnSubmit(() => ChangeAsync((config, password) => _client.ReplaceTagsAsync(config, password, tasks.Select(t => t.Id).ToArray(), current, tags.Text.Trim())), "保存");
        Push(page);
    }

    private void LimitsPage()
    {
        if (!SelectedPage("批量限速", out var tasks, out var page)) return;
        var down = page.Field("下载限速 KiB/s，0 为不限速", "0");
        var up = page.Field("上传限速 KiB/s，0 为不限速", "0");
        // Both limits are parsed at submit time, so a bad value keeps the page open with the
        // reason.
        page.OnSubmit(() => ChangeAsync((config, password) => _client.SetLimitsAsync(config, password, tasks.Select(t => t.Id).ToArray(), Integer(down), Integer(up))), "保存");
        Push(page);
    }

    private void DeletePage()
    {
        if (!SelectedPage("删除任务", out var tasks, out var page)) return;
        // Re-announcing before delete is the only option ticked by default.
        var reannounce = Check(page, "删除前重新汇报 Tracker", true);
        var seeding = Check(page, "包括做种中的任务（默认保留辅种）");
        var files = Check(page, "同时删除文件");
        var noSeeds = Check(page, "无人做种的任务删除文件");
        // The options record takes the boxes in the order re-announce, no-seeds, seeding, files,
        // which differs from their order on the page.
        page.OnSubmit(() => ChangeAsync((config, password) => _client.DeleteSelectedAsync(config, password, tasks,
            new DownloaderDeleteOptions(reannounce.IsChecked == true, noSeeds.IsChecked == true, seeding.IsChecked == true, files.IsChecked == true))), "删除");
        Push(page);
    }

    /// <summary>
    /// Filtering is local: submitting just updates the filter record, re-renders, and closes the
    /// page through OnSubmit.
    /// </summary>
    private void FiltersPage()
    {
        var page = new DownloaderPage("更多筛选", "取消");
        var category = page.Field("分类", _filters.Category);
        var tags = page.Field("标签", _filters.Tags);
        var path = page.Field("保存路径", _filters.Path);
        var tracker = page.Field("Tracker", _filters.Tracker);
        page.OnSubmit(() =>
        {
            ApplyFilters(_filters with { Category = category.Text.Trim(), Tags = tags.Text.Trim(), Path = path.Text.Trim(), Tracker = tracker.Text.Trim() });
            return Task.CompletedTask;
        }, "筛选");
        Push(page);
    }

    /// <summary>
    /// Adds or edits a server. On an edit an empty password keeps the stored one.
    /// </summary>
    private void ServerPage(DownloaderConfig? old)
    {
        var page = new DownloaderPage(old is null ? "添加下载器" : "编辑下载器", "取消");
        page.Text("类型");
        // A new server and any existing qBittorrent server start on qbittorrent; every other kind
        // starts on transmission.
        var kind = new ComboBox { ItemsSource = new[] { "qbittorrent", "transmission" }, SelectedItem = old?.Kind == "qbittorrent" || old is null ? "qbittorrent" : "transmission", MinHeight = 34, Margin = new Thickness(0, 0, 0, 12) };
        page.Body.Children.Add(kind);
        var name = page.Field("名称", old?.Name ?? "");
        var url = page.Field("地址（http/https）", old?.Url ?? "");
        var user = page.Field("用户名", old?.Username ?? "");
        page.Text(old is null ? "密码" : "密码（留空则不变）");
        var password = new PasswordBox { MinHeight = 34, Margin = new Thickness(0, 0, 0, 12) };
        page.Body.Children.Add(password);
        var group = page.Field("分组", old?.Group ?? "default");
        var hide = Check(page, "隐藏地址", old?.HideUrl == true);
        var isDefault = Check(page, "设为默认下载器", old?.IsDefault == true);
        page.OnSubmit(() =>
        {
            if (IsFixture) throw new InvalidOperationException(PreviewNotice);
            if (name.Text.Trim().Length == 0) throw new InvalidOperationException("请填写名称。");
            // An edit keeps its id; a new server gets a fresh GUID as 32 hex digits. A blank group
            // becomes "default".
            var config = new DownloaderConfig(old?.Id ?? Guid.NewGuid().ToString("N"), (string)kind.SelectedItem, name.Text.Trim(), DownloaderClient.NormalizeUrl(url.Text),
                user.Text.Trim(), group.Text.Trim() is { Length: > 0 } named ? named : "default", hide.IsChecked == true, isDefault.IsChecked == true);
            // A new server always stores the box's text, even if it is empty. An edit with an
            // empty box passes null, so the stored password stays.
            SaveServers([(config, old is null || password.Password.Length > 0 ? password.Password : null)]);
            return Task.CompletedTask;
        }, "保存");
        Push(page);
    }

    /// <summary>
    /// Writes the servers (replacing those with the same id) and their passwords (null keeps the
    /// stored one), then selects the last. A new default takes the mark from the others.
    /// </summary>
    private void SaveServers(IReadOnlyList<(DownloaderConfig Config, string? Password)> saved)
    {
        // Read fresh from the store, so the in-memory combo list is not the source of truth here.
        var list = _store.Load().ToList();
        foreach (var (config, password) in saved)
        {
            // Clearing the mark on every server before inserting means at most one default
            // remains. When two imported servers are both default, the later one keeps it.
            if (config.IsDefault) list = list.Select(c => c with { IsDefault = false }).ToList();
            var index = list.FindIndex(c => c.Id == config.Id);
            if (index >= 0) list[index] = config; else list.Add(config);
            if (password is not null) _store.SavePassword(config, password);
            // The cached session is dropped so the next request signs in with the new address or
            // password.
            _client.ForgetSession(config);
        }
        _store.Save(list);
        // Reloading selects the last saved server, which sends the view to poll it.
        LoadServers(saved[^1].Config.Id);
    }

    private void RemoveServerPage()
    {
        if (Current is not { } config) return;
        var page = new DownloaderPage("删除下载器", "取消");
        page.Text($"从本机移除 {config.Display}？下载器上的任务不受影响。");
        page.OnSubmit(() =>
        {
            if (IsFixture) throw new InvalidOperationException(PreviewNotice);
            // Removes the server by id from a fresh read of the store, then drops its stored
            // password and cached session.
            _store.Save(_store.Load().Where(c => c.Id != config.Id).ToArray());
            _store.RemovePassword(config);
            _client.ForgetSession(config);
            // With the removed server gone, the default or first remaining server is selected.
            LoadServers(null);
            return Task.CompletedTask;
        }, "删除");
        Push(page);
    }

    /// <summary>
    /// Lists the member's cloud downloaders; the ticked ones become local servers with their
    /// passwords in the credential store.
    /// </summary>
    private async Task CloudImportAsync()
    {
        if (IsFixture) { _status.Text = PreviewNotice; return; }
        // Without the main view model as DataContext there is no portal, and nothing happens.
        if (DataContext is not MainViewModel model) return;
        try
        {
            var cloud = await model.Portal.CloudDownloadersAsync();
            if (cloud.Length == 0) { _status.Text = "云端没有下载器。"; return; }
            var page = new DownloaderPage("云端下载器", "取消");
            // Every cloud downloader starts ticked; the ticks are matched back to the cloud
            // entries by index.
            var checks = cloud.Select(c => Check(page, c.Display, true)).ToArray();
            page.OnSubmit(() =>
            {
                // Each ticked entry becomes a local config paired with its cloud password, so
                // SaveServers stores that password.
                var chosen = cloud.Where((_, i) => checks[i].IsChecked == true).Select(c => (c.ToLocal(), (string?)c.Password)).ToArray();
                if (chosen.Length == 0) throw new InvalidOperationException("请勾选要导入的下载器。");
                SaveServers(chosen);
                return Task.CompletedTask;
            }, "导入");
            Push(page);
        }
        catch (Exception error) { _status.Text = "读取云端下载器失败：" + error.Message; }
    }

    /// <summary>
    /// Any integer passes, including negatives; empty or non-numeric text throws with a message
    /// asking for an integer.
    /// </summary>
    private static long Integer(TextBox field) => long.TryParse(field.Text.Trim(), out var value) ? value : throw new InvalidOperationException("限速请输入整数，0 表示不限速。");

    private static CheckBox Check(DownloaderPage page, string label, bool value = false)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 0, 0, 10) };
        page.Body.Children.Add(box);
        return box;
    }

    /// <summary>
    /// A panel whose buttons dock right, in the given order; the caller adds the filling child.
    /// </summary>
    private static DockPanel Bar(DockPanel bar, params (string Label, Action Action)[] buttons)
    {
        // Reversed because each right-docked button sits left of the previous one; with buttons A,
        // B, C, the reverse order puts A leftmost and C at the right edge.
        foreach (var (label, action) in Enumerable.Reverse(buttons))
        {
            var button = ActionButton(label, action);
            button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            bar.Children.Add(button);
        }
        return bar;
    }

    private static Button ActionButton(string label, Action action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 6), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => action();
        return button;
    }

    private static TextBlock Muted(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        block.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        return block;
    }

    /// <summary>
    /// The shared card style supplies the look; only the spacing between cards is set here.
    /// </summary>
    private static Border Card(UIElement child)
    {
        var card = new Border { Child = child, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8) };
        card.SetResourceReference(StyleProperty, "Card");
        return card;
    }

    /// <summary>
    /// The sample server of the layout preview.
    /// </summary>
    private static class Fixture
    {
        /// <summary>
        /// Sizes are written as shifts: 512L &lt;&lt; 30 is 512 GiB and 3_145_728 is 3 MiB.
        /// </summary>
        public static DownloaderSnapshot Snapshot() => new("v5.0.0", 3_145_728, 524_288, 512L << 30, @"D:\Downloads",
        [
            Sample("a1", "Preview.Show.S01E01.1080p.WEB-DL", "下载中", "downloading", 0.42, 2_621_440, 131_072),
            Sample("b2", "Preview.Movie.2024.2160p.BluRay", "做种中", "stalledUP", 1, 0, 393_216),
            Sample("c3", "Preview.Documentary.720p", "已暂停", "stoppedDL", 0.08, 0, 0)
        ], 900L << 30, 1200L << 30, 0, 10_485_760, 12L << 30, 3L << 30);

        /// <summary>
        /// Every sample is 8 GiB (8L &lt;&lt; 30) and its completed bytes are progress times that.
        /// At 0.42 this is 3,607,772,528 bytes after truncation. Finished samples pass 0 in the
        /// last argument, unfinished ones 5400.
        /// </summary>
        private static DownloadTaskItem Sample(string id, string name, string status, string raw, double progress, long down, long up) =>
            new DownloadTaskItem(id, name, status, raw, progress, 8L << 30, (long)(progress * (8L << 30)), 2L << 30, down, up, 0.25, "电视剧", "preview",
                @"D:\Downloads", "https://tracker.example/announce", DateTimeOffset.Now.ToUnixTimeSeconds(), progress >= 1 ? 0 : 5400)
            { Completed = (long)(progress * (8L << 30)), Seeds = 24, Peers = 3 };

        /// <summary>
        /// The two sample files add up to the task's size: the .mkv is the size less 1 MiB and the
        /// .nfo is 1 MiB.
        /// </summary>
        public static QBDetails Details(DownloadTaskItem task) => new(task,
            new QBProperties(task.SavePath, 4L << 20, (long)(task.Progress * 2048), 2048, 18, 100, -2, -2, -2, 0, 0, true, false, false, false, false, 1, "magnet:?xt=urn:btih:" + task.Id, "界面预览"),
            [new TorrentFileItem(0, task.Name + ".mkv", task.Size - (1L << 20), task.Progress, 1), new TorrentFileItem(1, task.Name + ".nfo", 1L << 20, 1, 6)],
            [new QBTracker(task.Tracker, 2, "", 24, 3, 3)], [new QBPeer("peer.example:51413", "qBittorrent/5.0.0", 0.6, 1_048_576, 65_536, "D U")],
            [task.SavePath], ["电视剧", "电影"], ["preview"]);
    }
}
