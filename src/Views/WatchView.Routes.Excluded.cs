/*
 * Left out of the build (src/PelleNor.csproj "Excluded", README): the first-commit route dialog of
 * WatchView.SilverDrops.cs (ShowRoutesPopup) and the per-route sign-in and health record of
 * WatchView.RouteDialog.cs's batch test. They call members no piece holds: RouteConnectivity,
 * SelectRouteAsync, AdvanceAsync, RunSerialAsync, EmbyService.CopyRouteAsync / DeleteRouteAsync,
 * AddRouteAsync, EnsureMediaRelayAsync, RelayThroughputAsync, EmbyRoute's Discriminator / Disabled
 * / AddressWithoutScheme, EmbySession.Route / Active, FindAncestor, and EmbyClient, DeviceProfile,
 * EmbyHealth, EmbyRouteHealth, EmbyCloud. The built dialog, ShowRoutesPopup in WatchView.RouteDialog.cs,
 * carries their behaviour: the probe (10 s budget, "正在测试…", "超时或取消", "推荐") and the guarded
 * 25-second switch with feedback (its local functions probeRouteAsync / applyRouteAsync); copy a route
 * (EmbyRouteEditor.Copy, " 副本"); the two-click delete ("确认删除", reset on leaving the row);
 * the relay speed test (MeasureRouteThroughputAsync over MediaRelay.MeasureSpeedAsync, 32 MiB or
 * 10 s), the dialog over the player sitting above its overlay with _playerMenuOpen set; the cloud
 * and speed-test notes as tooltips; the per-route sign-in on a client of its own (an EmbyService,
 * the cloud account, signed out through LogoutAsync) with a mint or red health line. Only here
 * stay: the copy's discriminator (EmbyRoute has none; a copy has its own Id), the health record
 * written into the route list (EmbyRouteHealth: EmbyRoute and the saved cloud config carry no
 * health and nothing reads it), CheckHealthAsync's server name and port text, the sign-in with an
 * empty password (AuthenticateAsync refuses one; the built one uses the cloud account's), and a
 * delete refused for the current route (the built one switches away first). The two WatchView.RouteDialog
 * fragments at the end keep their lines as they stood inside that dialog, whose locals (routes,
 * health, delays, renderGeneration) they use.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    private void ShowRoutesPopup(bool measureThroughput = false)
    {
        if (ExternalEmbyActive) { ShowExternalRoutes(); return; }
        if (_session is null) { LoginCard.Visibility = Visibility.Visible; return; }
        var session = _session;
        // routes is a list copied when the dialog opens and again on every RenderRoutes, so an
        // add, copy or delete shows; RenderRoutes and the test loop iterate this copy.
        var routes = AvailableRoutes.ToList();
        // The token source is cancelled when the dialog closes early and disposed by the outer
        // finally once ShowDialog returns.
        var cancellation = new CancellationTokenSource();
        try { var complete = false; var popupToken = cancellation.Token;
        var content = new StackPanel { Margin = new Thickness(18) };
        Window dialog; TextBlock notice; StackPanel routeList; Button cloud; Button test = null!;
        Dictionary<EmbyRoute, TextBlock> titles; Dictionary<EmbyRoute, TextBlock> health; Dictionary<EmbyRoute, TextBlock> speed;
        Dictionary<EmbyRoute, double> delays; Dictionary<EmbyRoute, Border> rows; Dictionary<EmbyRoute, Button> deleteButtons;
        bool editing = false; bool switching = false; int renderGeneration = 0;
        // The owner is the player overlay when the player panel is visible, so the dialog sits
        // above the player. Sharing Resources lets FindResource styles resolve inside the dialog.
        dialog = new Window { Owner = PlayerPanel.IsVisible ? _playerOverlay ?? Window.GetWindow(this) : Window.GetWindow(this), Title = "播放线路", Width = 520, Height = 760, MinWidth = 400, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("AppBackground"), Foreground = (Brush)FindResource("PrimaryText"), Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Resources = Resources };
        // Closed fires before ShowDialog returns and sets complete, so closing the dialog cancels
        // popupToken and every operation still using it.
        dialog.Closed += (_, _) => { if (!complete) cancellation.Cancel(); };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var done = new Button { Content = "完成", Style = (Style)FindResource("FlatButton") }; done.Click += (_, _) => dialog.Close(); DockPanel.SetDock(done, Dock.Right); header.Children.Add(done);
        header.Children.Add(new TextBlock { Text = "播放线路", FontSize = 24, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(header);
        cloud = new Button { Content = "云端恢复与备份", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        cloud.Click += (_, _) => MessageBox.Show(dialog, "PortalService async-task 后端提供完整同步；客户端会校验 format 1、UTF-8、线路数量与域名，并用 If-Match 与 409 防浅并发。", "线路云同步与备份", MessageBoxButton.OK, MessageBoxImage.Information);
        content.Children.Add(cloud);
        content.Children.Add(new TextBlock { Text = "连接测试显示各线路状态与延迟；延迟最低的在线线路标为推荐。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 16) });
        titles = new(); health = new(); speed = new(); delays = new(); rows = new(); deleteButtons = new();
        notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
        routeList = new StackPanel(); content.Children.Add(routeList);
        var editor = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        var name = new TextBox { Margin = new Thickness(0, 0, 0, 8), ToolTip = "单条线路可自定义名称；批量添加使用域名命名" };
        System.Windows.Automation.AutomationProperties.SetName(name, "线路名称");
        editor.Children.Add(new TextBlock { Text = "线路名称", Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 6) });
        editor.Children.Add(name);
        editor.Children.Add(new TextBlock { Text = "域名地址；每行一条，支持批量粘贴", Foreground = (Brush)FindResource("MutedText"), Margin = new Thickness(0, 4, 0, 6) });
        var addresses = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        System.Windows.Automation.AutomationProperties.SetName(addresses, "线路域名地址");
        editor.Children.Add(addresses);
        var add = new Button { Content = "添加线路", Style = (Style)FindResource("PrimaryButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), IsEnabled = false };
        editor.Children.Add(add);
        content.Children.Add(editor);
        bool testing = false;
        addresses.TextChanged += (_, _) => UpdateRouteActions();
        var toolRow = new WrapPanel(); test = new Button { Content = "测试线路", Margin = new Thickness(0, 0, 8, 0) };
        var throughput = new Button { Content = "测速当前播放线路", Margin = new Thickness(0, 0, 8, 0), IsEnabled = !_isLocalPlayback && _mediaRelay is not null && PlayerPanel.IsVisible };
        var close = new Button { Content = "完成" }; close.Click += (_, _) => dialog.Close();
        toolRow.Children.Add(test); toolRow.Children.Add(throughput); toolRow.Children.Add(close); content.Children.Add(toolRow);
        content.Children.Add(notice);
        content.Children.Add(new TextBlock { Text = "下载测速最多读取 32 MiB 或持续 10 秒，测速与播放共用带宽。", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = (Brush)FindResource("MutedText") });
        // Central gating for the dialog's controls. Editing, switching or testing disables add and
        // cloud. Testing does not block the address box. Local playback disables every route
        // change.
        void UpdateRouteActions() { var hasAddress = !string.IsNullOrWhiteSpace(addresses.Text); var allowed = !editing && !switching && !testing && !_isLocalPlayback; add.IsEnabled = allowed && hasAddress; addresses.IsEnabled = !editing && !switching && !_isLocalPlayback; test.IsEnabled = !testing && !switching && !_isLocalPlayback; cloud.IsEnabled = allowed; }
        void RenderRoutes()
        {
            routes = AvailableRoutes.ToList();
            // Only when the row count still matches routes, this captures each row's shown name,
            // detail, health, selection and delete state by index, so the rebuilt rows can keep
            // them.
            var preserved = ExternalEmbyActive && routeList.Children.Count == routes.Count ? routes.Select(route => (Route: route, Name: (titles[route].Inlines.FirstInline as Run)?.Text ?? route.Name, Detail: titles[route].Inlines.Skip(1).OfType<Run>().FirstOrDefault()?.Text ?? route.AddressWithoutScheme, Health: health[route].Text, Selected: rows[route].BorderBrush == (Brush)FindResource("Accent"), Enabled: deleteButtons[route].IsEnabled)).ToArray() : null;
            // All per-route maps are rebuilt together with the rows, so every handler below looks
            // up controls from the current render.
            // The last test's delays stay, so the recommendation below survives a re-render.
            routeList.Children.Clear(); titles.Clear(); health.Clear(); speed.Clear(); rows.Clear(); deleteButtons.Clear();
            for (var index = 0; index < routes.Count; index++)
            {
                var route = routes[index];
                // The recommended route is the one with the lowest non-negative delay among
                // AvailableRoutes. Negative delays mark failed or disabled routes.
                var best = AvailableRoutes.Where(r => delays.TryGetValue(r, out var value) && value >= 0).MinBy(r => delays[r]) == route;
                var row = new Border { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(10), Cursor = Cursors.Hand, CornerRadius = new CornerRadius(8), Background = (Brush)FindResource("SurfaceAlt"), BorderBrush = route == _session?.Route ? (Brush)FindResource("Accent") : (Brush)FindResource("Divider"), BorderThickness = new Thickness(route == _session?.Route ? 1 : 0.5) };
                if (preserved is { } saved)
                {
                    var visual = saved[index];
                    row.BorderBrush = visual.Selected ? (Brush)FindResource("Accent") : (Brush)FindResource("Divider");
                    row.BorderThickness = new Thickness(visual.Selected ? 1 : 0.5);
                }
                var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The radio only shows which route is current; selection happens through the row's
                // mouse handlers.
                var radio = new RadioButton { IsChecked = route == _session?.Route, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
                var stack = new StackPanel();
                var title = new TextBlock(); if (preserved is { } titleSource) { title.Text = titleSource[index].Name; title.Inlines.Add(new Run("  " + titleSource[index].Detail) { FontSize = 11, Foreground = (Brush)FindResource("MutedText") }); } else { title.Text = route.Name; title.Inlines.Add(new Run("  " + route.AddressWithoutScheme) { FontSize = 11, Foreground = (Brush)FindResource("MutedText") }); }
                if (best) title.Inlines.Add(new Run("  推荐") { Foreground = (Brush)FindResource("Accent"), FontSize = 11 });
                stack.Children.Add(title);
                var healthText = new TextBlock { Text = preserved?[index].Health ?? "未测试", FontSize = 11, Foreground = (Brush)FindResource("MutedText") }; stack.Children.Add(healthText); titles[route] = title; health[route] = healthText;
                var speedText = new TextBlock { FontSize = 11, Foreground = (Brush)FindResource("MutedText") }; stack.Children.Add(speedText); speed[route] = speedText;
                Grid.SetColumn(radio, 0); Grid.SetColumn(stack, 1);
                var copy = new Button { Content = "复制", Style = (Style)FindResource("FlatButton"), Margin = new Thickness(0, 0, 4, 0), Tag = route, ToolTip = $"复制 {route.Name}", IsEnabled = !switching }; Grid.SetColumn(copy, 2);
                var deleting = false;
                bool confirmDelete = false;
                // Delete is enabled only with more than one route, never for the current route,
                // and not while switching, during local playback, or when the preserved state had
                // it off.
                var delete = new Button { Content = "删除", Style = (Style)FindResource("FlatButton"), Tag = route, ToolTip = $"删除 {route.Name}", IsEnabled = routes.Count > 1 && route != _session?.Route && !switching && !_isLocalPlayback && preserved?[index].Enabled != false }; Grid.SetColumn(delete, 3);
                deleteButtons[route] = delete;
                grid.Children.Add(radio); grid.Children.Add(stack); grid.Children.Add(copy); grid.Children.Add(delete); row.Child = grid; routeList.Children.Add(row); rows[route] = row;
                var pointerDown = false;
                // Presses inside a button or text box are ignored, so copy and delete clicks never
                // select the row. Capturing the mouse makes MouseUp arrive here even if the
                // pointer is released elsewhere.
                row.MouseDown += (_, e) => {
                    if (switching || e.OriginalSource is Visual source && (FindAncestor<Button>(source) is not null || FindAncestor<TextBox>(source) is not null))
                        return;
                    pointerDown = true;
                    row.CaptureMouse();
                    e.Handled = true;
                };
                row.MouseUp += async (_, e) => {
                    if (!pointerDown)
                        return;
                    pointerDown = false;
                    row.ReleaseMouseCapture();
                    // The IsMouseOver check means a press that drags off the row and is released
                    // outside selects nothing.
                    if (switching || !row.IsMouseOver)
                        return;
                    // switching blocks further selections and tests. Bumping renderGeneration
                    // makes a running test stop writing health text into these rows.
                    switching = true;
                    renderGeneration++;
                    UpdateRouteActions();
                    // Selection gets its own 25-second limit on top of popupToken, and the lambda
                    // checks it before starting.
                    using var selectionStop = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                    await AdvanceAsync(async token => { selectionStop.Token.ThrowIfCancellationRequested(); await SelectRouteAsync(session, route, token, selectionStop.Token); }, popupToken);
                    // If the dialog was closed meanwhile, flags and rows are left alone.
                    if (popupToken.IsCancellationRequested)
                        return;
                    switching = false;
                    UpdateRouteActions();
                    if (dialog.IsVisible) RenderRoutes();
                };
                // If a route named as this route's copy (name plus " 副本") already exists, the new
                // discriminator is the largest non-null one, the source's included, plus one;
                // otherwise it reuses the source's. Example: discriminators 1 and 3 with an
                // existing copy give 4.
                copy.Click += async (_, e) => { e.Handled = true; await AdvanceAsync(async token => { await _emby.CopyRouteAsync(session, (EmbyRoute)copy.Tag!, routes.Any(existing => existing.Name == ((EmbyRoute)copy.Tag!).Name + " 副本") ? routes.Select(item => item.Discriminator).Prepend(((EmbyRoute)copy.Tag!).Discriminator).Where(item => item is not null).Max()! + 1 : ((EmbyRoute)copy.Tag!).Discriminator, token); }, popupToken); if (dialog.IsVisible) RenderRoutes(); };
                // Delete takes two clicks: the first only switches the caption to confirm. The
                // deleting flag stops MouseLeave from clearing the speed and notice text once
                // removal has begun.
                delete.Click += async (_, e) => { if (!confirmDelete) { confirmDelete = true; delete.Content = "确认删除"; return; } e.Handled = true; deleting = true; var target = (EmbyRoute)delete.Tag!; await AdvanceAsync(async token => { await _emby.DeleteRouteAsync(session, target, token); }, popupToken); if (popupToken.IsCancellationRequested) return; if (dialog.IsVisible) RenderRoutes(); };
                // Leaving the row resets an unconfirmed delete, and ends a press that wandered off
                // without selecting anything.
                row.MouseLeave += (_, _) => { if (routes.Count > 1 && route != _session?.Route && !switching && !_isLocalPlayback) { confirmDelete = false; delete.Content = "删除"; } if (pointerDown) { pointerDown = false; row.ReleaseMouseCapture(); return; } if (deleting) return; speed[route].Text = ""; notice.Text = "连接：未测试  |  速度：未测试"; };
            }
        }
        // The address box is cleared once AdvanceAsync returns, and the rows are then rebuilt.
        add.Click += async (_, _) => { await AdvanceAsync(async token => await AddRouteAsync(session, name.Text, addresses.Text, token), popupToken); addresses.Text = string.Empty; if (dialog.IsVisible) RenderRoutes(); };
        UpdateRouteActions();
        test.Click += async (_, _) =>
        {
            if (testing) return;
            // The generation captured here goes stale when a selection or another test bumps it.
            // Later probe results then update delays but no longer touch the row text.
            testing = true; UpdateRouteActions(); renderGeneration++;
            var generation = renderGeneration;
            notice.Text = "正在连接测试…";
            try
            {
                foreach (var route in routes)
                {
                    // Disabled routes are not probed. Their delay of -1 keeps them out of the
                    // recommendation.
                    if (route.Disabled) { delays[route] = -1; if (health.TryGetValue(route, out var disabledText)) disabledText.Text = "已禁用的线路，无需测试"; continue; }
                    // Each probe is linked to popupToken and capped at 10 s. Closing the dialog
                    // ends the whole loop through the OperationCanceledException caught below.
                    using var routeCancellation = CancellationTokenSource.CreateLinkedTokenSource(popupToken);
                    routeCancellation.CancelAfter(10000);
                    var outcome = await RouteConnectivity.ProbeAsync(route, session.Active.AccessToken, routeCancellation.Token);
                    delays[route] = outcome.Delay ?? -1;
                    if (generation != renderGeneration || switching || !health.TryGetValue(route, out var healthText)) continue;
                    // The current route shows a playback status instead of the probe result.
                    healthText.Text = route == _session?.Route ? _isLocalPlayback ? "当前线路" : "当前线路 · 播放验证中" : outcome.DisplayText;
                }
            }
            catch (OperationCanceledException) { }
            finally { testing = false; UpdateRouteActions(); }
        };
        // The label belongs to the current session's route, falling back to the session captured
        // when the dialog opened. The button is re-enabled only if the dialog is still open.
        throughput.Click += async (_, _) => { throughput.IsEnabled = false; speed[(_session ?? session).Route].Text = "1.0 秒测试中"; await RunSerialAsync(async token => { await EnsureMediaRelayAsync(popupToken); await RelayThroughputAsync(); }, popupToken); if (!popupToken.IsCancellationRequested) throughput.IsEnabled = true; };
        // Rows are built once the dialog has loaded; with measureThroughput the throughput click
        // is raised right after.
        dialog.Loaded += (_, _) => { RenderRoutes(); if (measureThroughput) throughput.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
        // _playerMenuOpen stays true for the dialog's lifetime, and the finally block restores it
        // even if ShowDialog throws.
        _playerMenuOpen = true;
        try { dialog.ShowDialog(); } finally { complete = true; _playerMenuOpen = false; }
        } finally { cancellation.Dispose(); }
    }


    /// <summary>
    /// The batch test's per-route body in WatchView.RouteDialog.cs's dialog: a separate client signs in
    /// on the route, checks its health and records the result in the route list.
    /// </summary>
    private async Task MeasureRouteHealthAsync(EmbySession session, EmbyRoute route, string url, SemaphoreSlim limiter, int batchGeneration)
    {
                    await limiter.WaitAsync();
                    try
                    {
                        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12));
                        // A separate client per route leaves the live session untouched.
                        EmbyClient client = new(url, new DeviceProfile());
                        _ = await client.AuthenticateAsync(session.UserName, "", timeout.Token);
                        EmbyHealth result = await client.CheckHealthAsync(timeout.Token);
                        // Rows were rebuilt while this route was measured, so its text block is
                        // detached; the client logs out and the result is discarded.
                        if (batchGeneration != renderGeneration)
                        {
                            await client.LogoutAsync();
                            return;
                        }
                        // Stores the health result in the route list, stamped with local time.
                        routes = EmbyRouteHealth.Apply(routes, EmbyRouteHealth.FromHealth(route, result, DateTime.Now));
                        health[route].Text = "连接测试：" + (result.Passed ? result.ServerName + "，监听" + result.ListeningPort : result.Diagnostic);
                        health[route].Foreground = (Brush)FindResource(result.Passed ? "MintColor" : "DangerColor");
                        // Only passing routes take part in the recommendation.
                        if (result.Passed) delays[route] = result.Delay;
                        await client.LogoutAsync();
                    }
                    catch (Exception exception)
                    {
                        // A failure is stored with EmbyCloud.MaximumLatencyMilliseconds as latency
                        // and the exception message, even when the rows were rebuilt; only the UI
                        // update is skipped then.
                        routes = EmbyRouteHealth.Apply(routes, new EmbyRouteHealthResult(EmbyRouteHealth.Key(route.Url), EmbyRouteHealth.Failed, "", 0, EmbyCloud.MaximumLatencyMilliseconds, DateTime.Now, exception.Message, false));
                        if (batchGeneration != renderGeneration) return;
                        health[route].Text = "连接测试：" + exception.Message;
                        health[route].Foreground = (Brush)FindResource("DangerColor");
                    }
                    finally { limiter.Release(); }
    }

    /// <summary>
    /// The row click of WatchView.RouteDialog.cs's dialog before the guarded switch: it switches with
    /// no guard, feedback or refresh.
    /// </summary>
    private void AttachRouteSwitch(Button button, EmbyRoute route)
    {
                // Clicking the row body switches to that route.
                button.Click += async (_, _) => await SwitchRouteAsync(route);
    }
}
