/*
 * Shows the details of one torrent as a four-tab page and redraws the active tab into a shared
 * content panel. LoadAsync fetches the details through the client into _details and _task, and
 * Render rebuilds the current tab from them. Every change made from the page goes through
 * MutateAsync, which sends the request, reloads, then asks the parent to refresh. Passing a
 * fixture turns the view into a preview: it renders the given details and blocks every change.
 * Dispose cancels _lifetime, after which loading and rendering stop.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using PelleNor.Models; using PelleNor.Services;

namespace PelleNor.Views;

internal sealed partial class DownloaderQBView : UserControl, IDisposable
{
    private readonly DownloaderClient _client;
    private readonly DownloaderConfig _config;
    private readonly string _password;
    private DownloadTaskItem _task;
    private QBDetails _details;
    private readonly Action<FrameworkElement> _push;
    private readonly Func<Task> _refreshParent;
    private readonly DownloaderPage _page;
    private readonly Button _retry = new() { Content = "重试", Visibility = Visibility.Collapsed };
    private readonly StackPanel _content = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// True only when details were passed in; LoadAsync then never calls the client, and
    /// MutateAsync refuses changes.
    /// </summary>
    private readonly bool _fixture;
    /// <summary>
    /// These guards drop a second load or change while one is still awaiting, so repeated clicks do
    /// not stack requests.
    /// </summary>
    private bool _loading, _mutating;
    private int _tab;
    private readonly Button[] _tabs;
    /// <summary>
    /// Indexes of the files selected on the files tab; the set is kept across renders and trimmed
    /// to the current files on each draw.
    /// </summary>
    private readonly HashSet<int> _files = [];

    public DownloaderQBView(DownloaderClient client, DownloaderConfig config, string password, DownloadTaskItem task, Action<FrameworkElement> push, Action close, Func<Task> refreshParent, QBDetails fixture = null)
    {
        _client = client; _config = config; _password = password; _task = task; _push = push; _refreshParent = refreshParent; _details = fixture; _fixture = fixture is not null;
        _page = new("qBittorrent", "关闭") { ClosePage = close };
        var tabs = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 12) };
        // Each click handler captures the index from Select, so the second button sets _tab to 1
        // and redraws only the content, not the tab bar.
        _tabs = new[] { "信息", "服务器", "用户", "文件" }.Select((title, index) =>
        {
            var button = new Button { Content = title, Style = (Style)FindResource("DownloaderTab"), Height = 42, BorderThickness = new(0, 0, 0, 2) };
            button.Click += (_, _) => { _tab = index; Render(); };
            tabs.Children.Add(button);
            return button;
        }).ToArray();
        Content = _page;
        _page.Body.Children.Add(tabs);
        _page.Actions.Children.Add(_retry);
        _retry.Click += async (_, _) => await LoadAsync();
        // Details exist at this point only from a fixture or an earlier load; without them the
        // first draw waits for LoadAsync.
        Loaded += (_, _) => { if (_details is not null) Render(); };
    }

    public async Task LoadAsync()
    {
        if (_fixture) { Render(); return; }
        // If a load is already running, or the view is disposed, the call returns at once, so a
        // click that arrives mid-load gets no second fetch.
        if (_loading || _lifetime.IsCancellationRequested) return;
        _loading = true;
        try
        {
            // The loading notice appears only on the first fetch; later refreshes keep the old
            // content visible and clear the notice instead.
            _page.Notice.Text = _details is null ? "正在读取种子详情…" : "";
            _details = await _client.QbDetailsAsync(_config, _password, _task, _lifetime.Token);
            // The task from the response replaces the one passed in, so later edits and headings
            // use the downloader's current name, path and tags.
            _task = _details.Task;
            _page.Notice.Text = "";
            Render();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error) { _page.Notice.Text = "读取详情失败：" + error.Message; }
        finally
        {
            _loading = false;
            // Retry shows only while no details have ever loaded; a failed refresh after a success
            // keeps the old details and hides it.
            _retry.Visibility = _details is null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Render()
    {
        if (_details is null || _lifetime.IsCancellationRequested) return;
        // The content panel is appended after the tab bar on the first draw and reused afterwards.
        if (!_page.Body.Children.Contains(_content)) _page.Body.Children.Add(_content);
        _content.Children.Clear();
        // The selected tab's Tag is the string "True" and the others get "False".
        for (var i = 0; i < _tabs.Length; ++i) _tabs[i].Tag = i == _tab ? "True" : "False";
        switch (_tab)
        {
            case 0: RenderInfo(); break;
            case 1: RenderTrackers(); break;
            case 2: RenderPeers(); break;
            case 3: RenderFiles(); break;
        }
    }
    /// <summary>
    /// Out-of-range indexes are clamped, so 7 selects the files tab and -1 selects the info tab.
    /// </summary>
    public void SelectTab(int tab) { _tab = Math.Clamp(tab, 0, 3); Render(); }

    private Brush Brush(string key) => (Brush)FindResource(key);
    private TextBlock Text(string value, int size = 13, bool muted = false) => new()
    { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Brush(muted ? "MutedText" : "PrimaryText"), Margin = new Thickness(0, 3, 0, 5) };
    private Border Card(UIElement value) => new() { Child = value, Style = (Style)FindResource("Card"), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12) };

    /// <summary>
    /// A mutation button routes through MutateAsync; any other button runs the action directly and
    /// only reports an exception in the notice.
    /// </summary>
    private Button Button(string title, Func<Task> action, bool mutation = true)
    {
        var button = new Button { Content = title, Margin = new Thickness(0, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += async (_, _) =>
        {
            if (mutation) await MutateAsync(action);
            else
            {
                try { await action(); }
                catch (Exception error) { _page.Notice.Text = error.Message; }
            }
        };
        return button;
    }

    private async Task MutateAsync(Func<Task> action)
    {
        // A second change started while one is running is dropped, not queued.
        if (_mutating) return;
        if (_fixture) { _page.Notice.Text = "界面预览，不会修改下载器。"; return; }
        _mutating = true; _page.Body.IsEnabled = false;
        // The body stays disabled for the whole chain. The reload and parent refresh run only if
        // the action succeeded, and because LoadAsync reports its own errors, the parent refresh
        // still runs after a failed reload.
        try { await action(); await LoadAsync(); await _refreshParent(); }
        catch (Exception error) { _page.Notice.Text = error.Message; }
        finally { _mutating = false; _page.Body.IsEnabled = true; }
    }

    private void Heading(string title, string subtitle = "", Action add = null)
    {
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Refresh is not a mutation, so it neither disables the page nor refreshes the parent.
        actions.Children.Add(Button("刷新", LoadAsync, false));
        if (add is not null) actions.Children.Add(Button("添加", () => { add(); return Task.CompletedTask; }, false));
        DockPanel.SetDock(actions, Dock.Right);
        // The actions are added before the title so they take the right dock, leaving the last
        // child to fill the rest of the header.
        header.Children.Add(actions);
        // The round badge appears only on the info tab.
        if (_tab == 0) header.Children.Add(new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(26), Background = Brush("AccentSoft"), Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock { Text = "qB", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush("AccentColor"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var titlePanel = new StackPanel();
        titlePanel.Children.Add(Text(title, 18));
        if (subtitle.Length > 0) titlePanel.Children.Add(Text(subtitle, 11, true));
        header.Children.Add(titlePanel);
        _content.Children.Add(header);
    }

    public void Dispose() { _lifetime.Cancel(); _lifetime.Dispose(); }
}
