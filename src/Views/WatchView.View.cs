/*
 * Builds the watch view's browse menus, sorts the home shelves, switches server routes, keeps the
 * search history, gathers file versions and episode queues, and shows the player's volume popup.
 * Each menu is rebuilt on every click through BrowseMenu and MenuAction. Choices are saved under
 * "watch.*" keys in LocalPreferences and take effect at once. A route switch tests the new session
 * before it stops reporting, swaps and saves the session, then resumes the playing item or reloads
 * the libraries. Playback versions and episode queues come from LoadVersionMetadataAsync
 * (WatchView.Versions.cs).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    public event Action<bool>? FullscreenRequested;

    /// <summary>
    /// In the light appearance the tone is always one fixed pale colour, whatever the image. In the
    /// dark appearance a null image gives a fixed dark colour, and any other image gives the colour
    /// PosterTone extracts from it.
    /// </summary>
    private void ApplyPosterTone(BitmapSource? image, bool detail = false)
    {
        var tone = AppAppearance.Light ? Color.FromRgb(233, 240, 245) : image is null ? Color.FromRgb(7, 17, 29) : PelleNor.Controls.PosterTone.Extract(image);
        if (TryFindResource("AppBackground") is SolidColorBrush background)
        {
            // The found brush may be frozen or shared, so Transition works on an unfrozen copy.
            // Storing that copy in this control's Resources overrides AppBackground for this view
            // only.
            var next = background.CloneCurrentValue();
            PelleNor.Controls.PosterTone.Transition(next, tone);
            Resources["AppBackground"] = next;
        }
        if (!detail) return;
        // The gradient runs top to bottom. It stays fully transparent down to 35% (dark) or 58%
        // (light), passes through a black or white scrim at 70% or 86%, and reaches the solid tone
        // at the bottom edge.
        DetailShade.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0, tone.R, tone.G, tone.B), 0),
            new(Color.FromArgb(0, tone.R, tone.G, tone.B), AppAppearance.Light ? .58 : .35),
            new(AppAppearance.Light ? Color.FromArgb(209, 255, 255, 255) : Color.FromArgb(166, 0, 0, 0), AppAppearance.Light ? .86 : .7),
            new(tone, 1)
        }, new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
    }
    private ContextMenu BrowseMenu(Button target)
    {
        // A context menu opens in its own popup tree, so passing this control's Resources lets it
        // resolve the local AppBackground override and styles. While the player is shown, the menu
        // is forced to the dark theme.
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom, Style = (Style)FindResource(typeof(ContextMenu)), Resources = Resources, MinWidth = 210 };
        if (PlayerSurfaceVisible) AppAppearance.InstallDark(menu);
        return menu;
    }
    private static void MenuAction(ContextMenu menu, string title, RoutedEventHandler action, bool selected = false)
    {
        // Only the selected entry is checkable, so the other entries never show a check mark. The
        // menu is rebuilt on each open, so toggling a check never outlasts the menu.
        var item = new MenuItem { Header = title, IsCheckable = selected, IsChecked = selected };
        item.Click += action;
        menu.Items.Add(item);
    }
    private void WatchMore_Click(object sender, RoutedEventArgs e)
    {
        var menu = BrowseMenu((Button)sender);
        MenuAction(menu, "刷新影视库", RefreshLibrary_Click);
        MenuAction(menu, "管理 Emby 云备份", EmbyCloud_Click);
        MenuAction(menu, "管理 Emby 外服", ExternalEmby_Click);
        // This entry is disabled during a home refresh, while playback is being prepared, or while
        // the player is visible, because clicking it resets browse state and reloads the
        // libraries. WPF flips IsChecked before Click fires, so the handler saves the new value. A
        // failed reload only sets the status text.
        var hybrid = new MenuItem { Header = "优先使用共享影视目录", IsCheckable = true, IsChecked = LocalPreferences.Read("watch.hybrid.enabled", true), IsEnabled = !_refreshingHome && !_preparingPlayback && !PlayerSurfaceVisible };
        hybrid.Click += async (_, _) => { LocalPreferences.Save("watch.hybrid.enabled", hybrid.IsChecked); ResetEmbyBrowseState(); try { await LoadLibrariesAsync(false); } catch { BrowserStatusText.Text = "目录读取失败，可重新刷新。"; } };
        menu.Items.Add(hybrid);
        menu.Items.Add(new Separator());
        MenuAction(menu, "播放本地文件", OpenLocal_Click);
        MenuAction(menu, "影视库首页", LibraryHome_Click);
        MenuAction(menu, "连接与账号设置", ToggleLogin_Click);
        menu.Items.Add(new Separator());
        string[] posterSizes = ["小", "中", "大"];
        for (int i = 0; i < 3; i++)
        { int size = i; MenuAction(menu, $"海报：{posterSizes[i]}", (_, _) => PosterSizePicker.SelectedIndex = size, PosterSizePicker.SelectedIndex == i); }
        menu.IsOpen = true;
    }
    private void HomeSort_Click(object sender, RoutedEventArgs e)
    {
        var menu = BrowseMenu((Button)sender);
        // While the grid or the search panel is visible, the choices drive WatchSortPicker and
        // include a fifth custom drag order. Otherwise only three choices exist, and they drive
        // _homeSort for the home shelves.
        bool browsing = LibraryGridPanel.IsVisible || SearchPanel.IsVisible;
        string[] options = browsing ? ["最近添加", "标题名称", "年份由新到旧", "年份由旧到新", "自定义顺序（拖动海报）"] : ["最近添加", "标题名称", "年份由新到旧"];
        for (int i = 0; i < options.Length; i++)
        {
            int value = i;
            MenuAction(menu, options[i], (_, _) => { if (browsing) { if (value == 4) SelectCustomSort(); else WatchSortPicker.SelectedIndex = value; } else { _homeSort = value; LocalPreferences.Save("watch.home-sort", value); SortHomeShelves(); } }, (browsing ? WatchSortPicker.SelectedIndex : _homeSort) == i);
        }
        // The reverse entry is hidden when the custom drag order is active in browse mode, because
        // that order is arranged by hand.
        if (!browsing || WatchSortPicker.SelectedIndex != 4)
            MenuAction(menu, "逆序", (_, _) => { if (browsing) { _mediaReverse = !_mediaReverse; LocalPreferences.Save("watch.media-reverse", _mediaReverse); ApplyBrowseFilters(); } else { _homeReverse = !_homeReverse; LocalPreferences.Save("watch.home-reverse", _homeReverse); SortHomeShelves(); } }, browsing ? _mediaReverse : _homeReverse);
        menu.IsOpen = true;
    }
    /// <summary>
    /// Re-orders every shelf in place with the saved home sort. The default case compares
    /// DateCreated as plain ordinal strings, so it yields newest first only when those strings
    /// share one sortable format.
    /// </summary>
    private void SortHomeShelves()
    {
        foreach (var shelf in _shelves)
        {
            var sorted = shelf.Items.AsEnumerable();
            sorted = _homeSort switch
            {
                1 => sorted.OrderBy(item => item.DisplayTitle, StringComparer.CurrentCultureIgnoreCase),
                2 => sorted.OrderByDescending(item => item.Year),
                3 => sorted.OrderBy(item => item.Year),
                _ => sorted.OrderByDescending(item => item.DateCreated, StringComparer.Ordinal)
            };
            // Reversing is applied after ordering. For example, years 2019, 2021, 2020 under sort
            // 2 become 2021, 2020, 2019, and reversed they become 2019, 2020, 2021.
            sorted = _homeReverse ? sorted.Reverse() : sorted;
            // The query is lazy and reads shelf.Items itself, so it must be copied to an array
            // before Clear. Otherwise the rebuilt shelf would come out empty.
            var items = sorted.ToArray();
            shelf.Items.Clear();
            foreach (var item in items) shelf.Items.Add(item);
        }
    }
    private void ConnectionRoutes_Click(object sender, RoutedEventArgs e)
    {
        // With no session there are no routes to show, so the click opens the login and account
        // settings instead.
        if (_session is null)
        {
            LoginCard.Visibility = Visibility.Visible;
            return;
        }
        ShowRoutesPopup(false);
    }
    /// <summary>
    /// The cloud routes are used only when external Emby is not active and the list is non-empty.
    /// Otherwise there is one route, "current", named after the session host. The list is empty
    /// when there is no session.
    /// </summary>
    private IReadOnlyList<EmbyRoute> AvailableRoutes => !ExternalEmbyActive && _cloudConfig?.Routes is { Count: > 0 } routes
        ? routes
        : _session is null ? [] : [new EmbyRoute("current", new Uri(_session.ServerUrl).Host, _session.ServerUrl)];
    private void AddRouteEntries(ContextMenu menu)
    {
        foreach (var route in AvailableRoutes)
            MenuAction(menu, route.Name, async (_, _) => await SwitchRouteAsync(route), route.Url.TrimEnd('/') == _session?.ServerUrl.TrimEnd('/'));
        menu.Items.Add(new Separator());
        if (ExternalEmbyActive)
            MenuAction(menu, "管理此外服线路", (_, _) => ShowExternalRoutes());
        else
            MenuAction(menu, "管理线路与账号", (_, _) => { LoginCard.Visibility = Visibility.Visible; BrowserPanel.Visibility = Visibility.Visible; });
    }
    private async Task SwitchRouteAsync(EmbyRoute route, CancellationToken token = default)
    {
        // Does nothing for external Emby, with no session, or when the route already matches the
        // current server URL. token limits the test of the new route.
        if (ExternalEmbyActive || _session is null || route.Url.TrimEnd('/') == _session.ServerUrl.TrimEnd('/')) return;
        var old = _session;
        try
        {
            // PrimaryServerUrl keeps the first known server: the old value, else the cloud config
            // URL, else the old ServerUrl.
            var candidate = old with { ServerUrl = route.Url, PrimaryServerUrl = old.PrimaryServerUrl ?? _cloudConfig?.ServerUrl ?? old.ServerUrl };
            // This call tests the new route. If it throws, the catch runs before anything is
            // stopped or replaced, so the old session stays in use.
            await _emby.GetLibrariesAsync(candidate, token);
            // The playing item and its position are read before StopEmbyReportAsync, so playback
            // can resume at the same second on the new route.
            var item = PlayerPanel.IsVisible ? _playingEmbyItem : null;
            double position = _videoHost.IsReady ? _videoHost.ReadSnapshot().Time : 0;
            await StopEmbyReportAsync();
            _session = candidate;
            // The switched session is saved to the Windows credential store as JSON, so later
            // sessions start on the new route.
            new WindowsCredentialStore("PelleNor/EmbySession").Save(JsonSerializer.Serialize(candidate));
            UpdateConnection();
            if (item is not null) await PlayEmbyItemAsync(item with { ResumeSeconds = position });
            else await LoadLibrariesAsync(false);
        }
        catch (Exception ex) { BrowserStatusText.Text = "切换线路失败：" + ex.Message; PlaybackStatusText.Text = BrowserStatusText.Text; }
    }
    private void SaveRecentSearch(string term)
    {
        // An empty term is ignored. The new term goes first, and a case-insensitive Distinct keeps
        // the first copy, so searching an old term moves it to the front. For example, "abc" then
        // ["x","ABC"] gives ["abc","x"]. At most 12 terms are kept.
        if (term.Length == 0) return;
        var terms = new[] { term }.Concat(LocalPreferences.Read("watch.recent-searches", Array.Empty<string>())).Distinct(StringComparer.CurrentCultureIgnoreCase).Take(12).ToArray();
        LocalPreferences.Save("watch.recent-searches", terms);
        UpdateSearchHistory();
    }
    private void UpdateSearchHistory()
    {
        SearchHistoryPanel.Children.Clear();
        foreach (var term in LocalPreferences.Read("watch.recent-searches", Array.Empty<string>()))
        {
            var button = new Button { Content = term, Style = (Style)FindResource("FlatButton"), Margin = new Thickness(0, 0, 6, 0) };
            // Each button captures its own term, fills the search box with it and runs the search
            // again.
            button.Click += async (_, _) => { SearchBox.Text = term; await SearchAsync(); };
            SearchHistoryPanel.Children.Add(button);
        }
    }
    private void ClearSearchHistory_Click(object sender, RoutedEventArgs e)
    {
        LocalPreferences.Save("watch.recent-searches", Array.Empty<string>());
        UpdateSearchHistory();
    }
    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // unchecked lets _searchGeneration wrap on overflow instead of throwing under checked
        // arithmetic. Afterwards the view shows the first shelf's items, or nothing if there are
        // no shelves.
        CancelSearchRequest(); SearchBox.Clear(); _submittedSearch = ""; _filterGeneration++; unchecked { _searchGeneration++; }
        ShowItems(_shelves.FirstOrDefault()?.Items ?? []);
        LibraryTitleText.Text = "最近更新";
    }
    private void RenderVersionButtons(IReadOnlyList<EmbyItem> versions)
    {
        // The active key comes from the version whose Id matches the open detail item. Choosing a
        // version reopens the detail page with the full version list attached.
        RenderResources(versions, PelleNor.Models.EmbyResourceIdentity.Key, versions.FirstOrDefault(i => i.Id == _detailItem?.Id) is { } active ? PelleNor.Models.EmbyResourceIdentity.Key(active) : "", item => ShowDetailAsync(item with { RelatedVersions = versions }));
    }
    private async Task<EmbyItem> ResolvePlaybackVersionsAsync(EmbySession session, EmbyItem item)
    {
        // The item is repaired before loading, so the catch below returns the repaired item rather
        // than the raw one.
        item = RepairHistory(item);
        try
        {
            var loaded = await LoadVersionMetadataAsync(session, item);
            var versions = loaded.Versions;
            // The loaded copy with the same Id is preferred, falling back to the item passed in.
            // ResumeSeconds is then carried over from the item passed in.
            var current = versions.FirstOrDefault(v => v.Id == item.Id) ?? item;
            // Only episodes replace _embyQueue, built from every grouped episode in the season
            // around the current one.
            if (current.Type == "Episode") _embyQueue = PelleNor.Models.EmbyCatalog.PlaybackQueue(loaded.Groups.Values.SelectMany(e => e), current);
            return current with { RelatedVersions = versions, ResumeSeconds = item.ResumeSeconds,
                UnavailableVersionLabels = item.Type == "Episode" ? PelleNor.Models.EmbyVersions.MatchEpisode(item, loaded.Groups.Values).UnavailableVersionLabels : item.UnavailableVersionLabels };
        }
        catch { return item; }
    }
    private static EmbyItem AttachEpisodeVersions(EmbyItem item, IEnumerable<IReadOnlyList<EmbyItem>> groups) => PelleNor.Models.EmbyVersions.MatchEpisode(item, groups);
    /// <summary>
    /// Unlike ResolvePlaybackVersionsAsync, this lets load failures propagate to the caller.
    /// </summary>
    private async Task<IReadOnlyList<EmbyItem>> LoadVersionEpisodeQueueAsync(EmbySession session, EmbyItem item)
        => PelleNor.Models.EmbyCatalog.PlaybackQueue(( await LoadVersionMetadataAsync(session, item)).Groups.Values.SelectMany(e => e), item);
    private void ShowPlayerFeedback(string message)
    {
        _playerFeedback.Child = new TextBlock { Text = message, FontSize = 18, Foreground = Brushes.White };
        _playerFeedback.Visibility = Visibility.Visible;
        // The feedback is marked to expire 1200 ms from now on the monotonic tick counter.
        _feedbackExpires = Environment.TickCount64 + 1200;
    }

    private void VolumePopup_Click(object sender, RoutedEventArgs e)
    {
        if (!_videoHost.IsReady) return;
        // In bitstream passthrough the volume can't be changed here, so the click only shows a
        // message and opens no popup.
        if (_videoHost.IsBitstream) { ShowPlayerFeedback("源码直通：请在功放上调节音量"); return; }
        // A second click on the button closes the open popup, so the button toggles it. Opening
        // first closes any other open player menu.
        if (_volumePopup?.IsOpen == true) { _volumePopup.IsOpen = false; return; }
        _activePlayerMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var snapshot = _videoHost.ReadSnapshot();
        var slider = new Slider { Minimum = 0, Maximum = 130, Value = snapshot.Volume, Width = 180, IsMoveToPointEnabled = true, Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Controls.VolumeTrack.Apply(slider);
        AutomationProperties.SetName(slider, "音量百分比");
        var percent = new TextBlock { Text = $"{snapshot.Volume:0}%", Width = 42, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        // Slider moves are written into VolumeSlider rather than sent to the player directly. The
        // range tops out at 130%.
        slider.ValueChanged += (_, args) => { VolumeSlider.Value = args.NewValue; percent.Text = $"{args.NewValue:0}%"; };
        var mute = new Button { Content = snapshot.Muted ? "取消静音" : "静音", Style = (Style)FindResource("PlayerTool") };
        // Mute reads the live state on each click instead of the snapshot, so it stays correct
        // after changes made elsewhere.
        mute.Click += async (_, _) => { bool next = !_videoHost.ReadSnapshot().Muted; await _videoHost.SetMuteAsync(next); mute.Content = next ? "取消静音" : "静音"; };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(mute); panel.Children.Add(slider); panel.Children.Add(percent);
        _volumePopup = new Popup { PlacementTarget = VolumeButton, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true, Child = new Border { Child = panel, Background = new SolidColorBrush(Color.FromRgb(12, 25, 36)), BorderBrush = new SolidColorBrush(Color.FromRgb(57, 91, 105)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(12) } };
        // _playerMenuOpen mirrors whether the popup is open. StaysOpen is false, so a click
        // outside closes it and clears the flag.
        _volumePopup.Opened += (_, _) => _playerMenuOpen = true;
        _volumePopup.Closed += (_, _) => _playerMenuOpen = false;
        _volumePopup.IsOpen = true;
    }
}
