/*
 * Merges the Emby continue-watching list with resume dates from the cloud exchange, and builds a
 * modal route manager in code. The manager's local closures share one set of route lists and UI
 * dictionaries. RefreshHistoryAsync starts the cloud exchange alongside the Emby request and falls
 * back to the plain list when the cloud side is late. ShowRoutesPopup renders one row per route
 * and tests every route when the dialog loads: a client of its own signs in on each route's
 * address with the cloud account (or the live session is used) and times a library read there (probeRouteAsync and applyRouteAsync are the dialog's
 * local functions that probe and switch a route). Add, copy, two-click delete and switch update the saved cloud
 * config, the main view and the rows. Boolean flags and a render generation counter keep tests,
 * edits and stale results from overlapping, and closing the dialog cancels throughput work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>
    /// Returns the continue-watching items with cloud resume dates applied, or the unmerged items
    /// when the cloud dates miss their deadline.
    /// </summary>
    private async Task<IReadOnlyList<EmbyItem>> RefreshHistoryAsync(EmbySession session, long owner)
    {
        using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(12));
        // Started before the Emby request so both run at once; it is awaited only after the list
        // arrives.
        Task<IReadOnlyDictionary<string, EmbyResumeDate>> cloudDates = ExchangeResumeDatesAsync(session, owner);
        // Outside the try, so a failure here, or the 12-second cancellation firing, reaches the
        // caller.
        IReadOnlyList<EmbyItem> items = await _emby.GetContinueWatchingAsync(session, cancellation.Token, 200);
        try
        {
            // Waits at most 4 more seconds and never past the shared 12-second budget: if the list
            // took 10 seconds, the token ends this wait after about 2. Other exceptions from the
            // exchange propagate.
            IReadOnlyDictionary<string, EmbyResumeDate> cloud = await cloudDates.WaitAsync(TimeSpan.FromSeconds(4), cancellation.Token);
            // Each item goes through EmbyResumeDates.Apply with the full cloud map; the result is
            // a new array in the original order.
            return items.Select(item => EmbyResumeDates.Apply(item, cloud)).ToArray();
        }
        catch (TimeoutException) { return items; }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return items; }
    }

    /// <summary>
    /// Opens the route manager as a modal window built entirely in code; the method returns only
    /// after the window closes. measureThroughput also runs the throughput test once the dialog
    /// has loaded. An external server opens its own route form, and with no session the login card
    /// is shown instead.
    /// </summary>
    private void ShowRoutesPopup(bool measureThroughput = false)
    {
        if (ExternalEmbyActive) { ShowExternalRoutes(); return; }
        if (_session is null) { LoginCard.Visibility = Visibility.Visible; return; }
        // Both the session and the cloud config are needed; without them only an information box
        // is shown.
        if (_session is null || _cloudConfig is null)
        {
            MessageBox.Show("请先登录 Emby 账号。", "线路管理", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Snapshot used for test logins and as a fallback config source, because the field can
        // change after a route switch.
        EmbySession session = _session;
        // Working copy of the routes that add, delete and test results replace; every dictionary
        // below is keyed by its entries.
        List<EmbyRoute> routes = _cloudConfig.Routes.ToList();
        // Delay of each route whose last health check passed; refreshRows marks the smallest as
        // recommended.
        Dictionary<EmbyRoute, double> delays = [];
        bool testing = false;
        bool editing = false;
        bool switching = false;
        bool complete = false;
        Dictionary<EmbyRoute, TextBlock> titles = [], health = [], throughput = [];
        Dictionary<EmbyRoute, Border> rows = [];
        Dictionary<EmbyRoute, Button> deleteButtons = [];
        // Routes whose delete button has had its first click and now reads "确认删除".
        HashSet<EmbyRoute> confirmDelete = [];
        // Bumped by each renderRows; a test batch remembers it and drops its results once it
        // changes, because the rows it would write to are gone.
        int renderGeneration = 0;
        StackPanel routeList = new() { Margin = new Thickness(0, 4, 0, 0) };

        using CancellationTokenSource popupCancellation = new();
        CancellationToken popupToken = popupCancellation.Token;
        // Closed handler that cancels the popup token unless complete is set.
        void cancelOnClosed(object? _, EventArgs __) { if (!complete) popupCancellation.Cancel(); }
        void refreshRows()
        {
            // MinBy picks the lowest delay, and with no passed routes nothing is marked. Example:
            // delays of 80 and 35 mark the 35 route.
            EmbyRoute? recommended = delays.Count > 0 ? delays.MinBy(pair => pair.Value).Key : null;
            // The current marker compares URLs with trailing slashes removed against the live
            // session, so it follows a switch; every route must already have a title entry.
            foreach (EmbyRoute route in routes)
                titles[route].Text = (route.Url.TrimEnd('/') == _session?.ServerUrl.TrimEnd('/') ? "◉  " : "○  ") + route.Name + (route.Url.TrimEnd('/') == _session?.ServerUrl.TrimEnd('/') ? "  当前" : "") + (route == recommended ? "  推荐" : "");
        }
        void renderRows()
        {
            // Invalidates any test batch started against the previous rows.
            renderGeneration++;
            routeList.Children.Clear();
            // Delays are cleared too, so a re-render also drops the recommendation until the next
            // test.
            titles.Clear(); health.Clear(); throughput.Clear(); delays.Clear(); rows.Clear(); deleteButtons.Clear();
            confirmDelete.Clear();
            foreach (EmbyRoute route in routes)
            {
                StackPanel content = new();
                TextBlock title = new() { FontWeight = FontWeights.Bold, FontSize = 14 };
                titles[route] = title;
                content.Children.Add(title);
                // Shows the address up to its path, dropping query and fragment, so an address
                // ending in ?x=1 shows without it. new Uri throws on a string that isn't an
                // absolute URI.
                content.Children.Add(new TextBlock { Text = new Uri(route.Url).GetLeftPart(UriPartial.Path), FontSize = 11, Foreground = (Brush)FindResource("MutedText"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(22, 4, 0, 0) });
                health[route] = new TextBlock { Text = "连接测试：尚未测试", FontSize = 11, Margin = new Thickness(22, 4, 0, 0), Foreground = (Brush)FindResource("MintColor") };
                throughput[route] = new TextBlock { FontSize = 11, Margin = new Thickness(22, 4, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("AccentColor") };
                content.Children.Add(health[route]);
                content.Children.Add(throughput[route]);
                Button button = new() { Content = content, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12), Style = (Style)FindResource("FlatButton"), Background = (Brush)FindResource("SidebarBackground") };
                // Clicking the row body switches to that route, one switch at a time, and reports
                // the outcome.
                button.Click += async (_, _) => await applyRouteAsync(route, button);
                DockPanel row = new();
                // Hidden when only one route exists, matching the guard in deleteAsync.
                Button deleteButton = new() { Content = new AppIcon { Kind = "trash", Width = 18, Height = 18 }, Style = (Style)FindResource("FlatButton"), Padding = new Thickness(10), VerticalAlignment = VerticalAlignment.Center, ToolTip = "删除线路", Visibility = routes.Count > 1 ? Visibility.Visible : Visibility.Collapsed };
                AutomationProperties.SetName(deleteButton, "删除线路：" + route.Name);
                deleteButtons[route] = deleteButton;
                deleteButton.Click += async (_, _) => await deleteAsync(route);
                DockPanel.SetDock(deleteButton, Dock.Right);
                row.Children.Add(deleteButton);
                Button copyButton = new() { Content = "复制", Style = (Style)FindResource("FlatButton"), Padding = new Thickness(10), VerticalAlignment = VerticalAlignment.Center, ToolTip = "复制 " + route.Name };
                copyButton.Click += (_, _) => copyRoute(route);
                DockPanel.SetDock(copyButton, Dock.Right);
                row.Children.Add(copyButton);
                row.Children.Add(button);
                Border border = new() { Child = row, CornerRadius = new CornerRadius(14), Background = (Brush)FindResource("SidebarBackground"), Margin = new Thickness(0, 0, 0, 8) };
                rows[route] = border;
                // Leaving the row turns an unconfirmed delete back into the trash icon.
                border.MouseLeave += (_, _) => { if (!editing && confirmDelete.Remove(route)) deleteButton.Content = new AppIcon { Kind = "trash", Width = 18, Height = 18 }; };
                routeList.Children.Add(border);
            }
            refreshRows();
        }
        TextBlock notice = new() { Text = "批量测试按线路逐个完成；某条线路无响应时仍会独立显示结果。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 8) };
        TextBox name = new() { Height = 34, Style = (Style)FindResource("AppTextBox") };
        AutomationProperties.SetName(name, "线路名称");
        TextBox addresses = new() { Height = 82, Padding = new Thickness(12, 8, 12, 8), Style = (Style)FindResource("AppTextBox"), VerticalContentAlignment = VerticalAlignment.Top, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(addresses, "线路地址");
        AutomationProperties.SetHelpText(name, "名称不能重复");
        AutomationProperties.SetHelpText(addresses, "可一次粘贴多条以 http:// 或 https:// 开头的线路地址");
        Button add = new() { Content = "添加", Width = 72, Style = (Style)FindResource("FlatButton"), IsEnabled = false };
        Button test = new() { Content = "批量测速", Width = 92, Style = (Style)FindResource("FlatButton") };
        Button throughputButton = new() { Content = "速度测试", Width = 92, Style = (Style)FindResource("FlatButton") };
        Button close = new() { Content = "关闭", Width = 72, Style = (Style)FindResource("FlatButton") };
        if (OperatingSystem.IsMacOS())
        {
            throughputButton.Content = "闪电速度";
            throughputButton.RenderTransformOrigin = new Point(.5, .5);
            throughputButton.RenderTransform = new ScaleTransform(_throughputScale.ScaleX, _throughputScale.ScaleY);
        }
        Button cloud = new() { Content = "云同步账号…", Width = 132, Style = (Style)FindResource("FlatButton") };
        // The notes the first route dialog gave for its cloud button and its relay speed test.
        cloud.ToolTip = "线路云同步与备份：PortalService async-task 后端提供完整同步；客户端会校验 format 1、UTF-8、线路数量与域名，并用 If-Match 与 409 防浅并发。";
        throughputButton.ToolTip = "下载测速最多读取 32 MiB 或持续 10 秒，测速与播放共用带宽。";
        // Adding needs text in the address box and no test or delete in progress.
        void refreshAddEnabled() => add.IsEnabled = !testing && !editing && !string.IsNullOrWhiteSpace(addresses.Text);
        async Task testAllRoutesAsync()
        {
            // A second batch, or a batch during a delete, is ignored.
            if (testing || editing) return;
            testing = true;
            refreshAddEnabled();
            int batchGeneration = renderGeneration;
            // Snapshot, because an add or delete can replace routes while the batch runs.
            EmbyRoute[] measured = routes.ToArray();
            test.IsEnabled = false;
            delays.Clear();
            notice.Text = "正在测试…";
            using SemaphoreSlim limiter = new(2);
            // Per-route errors are caught inside the lambda. The finally always clears the testing
            // flag and re-enables the test button unless a delete is running.
            try
            {
                // Continuations resume on the WPF UI thread, so updates to routes, delays and the
                // text blocks never run in parallel.
                await Task.WhenAll(measured.Select(route => probeRouteAsync(route, limiter, batchGeneration)));
                // Runs once after every route has finished, adding the current and recommended
                // markers.
                refreshRows();
                notice.Text = "连接测试完成。";
            }
            catch (OperationCanceledException) { return; }
            finally { testing = false; test.IsEnabled = !editing; refreshAddEnabled(); }
        }
        // Signs in on the route's URL with its own client (or uses the live session) and times one
        // GetLibrariesAsync there, then writes status to the route's health line and the latency to delays. The generation checks
        // before and after the await discard results for a replaced batch or a route no longer
        // listed.
        async Task probeRouteAsync(EmbyRoute route, SemaphoreSlim limiter, int batchGeneration)
        {
            await limiter.WaitAsync(popupToken);
            try
            {
                if (batchGeneration != renderGeneration || !health.TryGetValue(route, out var text)) return;
                text.Text = "连接测试：正在测试…";
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(popupToken);
                // Each probe gets at most 10 seconds; popup cancellation also ends it, and both
                // cases reach the OperationCanceledException branch.
                budget.CancelAfter(TimeSpan.FromSeconds(10));
                // With the cloud account's password a client of its own signs in on the route
                // (the live session stays untouched), reads the libraries there and signs out
                // again once the result is recorded; without one (AuthenticateAsync refuses an
                // empty password) the live session reads the route's libraries.
                using EmbyService client = new(new WindowsCredentialStore("PelleNor/EmbySession"));
                EmbySession? routeSession = _cloudConfig?.Password is { Length: > 0 } password
                    ? await client.AuthenticateAsync(route.Url, _cloudConfig.LoginName, password, budget.Token, persist: false)
                    : null;
                var clock = System.Diagnostics.Stopwatch.StartNew();
                await client.GetLibrariesAsync(routeSession ?? session with { ServerUrl = route.Url }, budget.Token);
                clock.Stop();
                if (batchGeneration == renderGeneration && health.ContainsKey(route))
                {
                    // Latency is the wall time of the whole request, stored unrounded; for example
                    // 183.4 ms is kept as is and shown as 183 ms.
                    delays[route] = clock.Elapsed.TotalMilliseconds;
                    health[route].Text = $"连接测试：在线 · 延迟 {clock.Elapsed.TotalMilliseconds:F0} ms";
                }
                if (routeSession is not null) await client.LogoutAsync(routeSession, budget.Token);
            }
            catch (OperationCanceledException)
            {
                if (batchGeneration == renderGeneration && health.TryGetValue(route, out var text)) text.Text = "连接测试：超时或取消";
            }
            catch (Exception)
            {
                if (batchGeneration == renderGeneration && health.TryGetValue(route, out var text)) text.Text = "连接测试：不可用，请检查地址、线路或账号";
            }
            finally
            {
                // Releasing in finally frees the slot even after a failed or cancelled probe; the
                // marks are refreshed after every probe unless the popup token was cancelled.
                limiter.Release();
                // A live route's line is mint, a failed one red.
                if (batchGeneration == renderGeneration && health.TryGetValue(route, out var shown)) shown.Foreground = (Brush)FindResource(delays.ContainsKey(route) ? "MintColor" : "DangerColor");
                if (!popupToken.IsCancellationRequested) refreshRows();
            }
        }
        // Does nothing while editing or while another switch runs; the switching flag and the
        // disabled button keep a second click from starting an overlapping switch.
        async Task applyRouteAsync(EmbyRoute route, Button button)
        {
            if (editing || switching) return;
            switching = true;
            button.IsEnabled = false;
            try
            {
                // The switch gets its own 25-second limit on top of popupToken.
                using var selectionStop = CancellationTokenSource.CreateLinkedTokenSource(popupToken);
                selectionStop.CancelAfter(TimeSpan.FromSeconds(25));
                await SwitchRouteAsync(route, selectionStop.Token);
                refreshRows();
                // Success is judged by comparing URLs without trailing slashes, so a URL ending in
                // / matches the same URL without it; a mismatch or a null session reports failure.
                notice.Text = route.Url.TrimEnd('/') == _session?.ServerUrl.TrimEnd('/')
                    ? $"已选择：{route.Name}" : "线路切换失败，请检查连接测试结果。";
            }
            finally { switching = false; button.IsEnabled = true; }
        }
        async Task testThroughputAsync()
        {
            throughputButton.IsEnabled = false;
            try
            {
                // The current route is matched by URL ignoring trailing slashes; if none matches,
                // results go to the notice line.
                EmbyRoute? current = routes.FirstOrDefault(route => route.Url.TrimEnd('/') == _session?.ServerUrl.TrimEnd('/'));
                // popupToken is cancelled once the dialog closes, ending the measurement.
                await MeasureRouteThroughputAsync(current is null ? notice : throughput[current], popupToken);
            }
            finally { throughputButton.IsEnabled = true; }
        }

        addresses.TextChanged += (_, _) => refreshAddEnabled();
        add.Click += async (_, _) =>
        {
            try
            {
                // Builds a new list from the name and the pasted addresses; any rejection throws
                // and is shown in the notice.
                IReadOnlyList<EmbyRoute> added = EmbyRouteEditor.Add(routes, name.Text, addresses.Text);
                // Rebuilds the rows for the new list; the test that follows fills in their health
                // lines.
                saveRoutes(added);
                name.Clear();
                addresses.Clear();
                notice.Text = "线路已保存，正在测试连接…";
                // add is disabled while testing, so this batch is not skipped and new routes are
                // measured right after saving.
                await testAllRoutesAsync();
            }
            catch (Exception exception)
            {
                notice.Text = "添加线路失败：" + exception.Message;
            }
        };
        test.Click += async (_, _) => await testAllRoutesAsync();
        throughputButton.Click += async (_, _) => await testThroughputAsync();
        // Reuses the main cloud-account handler with this button as sender.
        cloud.Click += (_, _) => EmbyCloud_Click(cloud, new RoutedEventArgs());

        // The platform word comes from OperatingSystem.IsMacOS at runtime.
        TextBlock info = new() { Text = "当前 ObviRel 账号共享这些线路；可添加 Tailscale IP 或新域名，也可删除备用线路。切换会重建播放会话。当前" + (OperatingSystem.IsMacOS() ? "macOS" : "Windows") + "播放会先复用Emby原画兼容链路，仍黑屏时也可在列表中切换播放引擎。速度与原始速度都会逐点YouTube测速，播放前后各测一次。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 12) };
        Grid grid = new();
        // Rows hold the info text, route list, notice (which takes the remaining height), name
        // box, hint, address box and footer; info stays in row 0 by default and takes the height
        // of its wrapped lines.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(240) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(88) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ScrollViewer lineScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = routeList };
        grid.Children.Add(info);
        Grid.SetRow(lineScroll, 1);
        grid.Children.Add(lineScroll);
        Grid.SetRow(notice, 2);
        grid.Children.Add(notice);
        Grid.SetRow(name, 3);
        grid.Children.Add(name);
        TextBlock hint = new() { Text = "ObviRel 是每条线路的账号标识；不同 ObviRel 账号不会共享这些线路。", FontSize = 11, Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.WordEllipsis };
        Grid.SetRow(hint, 4);
        grid.Children.Add(hint);
        Grid.SetRow(addresses, 5);
        grid.Children.Add(addresses);
        DockPanel footer = new() { Margin = new Thickness(0, 10, 0, 0) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        buttons.Children.Add(cloud);
        DockPanel.SetDock(buttons, Dock.Left);
        footer.Children.Add(buttons);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(add);
        actions.Children.Add(test);
        actions.Children.Add(throughputButton);
        actions.Children.Add(close);
        footer.Children.Add(actions);
        Grid.SetRow(footer, 6);
        grid.Children.Add(footer);

        // Owned by this view's window; the width grows on macOS.
        Window dialog = new()
        {
            Title = "Emby 晨星CloudFlare线路",
            Owner = Window.GetWindow(this),
            Width = OperatingSystem.IsMacOS() ? 640 : 520,
            Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = grid
        };
        dialog.Closed += cancelOnClosed;
        // Over the player (its speed test) the dialog sits above the player overlay, and the player
        // keeps its keys and controls to itself until the dialog closes.
        if (PlayerPanel.IsVisible && _playerOverlay is not null) dialog.Owner = _playerOverlay;
        close.Click += (_, _) => dialog.Close();
        // A connection test runs as soon as the dialog is shown.
        dialog.Loaded += async (_, _) =>
        {
            await testAllRoutesAsync();
            if (measureThroughput && !popupToken.IsCancellationRequested) await testThroughputAsync();
        };
        // Focusing any input or button re-activates the dialog window.
        name.GotFocus += (_, _) => dialog.Activate();
        addresses.GotFocus += (_, _) => dialog.Activate();
        cloud.GotFocus += (_, _) => dialog.Activate();
        add.GotFocus += (_, _) => dialog.Activate();
        test.GotFocus += (_, _) => dialog.Activate();
        throughputButton.GotFocus += (_, _) => dialog.Activate();

        // Saves a new route list, as an add or a copy makes it, and redraws the rows.
        void saveRoutes(IReadOnlyList<EmbyRoute> next)
        {
            // Falls back to a config built from the session when the field is null, and keeps
            // every other field of an existing config.
            EmbyCloudConfig updated = (_cloudConfig ?? new EmbyCloudConfig(1, session.ServerUrl, session.UserName, "", session.AccessToken, session.UserId, session.UserName, routes)) with { Routes = next };
            // Saved before the in-memory fields change, so a failed save leaves config, routes
            // and rows as they were.
            _cloudStore.Save(JsonSerializer.Serialize(updated));
            _cloudConfig = updated;
            routes = next.ToList();
            PopulateRoutes();
            renderRows();
            UpdateConnection();
        }

        // Copies a route (name plus " 副本", right after it), saves the list as an add does and
        // redraws the rows.
        void copyRoute(EmbyRoute route)
        {
            if (editing || switching) return;
            try
            {
                saveRoutes(EmbyRouteEditor.Copy(routes, route.Id));
                notice.Text = "已复制：" + route.Name;
            }
            catch (Exception exception) { notice.Text = "复制线路失败：" + exception.Message; }
        }
        async Task deleteAsync(EmbyRoute route)
        {
            // Ignored during another delete or a switch, and the last route can never be removed.
            if (editing || switching || routes.Count < 2) return;
            // Deleting takes two clicks: the first only asks for confirmation.
            if (confirmDelete.Add(route)) { deleteButtons[route].Content = "确认删除"; return; }
            editing = true;
            // The row list and the add and test buttons stay disabled until the finally block.
            routeList.IsEnabled = false;
            add.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                // Computed first but applied only after any needed switch succeeds.
                IReadOnlyList<EmbyRoute> remaining = EmbyRouteEditor.Remove(routes, route.Id);
                // Deleting the route in use first switches to the first remaining one.
                if (_session is { } activeSession && route.Url.TrimEnd('/') == activeSession.ServerUrl.TrimEnd('/'))
                {
                    notice.Text = "正在切换到剩余线路…";
                    await SwitchRouteAsync(remaining[0]);
                    // The switch outcome is checked through the session URL. If it did not move,
                    // the throw keeps both the saved list and the current route.
                    if (_session?.ServerUrl.TrimEnd('/') != remaining[0].Url.TrimEnd('/'))
                        throw new InvalidOperationException("剩余线路暂时无法连接，已保留当前线路，请先选择可用线路。");
                }
                EmbySession activePlayer = _session ?? session;
                // ServerUrl becomes the session's PrimaryServerUrl when present, otherwise its
                // current URL.
                EmbyCloudConfig updated = (_cloudConfig ?? new EmbyCloudConfig(1, activePlayer.ServerUrl, activePlayer.UserName, "", activePlayer.AccessToken, activePlayer.UserId, activePlayer.UserName, routes)) with { Routes = remaining, ServerUrl = activePlayer.PrimaryServerUrl ?? activePlayer.ServerUrl };
                _cloudStore.Save(JsonSerializer.Serialize(updated));
                _cloudConfig = updated;
                routes = remaining.ToList();
                // Removes only this route's row and dictionary entries without renderRows, so
                // other rows keep their test results and the generation stays the same.
                if (rows.Remove(route, out Border? row)) routeList.Children.Remove(row);
                titles.Remove(route);
                health.Remove(route);
                throughput.Remove(route);
                delays.Remove(route);
                deleteButtons.Remove(route);
                // Delete buttons disappear once one route is left.
                foreach (Button button in deleteButtons.Values) button.Visibility = routes.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                PopulateRoutes();
                refreshRows();
                UpdateConnection();
                notice.Text = "已删除：" + route.Name;
            }
            catch (Exception exception)
            {
                // Markers are refreshed because a switch may have happened before the failure.
                refreshRows();
                UpdateConnection();
                notice.Text = "删除线路失败：" + exception.Message;
            }
            finally
            {
                editing = false;
                routeList.IsEnabled = true;
                // The test button comes back only when no batch is running.
                test.IsEnabled = !testing;
                refreshAddEnabled();
            }
        }

        // Rows must exist before the Loaded test and refreshRows read the dictionaries.
        renderRows();
        // Blocks until the window closes; the token is then cancelled, the Closed handler removed,
        // and the token source disposed on return.
        _playerMenuOpen = true;
        try { dialog.ShowDialog(); }
        finally { _playerMenuOpen = false; }
        popupCancellation.Cancel();
        dialog.Closed -= cancelOnClosed;
    }
}
