/*
 * Builds the content of each tab from _details. The info tab pairs editable sections with switches
 * and task buttons, and each one submits through the client and then reloads via MutateAsync. The
 * tracker tab pushes separate pages for adding, editing and deleting, and those pages reload the
 * view themselves after the request. The peer tab is read-only. The file tab keeps a selection in
 * _files that survives redraws and feeds the priority menu.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using PelleNor.Models;

namespace PelleNor.Views;

internal partial class DownloaderQBView
{
    private void RenderInfo()
    {
        var details = _details;
        var properties = details.Properties;
        // The header shows the task name, with its hash as the subtitle.
        Heading(_task.Name, "Hash：" + _task.Id);

        var automatic = new CheckBox { Style = (Style)FindResource("DownloaderSwitch"), Content = "自动管理种子", IsChecked = properties.AutoManagement, Margin = new Thickness(0, 0, 0, 16) };
        // The click has already flipped the box, so IsChecked is the new state sent to the
        // downloader; after a successful change, the reload redraws the box from the response.
        automatic.Click += async (_, _) => await MutateAsync(() => _client.QbOptionAsync(_config, _password, _task.Id, "auto", automatic.IsChecked == true));
        _content.Children.Add(automatic);
        // Each section's button runs its delegate through MutateAsync, so a thrown
        // InvalidOperationException, such as for a blank name, shows as a notice and sends
        // nothing.
        EditSection("种子重命名", ["名称"], [_task.Name], async fields =>
        {
            if (string.IsNullOrWhiteSpace(fields[0].Text)) throw new InvalidOperationException("名称不能为空。");
            await _client.EditTaskAsync(_config, _password, _task.Id, "rename", fields[0].Text.Trim());
        });
        EditSection("位置", ["保存路径"], [_task.SavePath], async fields =>
        {
            if (string.IsNullOrWhiteSpace(fields[0].Text)) throw new InvalidOperationException("保存路径不能为空。");
            await _client.EditTaskAsync(_config, _password, _task.Id, "location", fields[0].Text.Trim());
        }, details.Paths);
        // A category may be left empty; the trimmed text is sent as it is.
        EditSection("分类", ["分类"], [_task.CategoryLabel], fields => _client.EditTaskAsync(_config, _password, _task.Id, "category", fields[0].Text.Trim()), details.Categories);
        // Tag editing passes both the current tags and the new comma list to ReplaceTagsAsync, and
        // the suggestion buttons append to the list instead of replacing it.
        EditSection("标签", ["标签（逗号分隔）"], [_task.Tags], fields => _client.ReplaceTagsAsync(_config, _password, [_task.Id], _task.Tags, fields[0].Text.Trim()), details.Tags, append: true);
        // Limits are shown in KiB by whole division of the stored value, with negatives shown as
        // 0, so 2048000 becomes 2000. The entered integers are passed to SetLimitsAsync unchanged.
        EditSection("限速", ["下载 KiB/s", "上传 KiB/s"], [Math.Max(0, properties.DownloadLimit / 1024L).ToString(), Math.Max(0, properties.UploadLimit / 1024L).ToString()], async fields =>
        {
            await _client.SetLimitsAsync(_config, _password, [_task.Id], Integer(fields[0]), Integer(fields[1]));
        }, footer: "0 表示不限速");
        EditSection(
            "分享限制",
            ["分享率", "做种时间（分钟）", "空闲做种时间（分钟）"],
            [properties.RatioLimit.ToString(CultureInfo.InvariantCulture), properties.SeedingMinutes.ToString(), properties.InactiveMinutes.ToString()],
            async fields =>
            {
                // The ratio is parsed with invariant culture, so "1.5" is accepted and "1,5" is
                // rejected; the two minute fields must be whole numbers.
                if (!double.TryParse(fields[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio)) throw new InvalidOperationException("分享率格式无效。");
                await _client.QbShareLimitsAsync(_config, _password, _task.Id, ratio, Integer(fields[1]), Integer(fields[2]));
            },
            footer: "-1 表示不限，-2 使用全局设置");

        var controls = new StackPanel();
        controls.Children.Add(Text("任务控制", 16));
        // When clicked, each switch sends its option key with the new checked state.
        Toggle("强制启动", "force", properties.ForceStart);
        Toggle("顺序下载", "sequential", properties.Sequential);
        Toggle("优先下载首尾块", "firstlast", properties.FirstLast);
        Toggle("超级做种", "super", properties.SuperSeeding);
        // A negative queue position is shown as a dash.
        controls.Children.Add(Text("队列位置：" + (properties.QueuePosition >= 0 ? properties.QueuePosition.ToString() : "—"), 12, true));
        var queue = new WrapPanel();
        queue.Children.Add(Button("移至顶部", () => _client.QbQueueAsync(_config, _password, _task.Id, "topPrio")));
        queue.Children.Add(Button("移至底部", () => _client.QbQueueAsync(_config, _password, _task.Id, "bottomPrio")));
        // Reannounce and recheck go through the general ControlAsync call with a one-item id list.
        queue.Children.Add(Button("重报 Tracker", () => _client.ControlAsync(_config, _password, [_task.Id], "reannounce", false)));
        queue.Children.Add(Button("重新校验", () => _client.ControlAsync(_config, _password, [_task.Id], "recheck", false)));
        controls.Children.Add(queue);
        _content.Children.Add(Card(controls));

        var info = new StackPanel();
        info.Children.Add(Text("种子信息", 16));
        foreach (var line in new[]
        {
            "保存路径：" + _task.SavePath,
            "分类：" + _task.CategoryLabel,
            "标签：" + _task.Tags,
            $"已完成：{DownloadFormat.Bytes(_task.Completed)} / {DownloadFormat.Bytes(_task.Size)} · {_task.ProgressPercent:0.0}%",
            "累计下载：" + DownloadFormat.Bytes(_task.Downloaded) + " · 累计上传：" + DownloadFormat.Bytes(_task.Uploaded),
            $"分享率：{_task.Ratio:0.00}",
            $"连接数：{properties.Connections} / " + (properties.ConnectionsLimit >= 0 ? properties.ConnectionsLimit.ToString() : "不限"),
            $"分块：{properties.PiecesHave} / {properties.PiecesTotal} · 块大小 {DownloadFormat.Bytes(properties.PieceSize)}",
            "备注：" + properties.Comment
        }) info.Children.Add(Text(line, 12, true));
        TextBox magnet = new() { Text = properties.Magnet, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        info.Children.Add(magnet);
        // This is a mutation button, so an export also reloads and refreshes the parent, and a
        // fixture view shows the preview notice instead of opening the dialog.
        info.Children.Add(Button("导出 .torrent", async () =>
        {
            // Characters not allowed in file names become underscores, so a name "a:b" suggests
            // "a_b.torrent".
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "种子文件|*.torrent", FileName = string.Concat(_task.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".torrent" };
            // Cancelling the dialog fetches nothing.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                var bytes = await _client.QbExportAsync(_config, _password, _task.Id);
                await File.WriteAllBytesAsync(dialog.FileName, bytes);
            }
        }));
        _content.Children.Add(Card(info));

        // Declared locally so it can add switches straight into controls, which must exist before
        // the first Toggle call.
        void Toggle(string name, string option, bool value)
        {
            var check = new CheckBox { Style = (Style)FindResource("DownloaderSwitch"), Content = name, IsChecked = value, Margin = new Thickness(0, 6, 0, 8) };
            check.Click += async (_, _) => await MutateAsync(() => _client.QbOptionAsync(_config, _password, _task.Id, option, check.IsChecked == true));
            controls.Children.Add(check);
        }
    }

    /// <summary>
    /// Builds a collapsible card with one labelled text box per label, prefilled from the value at
    /// the same position, so values must be at least as long as labels. Only fields[0] takes
    /// suggestions.
    /// </summary>
    private void EditSection(string title, string[] labels, string[] values, Func<TextBox[], Task> action, IReadOnlyList<string> suggestions = null, bool append = false, string footer = "")
    {
        var body = new StackPanel();
        var fields = labels.Select((label, i) =>
        {
            body.Children.Add(Text(label, 11, true));
            TextBox box = new() { Text = values[i], MinHeight = 38, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(box);
            return box;
        }).ToArray();
        if (suggestions is { Count: > 0 })
        {
            var wrap = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var value in suggestions)
            {
                var button = new Button { Content = value, Margin = new Thickness(0, 0, 8, 4) };
                // Without append, or when the box is empty, the suggestion replaces the text. With
                // append, the parts are trimmed, the suggestion is added and repeats are removed:
                // "a, b" plus "a" gives "a,b", and plus "c" gives "a,b,c".
                button.Click += (_, _) => fields[0].Text = append && fields[0].Text.Length > 0 ? string.Join(',', fields[0].Text.Split(',').Select(s => s.Trim()).Append(value).Distinct()) : value;
                wrap.Children.Add(button);
            }
            // Suggestions scroll sideways instead of wrapping.
            body.Children.Add(new ScrollViewer { Content = wrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        }
        if (footer.Length > 0) body.Children.Add(Text(footer, 11, true));
        body.Children.Add(Button("更改", () => action(fields)));
        _content.Children.Add(Card(new Expander { Header = title, IsExpanded = true, Content = body }));
    }

    /// <summary>
    /// Parses with the current culture and throws on anything that is not a whole number;
    /// MutateAsync then shows the message as a notice.
    /// </summary>
    private static long Integer(TextBox field) => long.TryParse(field.Text, out var value) ? value : throw new InvalidOperationException("请输入整数。");

    private void RenderTrackers()
    {
        // The add action opens the editor with no original tracker.
        Heading($"服务器 · {_details.Trackers.Count} 个 Tracker", "", () => EditTracker(null));
        if (_details.Trackers.Count == 0) _content.Children.Add(Text("暂无 Tracker", 14, true));
        foreach (var tracker in _details.Trackers)
        {
            var body = new StackPanel();
            body.Children.Add(Text(tracker.StatusLabel));
            body.Children.Add(Text(tracker.Url, 12, true));
            if (tracker.Message.Length > 0) body.Children.Add(Text(tracker.Message, 12, true));
            body.Children.Add(Text($"用户 {tracker.Peers} · 做种 {tracker.Seeds} · 下载 {tracker.Leeches}", 11, true));
            var row = new WrapPanel();
            row.Children.Add(Button("复制", () => { Clipboard.SetText(tracker.Url); return Task.CompletedTask; }, false));
            row.Children.Add(Button("编辑", () => { EditTracker(tracker); return Task.CompletedTask; }, false));
            // Deletion first pushes a confirmation page. Its submit removes the URL and reloads
            // this view directly, without MutateAsync and without a parent refresh.
            row.Children.Add(Button("删除", () =>
            {
                var page = new DownloaderPage("删除 Tracker", "取消");
                page.Text(tracker.Url);
                page.OnSubmit(async () => { await _client.QbTrackerAsync(_config, _password, _task.Id, "remove", tracker.Url); await LoadAsync(); }, "删除");
                _push(page);
                return Task.CompletedTask;
            }, false));
            body.Children.Add(row);
            _content.Children.Add(Card(body));
        }
    }

    private void EditTracker(QBTracker original)
    {
        var page = new DownloaderPage(original is null ? "添加 Tracker" : "编辑 Tracker", "取消");
        // The third argument is true only when adding.
        var url = page.Field("Tracker 地址", original?.Url ?? "", original is null);
        page.Text("支持 http、https、udp；添加时每行一个地址。");
        page.OnSubmit(async () =>
        {
            // Lines are split on newline and trimmed, which also strips a trailing carriage
            // return, and blank lines are dropped.
            var urls = url.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (urls.Length == 0 || urls.Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "udp")) || (original is not null && urls.Length != 1)) throw new InvalidOperationException("请输入有效的 Tracker 地址。");
            // Adding sends all URLs joined by newlines with an empty second value; editing sends
            // the old URL and the new one.
            await _client.QbTrackerAsync(_config, _password, _task.Id, original is null ? "add" : "edit", original?.Url ?? string.Join('\n', urls), original is null ? "" : urls[0]);
            await LoadAsync();
        }, "保存");
        _push(page);
    }

    private void RenderPeers()
    {
        Heading($"用户 · {_details.Peers.Count} 个连接用户");
        if (_details.Peers.Count == 0) _content.Children.Add(Text("暂无连接用户", 14, true));
        foreach (var peer in _details.Peers)
        {
            var body = new StackPanel();
            body.Children.Add(Text(peer.Address, 14));
            body.Children.Add(Text(peer.Client, 12, true));
            // Peer progress is a fraction; the bar uses it times 100, clamped to 0–100, while the
            // text below shows the unclamped value.
            body.Children.Add(new ProgressBar { Style = (Style)FindResource("DownloaderProgress"), Value = Math.Clamp(peer.Progress * 100, 0, 100), Maximum = 100, Height = 4, Margin = new Thickness(0, 6, 0, 6) });
            body.Children.Add(Text($"{peer.Progress * 100:0.0}% · ↓ {DownloadFormat.Rate(peer.DownloadSpeed)} · ↑ {DownloadFormat.Rate(peer.UploadSpeed)} · {peer.Flags}", 12, true));
            _content.Children.Add(Card(body));
        }
    }

    private void RenderFiles()
    {
        // Drops selections whose file index no longer exists after a reload, so a selection of 2
        // and 5 with files 0 to 3 becomes just 2.
        _files.IntersectWith(_details.Files.Select(file => file.Index));
        var summary = new StackPanel();
        var title = new DockPanel();
        // The row handlers below capture this label and the priority button and update them in
        // place, without a redraw.
        var label = Text($"已选 {_files.Count}", 12, true);
        DockPanel.SetDock(label, Dock.Right);
        title.Children.Add(label);
        title.Children.Add(Text($"文件 · {_details.Files.Count}", 16));
        summary.Children.Add(title);
        var priority = new Button { Content = "更改优先级", HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0), IsEnabled = _files.Count > 0 };
        priority.Click += (_, _) =>
        {
            var menu = new ContextMenu();
            (string Label, int Priority)[] levels = [("不下载", 0), ("普通", 1), ("高", 6), ("最高", 7)];
            for (var i = 0; i < levels.Length; ++i)
            {
                // Copying the tuple into a per-iteration local gives each handler its own level;
                // capturing i would read its final value, 4, which is out of range.
                var option = levels[i];
                var item = new MenuItem { Header = option.Label };
                // The id list is copied from _files when the item is clicked, and the selection is
                // kept after the reload.
                item.Click += async (_, _) => await MutateAsync(() => _client.FilePriorityAsync(_config, _password, _task.Id, [.. _files], option.Priority));
                menu.Items.Add(item);
            }
            menu.PlacementTarget = priority;
            menu.IsOpen = true;
        };
        summary.Children.Add(priority);
        _content.Children.Add(Card(summary));
        if (_details.Files.Count == 0) _content.Children.Add(Text("没有文件", 14, true));
        foreach (var file in _details.Files)
        {
            var row = new DockPanel();
            var circle = Text(_files.Contains(file.Index) ? "●" : "○", 20);
            circle.Foreground = Brush("AccentColor");
            circle.Margin = new Thickness(0, 0, 10, 0);
            row.Children.Add(circle);
            var body = new StackPanel();
            body.Children.Add(Text(file.Name, 13));
            body.Children.Add(new ProgressBar { Style = (Style)FindResource("DownloaderProgress"), Foreground = Brush("AccentColor"), Maximum = 100, Value = Math.Clamp(file.Progress * 100, 0, 100), Height = 4 });
            var meta = new DockPanel();
            // Any priority outside 0, 1, 6 and 7 shows as unknown.
            var priorityLabel = Text(file.Priority switch { 0 => "不下载", 1 => "普通", 6 => "高", 7 => "最高", _ => "未知优先级" }, 11);
            priorityLabel.Foreground = Brush("GoldColor");
            DockPanel.SetDock(priorityLabel, Dock.Right);
            meta.Children.Add(priorityLabel);
            meta.Children.Add(Text($"{file.Progress * 100:0}%   {DownloadFormat.Bytes(file.Size)}", 11, true));
            body.Children.Add(meta);
            row.Children.Add(body);
            var card = Card(row);
            // The whole card is the button, so clicking anywhere on a row toggles its selection.
            var button = new Button { Content = card, Padding = new Thickness(0), BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Style = (Style)FindResource("FlatButton") };
            button.Click += (_, _) =>
            {
                // Add returns false when the index is already selected, which turns the click into
                // a removal.
                if (!_files.Add(file.Index)) _files.Remove(file.Index);
                circle.Text = _files.Contains(file.Index) ? "●" : "○";
                // Only the toggled card's border changes here.
                card.BorderBrush = Brush(_files.Contains(file.Index) ? "AccentColor" : "LineColor");
                label.Text = $"已选 {_files.Count}";
                priority.IsEnabled = _files.Count > 0;
            };
            _content.Children.Add(button);
        }
    }
}
