/*
 * Runs the resource browser: it pages through the site's torrent list by search text and category,
 * shows posters as list thumbnails, hover previews and detail dialogs, and saves torrent files or
 * pushes them to configured downloaders. All site calls go through one SiteResourceService created
 * in OnLoaded. Every user-triggered load passes through RunAsync, which allows one operation at a
 * time and disables the site panel meanwhile. Details, decoded posters and in-flight poster loads
 * are cached per torrent id in dictionaries shared by the list, the hover popup and the detail
 * dialog. One cancellation source, cancelled when the application shuts down, ends every pending
 * request.
 */
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PelleNor.Views;

public partial class ResourcesView : UserControl
{
    /// <summary>
    /// Replaced with a new collection on every page load, so the grouped collection view must be
    /// rebuilt each time (see ApplyGrouping).
    /// </summary>
    private ObservableCollection<SiteTorrent> _items = [];
    /// <summary>
    /// Detail results keyed by torrent id, filled by DetailClick and ResolvePosterAsync and reused
    /// by the hover preview; emptied only by ClearCache.
    /// </summary>
    private readonly Dictionary<long, SiteDetail> _details = [];
    /// <summary>
    /// In-flight thumbnail loads keyed by torrent id, so several poster frames for the same torrent
    /// share one request instead of starting duplicates.
    /// </summary>
    private readonly Dictionary<long, Task<BitmapSource?>> _posterTasks = [];
    private readonly Dictionary<long, BitmapSource> _posterImages = [];
    /// <summary>
    /// Caps concurrent thumbnail resolutions at three; a full page of rows queues its detail and
    /// poster fetches behind it.
    /// </summary>
    private readonly SemaphoreSlim _posterGate = new(3, 3);
    private readonly SitePosterCache _posterCache = new();
    private Popup? _posterHover;
    /// <summary>
    /// Bumped on every hover start and every close; an async preview that finishes after the number
    /// has moved on is discarded rather than shown.
    /// </summary>
    private int _posterHoverGeneration;
    private bool _selectionMode;
    private bool _resourceAvailable;
    private SiteResourceService? _site;
    /// <summary>
    /// _page is the page being requested and _displayedPage the one on screen; RunAsync restores
    /// _page from _displayedPage when a load fails.
    /// </summary>
    private int _page = 1, _displayedPage = 1;
    /// <summary>
    /// _settingCategory is raised while LoadPageAsync swaps the category list, so CategoryChanged
    /// does not start a nested search.
    /// </summary>
    private bool _next, _busy, _settingCategory;
    private readonly CancellationTokenSource _lifetime = new();
    public ResourcesView()
    {
        InitializeComponent();
        // Closes the preview popup when the view leaves the tree or is hidden, since a Popup would
        // otherwise stay open over other content.
        Unloaded += (_, _) => ClosePosterHover();
        IsVisibleChanged += (_, _) => { if (!IsVisible) ClosePosterHover(); };
        // Hides the site/downloader tab strip while the downloaders view shows one of its nested
        // pages, and restores it when that view returns to its root.
        Downloaders.NavigationChanged += nested => ResourceTabs.Visibility = nested ? Visibility.Collapsed : Visibility.Visible;
    }
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs once per instance, and only after a MainViewModel is the DataContext; later Loaded
        // events find _site already set and return.
        if (_site is not null || DataContext is not MainViewModel model) return;
        GroupEpisodes.IsChecked = LocalPreferences.Read("resources.groupEpisodes", false);
        _site = new SiteResourceService(model.Portal, new WindowsCredentialStore("PelleNor/SiteCookie"), null);
        // Seeds the list with the id 0 "all" entry so SelectedValue is 0 before any page has
        // delivered real categories.
        Category.ItemsSource = new[] { new SiteCategory(0, "全部分类") };
        Category.SelectedIndex = 0;
        Status.Text = _site.HasCookie ? "站点 Cookie 已保存在 Windows 凭据管理器" : "导入站点 Cookie，或从社区云端恢复";
        // Cancelling _lifetime first makes every awaited site, poster and delay call stop before
        // the service and poster cache are disposed. That happens when the application shuts down:
        // the main window keeps this page in its tree for the whole run and only collapses it
        // while another section is shown.
        Dispatcher.ShutdownStarted += (_, _) => { _lifetime.Cancel(); _site.Dispose(); _posterCache.Dispose(); };
        Torrents.SelectionChanged += (_, _) => ResourceSelectedCount.Text = $"已选 {Torrents.SelectedItems.Count} 个";
        UpdateResourceHeader();
        RebuildCategories();
        ShowSite(this, e);
        // Reloads the current page every time the view becomes visible for an authenticated user;
        // if a load is already running, RunAsync ignores the request.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && DataContext is MainViewModel current && current.IsAuthenticated)
                await RunAsync(() => LoadPageAsync());
        };
    }
    /// <summary>
    /// Builds a modal dialog with a large poster, title, subtitle, description and detail fields,
    /// plus a push button and a submit button that saves the torrent file. The dialog opens inside
    /// RunAsync (via DetailClick), so the site panel stays disabled until it closes. The poster
    /// starts as the cached list thumbnail and is replaced by a sharper decode once the bytes
    /// arrive; on load failure the thumbnail stays and a notice is shown, and with no image at all
    /// the frame shows placeholder text.
    /// </summary>
    private async Task ShowResourceDetailAsync(SiteTorrent selected, SiteDetail detail)
    {
        var dialog = new FormDialog(this, "资源详情", 700);
        var poster = new Image { Width = 182, Height = 273, Stretch = Stretch.UniformToFill };
        var frame = new Border
        {
            Width = 182,
            Height = 273,
            CornerRadius = new(20),
            Background = (Brush)FindResource("PanelSoft"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 0, 0, 18),
            Child = poster,
            Clip = new System.Windows.Media.RectangleGeometry(new(0, 0, 182, 273), 20, 20)
        };
        dialog.AddElement(frame);
        if (_posterImages.TryGetValue(selected.Id, out var cached))
        {
            poster.Source = cached;
        }
        // Prefers the poster address from the detail result and falls back to the list item's,
        // since either may be empty.
        var address = detail.Torrent.PosterUrl.Length > 0 ? detail.Torrent.PosterUrl : selected.PosterUrl;
        if (address.Length > 0)
        {
            try
            {
                using var bytes = new MemoryStream(await _posterCache.ReadAsync(address, _lifetime.Token));
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 546 pixels wide, three times the 182-pixel frame, instead of the full
                // source size.
                image.DecodePixelWidth = 546;
                image.StreamSource = bytes;
                // Frozen so the decoded bitmap can be shared without thread-affinity checks.
                image.EndInit(); image.Freeze();
                poster.Source = image;
            }
            catch (Exception error) when (error is IOException or HttpRequestException or NotSupportedException or FileFormatException)
            {
                dialog.Notice("海报暂时无法加载，仍可下载和推送种子。");
            }
        }
        if (poster.Source is null)
        {
            frame.Child = new TextBlock
            {
                Text = "暂无海报",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("MutedText")
            };
        }
        dialog.AddElement(new TextBlock
        {
            Text = selected.Title,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 12)
        });
        dialog.Text(detail.Torrent.Subtitle.Length > 0 ? detail.Torrent.Subtitle : selected.Subtitle);
        if (detail.Description.Length > 0) dialog.Text(detail.Description);
        foreach (var field in detail.Fields) dialog.Text($"{field.Label}：{field.Value}");
        var push = new Button
        {
            Content = "推送",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new(0, 8, 0, 0)
        };
        // The push dialog is owned by the detail dialog so it stacks above it.
        push.Click += (_, _) => ShowResourcePush([selected], dialog);
        dialog.AddElement(push);
        dialog.Submit.Content = "下载种子";
        dialog.OnSubmit(() => SaveTorrentAsync(selected));
        dialog.ShowDialog();
    }
    /// <summary>
    /// Opens the push form for one or more torrents and, on submit, downloads each torrent file
    /// from the site and sends it to the chosen downloader with the entered path, category, tags,
    /// speed limits and paused flag. Configuration load errors and an empty server list are
    /// reported in the status line without opening the dialog. The server choice defaults to the
    /// entry marked default, else the first.
    /// </summary>
    private void ShowResourcePush(SiteTorrent[] selected, FrameworkElement? owner = null)
    {
        var store = new DownloaderStore();
        IReadOnlyList<DownloaderConfig> configs;
        try { configs = store.Load(); }
        catch (Exception error) { Status.Text = error.Message; return; }
        if (configs.Count == 0) { Status.Text = "请先在下载器页面添加服务器。"; return; }
        var dialog = new FormDialog(owner ?? this, selected.Length == 1 ? "推送种子" : "批量推送", 540);
        foreach (var item in selected) dialog.Text(item.Title);
        var server = dialog.Choice("下载器", configs, nameof(DownloaderConfig.Display), configs.FirstOrDefault(c => c.IsDefault) ?? configs[0]);
        var path = dialog.Field("保存路径（可选）");
        // Pre-fills the category from the first selected torrent unless it is the site's
        // placeholder for uncategorized items, in which case the field is left blank.
        var category = dialog.Field("分类（可选）", selected[0].Category == "未分类" ? "" : selected[0].Category);
        var tags = dialog.Field("标签，逗号分隔（可选）");
        var down = dialog.Field("下载限速 KiB/s，0 为不限速", "0");
        var up = dialog.Field("上传限速 KiB/s，0 为不限速", "0");
        var paused = dialog.Check("添加后暂停");
        dialog.Text("Transmission 会将分类和标签统一保存为 labels。");
        dialog.Submit.Content = selected.Length == 1 ? "下载并推送" : "批量下载并推送";
        // Lives as long as the dialog, across submit attempts: if the second of three pushes
        // throws, the status reads 1/3 and a retry skips the first torrent and starts again at the
        // second.
        var completed = new HashSet<long>();
        dialog.OnSubmit(async () =>
        {
            // Limits are parsed as long and then bounded to the int range, so "-1", "abc" or
            // 3000000000 are all rejected with one message before any download starts.
            if (!long.TryParse(down.Text.Trim(), out var download) ||
                !long.TryParse(up.Text.Trim(), out var upload) ||
                download is < 0 or > int.MaxValue || upload is < 0 or > int.MaxValue)
                throw new InvalidOperationException("限速请输入非负整数，0 表示不限速。");
            var config = (DownloaderConfig)server.SelectedItem;
            using var client = new DownloaderClient();
            // Torrents are downloaded and pushed one after another; the first exception ends the
            // loop and leaves the rest for a retry.
            foreach (var item in selected.Where(item => !completed.Contains(item.Id)))
            {
                var bytes = await _site!.DownloadAsync(item.Id, _lifetime.Token);
                await client.AddAsync(config, store.Password(config), "", bytes, item.SafeFileName,
                    path.Text.Trim(), paused.IsChecked == true, category.Text.Trim(), tags.Text.Trim(), _lifetime.Token,
                    download, upload);
                completed.Add(item.Id);
                Status.Text = $"已推送 {completed.Count}/{selected.Length} 个资源到 {config.Name}。";
            }
        });
        dialog.ShowDialog();
    }
    private void GroupingChanged(object sender, RoutedEventArgs e)
    {
        // Returns early if the list field is not yet assigned when the check box raises its event.
        if (Torrents is null) return;
        ApplyGrouping();
        LocalPreferences.Save("resources.groupEpisodes", GroupEpisodes.IsChecked == true);
    }
    /// <summary>
    /// Regroups the current page by GroupLabel when episode grouping is on, inside DeferRefresh so
    /// clearing and adding descriptions cause one refresh rather than two. Because LoadPageAsync
    /// replaces _items, it calls this after every load to attach a fresh default view.
    /// </summary>
    private void ApplyGrouping()
    {
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_items);
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            if (GroupEpisodes.IsChecked == true)
                view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("GroupLabel"));
        }
        Torrents.ItemsSource = view;
    }
    private void ClearCache(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears both the service's cache and every in-memory poster and detail cache, so the
            // next list render fetches everything again.
            _site?.ClearCache();
            _details.Clear();
            _posterCache.Clear();
            _posterImages.Clear();
            // Any poster load still running keeps its task; PosterLoaded only removes a dictionary
            // entry that still points at that same task.
            _posterTasks.Clear();
            Status.Text = "资源缓存已清理。";
        }
        catch (Exception error)
        {
            ClientDiagnostics.Capture("client", error);
            Status.Text = error.Message;
        }
    }
    /// <summary>
    /// Shows an enlarged poster beside the hovered thumbnail. If the list item has no poster
    /// address, it tries the cached detail and then ResolvePosterAsync before giving up. Network,
    /// decode and cancellation failures are swallowed so hovering never surfaces an error.
    /// </summary>
    private async void PosterMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not Border { DataContext: SiteTorrent torrent } poster) return;
        var generation = ++_posterHoverGeneration;
        // The generation was already bumped on the line above, so the old popup is closed without
        // bumping it again.
        ClosePosterHover(invalidate: false);
        try
        {
            var address = torrent.PosterUrl;
            if (address.Length == 0) address = _details.GetValueOrDefault(torrent.Id)?.Torrent.PosterUrl ?? "";
            if (address.Length == 0)
            {
                await ResolvePosterAsync(torrent);
                address = _details.GetValueOrDefault(torrent.Id)?.Torrent.PosterUrl ?? "";
            }
            if (address.Length == 0) return;
            var bytes = await _posterCache.ReadAsync(address, _lifetime.Token);
            var source = await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 800;
                image.StreamSource = stream;
                image.EndInit(); image.Freeze();
                return image;
            });
            // Drops the result if another hover began or the mouse left during the awaits, or the
            // view was hidden.
            if (generation != _posterHoverGeneration || !poster.IsMouseOver || !IsVisible) return;
            // Fits a 2:3 poster inside the view with 16 pixels of margin per side, capped at 600
            // high. With the view 432 wide and 900 high, height is min(600, 868, 600) = 600 and
            // width 400; at 332 wide, height is 450 and width 300.
            var height = Math.Max(1, Math.Min(600, Math.Min(ActualHeight - 32, (ActualWidth - 32) * 1.5)));
            var width = height / 1.5;
            var anchor = poster.TranslatePoint(new Point(poster.ActualWidth, poster.ActualHeight / 2), this);
            // Places the popup 14 pixels right of the thumbnail, centred on it vertically, then
            // clamps it so it keeps 12 pixels clear of the view's edges. The Math.Max keeps the
            // upper bound at or above 12 when the view is narrower than the popup.
            var left = Math.Clamp(anchor.X + 14, 12, Math.Max(12, ActualWidth - width - 12));
            var top = Math.Clamp(anchor.Y - height / 2, 12, Math.Max(12, ActualHeight - height - 12));
            var surface = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new(18),
                Background = (Brush)FindResource("PanelBackground"),
                IsHitTestVisible = false,
                Child = new Image { Source = source, Stretch = Stretch.Uniform },
                Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 8, Opacity = 0.24 }
            };
            _posterHover = new Popup
            {
                Child = surface,
                PlacementTarget = this,
                Placement = PlacementMode.Relative,
                HorizontalOffset = left,
                VerticalOffset = top,
                AllowsTransparency = true,
                StaysOpen = true,
                IsHitTestVisible = false
            };
            _posterHover.IsOpen = true;
            surface.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.16)));
            // The fade always runs; the slight scale-up is added only when motion effects are
            // enabled.
            if (Motion.Enabled)
            {
                var scale = new ScaleTransform(.96, .96);
                surface.RenderTransformOrigin = new(.5, .5);
                surface.RenderTransform = scale;
                var animation = new DoubleAnimation(.96, 1, TimeSpan.FromSeconds(.16))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or NotSupportedException or HttpRequestException or FileFormatException)
        {
        }
    }
    private void PosterMouseLeave(object sender, MouseEventArgs e) => ClosePosterHover();
    /// <summary>
    /// Fades the current popup out over 0.16 seconds and closes it when the fade finishes. The
    /// reference is taken and the field cleared first, so a popup opened during the fade is not the
    /// one being closed. By default the generation is bumped so pending hover loads are abandoned.
    /// </summary>
    private void ClosePosterHover(bool invalidate = true)
    {
        if (invalidate) _posterHoverGeneration++;
        var closing = _posterHover;
        if (closing is null) return;
        _posterHover = null;
        if (closing.Child is FrameworkElement surface)
        {
            var animation = new DoubleAnimation(0, TimeSpan.FromSeconds(.16));
            animation.Completed += (_, _) => closing.IsOpen = false;
            surface.BeginAnimation(OpacityProperty, animation);
            return;
        }
        closing.IsOpen = false;
    }
    /// <summary>
    /// Waits for any running load, polling every 50 ms, loads the site list if it is empty, then
    /// opens the detail dialog for the first item.
    /// </summary>
    public async Task OpenDetailInspectionAsync()
    {
        while (_busy) await Task.Delay(50, _lifetime.Token);
        if (_items.Count == 0) await OpenInspectionAsync(false);
        var target = _items.FirstOrDefault();
        if (target is null || _site is null) return;
        Torrents.SelectedItem = target;
        DetailClick(this, new RoutedEventArgs());
    }
    public Task OpenDownloaderTasksInspectionAsync() { ShowDownloaders(this, new()); return Downloaders.OpenTasksInspectionAsync(); }
    /// <summary>
    /// Loads a page if needed, then scrolls 800 pixels down at ContextIdle priority, after layout
    /// has run so the offset can be applied.
    /// </summary>
    public async Task OpenScrollInspectionAsync()
    {
        while (_busy) await Task.Delay(50, _lifetime.Token);
        if (_items.Count == 0) await OpenInspectionAsync(false);
        await Dispatcher.InvokeAsync(() =>
        {
            UpdateLayout();
            ResourceScroll.ScrollToVerticalOffset(800);
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    /// <summary>
    /// With downloaders true it switches to the downloader tab and refreshes it; otherwise it shows
    /// the site tab and loads the current page.
    /// </summary>
    public async Task OpenInspectionAsync(bool downloaders)
    {
        if (downloaders) { ShowDownloaders(this, new()); await Downloaders.RefreshInspectionAsync(); return; }
        ShowSite(this, new());
        if (_site is not null) await RunAsync(() => LoadPageAsync());
    }
    /// <summary>
    /// Fills a list thumbnail from the decoded-poster cache or from a shared ResolvePosterAsync
    /// task. The clip is set in code so the image is rounded like its 64 by 88 frame.
    /// </summary>
    private async void PosterLoaded(object sender, RoutedEventArgs e)
    {
        if (_site is null || sender is not Border { DataContext: SiteTorrent torrent } frame ||
            frame.Child is not Grid grid) return;
        grid.Clip = new System.Windows.Media.RectangleGeometry(new(0, 0, 64, 88), 12, 12);
        var image = grid.Children.OfType<Image>().FirstOrDefault();
        if (image is null) return;
        if (_posterImages.TryGetValue(torrent.Id, out var cached)) { image.Source = cached; return; }
        if (!_posterTasks.TryGetValue(torrent.Id, out var task))
        {
            task = ResolvePosterAsync(torrent);
            _posterTasks[torrent.Id] = task;
        }
        var poster = await task;
        // Removes the in-flight entry only if it is still this task; ClearCache may have emptied
        // the dictionary and a newer load may have taken the slot.
        if (_posterTasks.TryGetValue(torrent.Id, out var current) && ReferenceEquals(current, task))
            _posterTasks.Remove(torrent.Id);
        // Skips the assignment if the Image's DataContext has changed to another torrent while the
        // load was pending.
        if (poster is not null && image.DataContext is SiteTorrent { Id: var id } && id == torrent.Id)
            image.Source = poster;
    }
    /// <summary>
    /// Returns a small decoded poster for a torrent, or null when there is no poster or anything
    /// fails. It holds a gate slot throughout, finds a missing poster address through the detail
    /// cache or a fresh detail request, caches the decoded bitmap in _posterImages, and decodes off
    /// the UI thread.
    /// </summary>
    private async Task<BitmapSource?> ResolvePosterAsync(SiteTorrent torrent)
    {
        var entered = false;
        var address = torrent.PosterUrl;
        try
        {
            await _posterGate.WaitAsync(_lifetime.Token);
            // Set only after the wait succeeds, so a wait cancelled by unload does not release a
            // slot it never took.
            entered = true;
            if (address.Length == 0)
            {
                var cached = _details.GetValueOrDefault(torrent.Id);
                // A cached detail without a poster address is fetched again rather than trusted.
                if (cached is null || cached.Torrent.PosterUrl.Length == 0)
                    cached = await _site!.DetailAsync(torrent.Id, _lifetime.Token);
                _details[torrent.Id] = cached;
                address = cached.Torrent.PosterUrl;
            }
            if (address.Length == 0) return null;
            var bytes = await _posterCache.ReadAsync(address, _lifetime.Token);
            var source = await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 164 pixels wide instead of full size, enough for the 64-pixel tile.
                image.DecodePixelWidth = 164;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }, _lifetime.Token);
            _posterImages[torrent.Id] = source;
            return source;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // When the bytes cannot be decoded as an image, the cached copy is deleted so a later
            // attempt downloads the poster again.
            if (address.Length > 0 && error is FileFormatException or NotSupportedException)
            {
                try { _posterCache.Remove(address); } catch (IOException) { }
            }
        }
        finally
        {
            if (entered) _posterGate.Release();
        }
        return null;
    }
    /// <summary>
    /// Fetches the first list page through the portal relay and writes a JSON report on up to three
    /// torrent rows to the local application data folder. Only rows with at least nine cells whose
    /// second cell links to a details page count. For each it records the class, alt and title of
    /// every img, span or font tag in that cell, whether a tooltip delay of 500 appears, and
    /// whether any tag's attributes match one of the half-discount patterns.
    /// </summary>
    public async Task InspectPromotionAsync()
    {
        if (DataContext is not MainViewModel model) return;
        var response = await model.Portal.ResourceRelayAsync(
            "list", "query=&categoryId=0&page=1&forceRefresh=0", _lifetime.Token);
        var html = JsonData.Text(response, "html", "");
        var rows = SiteHtml.Elements(html, "tr");
        var inspected = new List<object>();
        foreach (var row in rows)
        {
            var cells = SiteHtml.Cells(row);
            if (cells.Count < 9 || !cells[1].Contains("details.php?")) continue;
            var primary = cells[1];
            var indicators = SiteHtml.Matches("<(?:img|span|font)\\b[^>]*>", primary)
                .Select(match => new
                {
                    Class = SiteHtml.Attribute(match.Value, "class"),
                    Alt = SiteHtml.Attribute(match.Value, "alt"),
                    Title = SiteHtml.Attribute(match.Value, "title")
                }).ToArray();
            inspected.Add(new
            {
                Tags = indicators,
                HasTooltipDelay500 = System.Text.RegularExpressions.Regex.IsMatch(primary, @"delay[^,]{0,8},\s*500"),
                HasHalfDiscountMarker = indicators.Any(item => System.Text.RegularExpressions.Regex.IsMatch(
                    $"{item.Class} {item.Alt} {item.Title}", "50%|50pct|50percent|halfdown|half_down|free50|pro_50",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            });
            if (inspected.Count == 3) break;
        }
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor");
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "ResourcePromotionInspection.json"),
            System.Text.Json.JsonSerializer.Serialize(inspected), _lifetime.Token);
    }
    /// <summary>
    /// Routes wheel input itself, since the inner list has its scroll bars disabled. The downloader
    /// task list gets the first chance; Shift plus the wheel over the category chips scrolls them
    /// sideways; otherwise the outer view scrolls by the wheel delta, so a delta of 120 moves the
    /// offset up by 120 pixels.
    /// </summary>
    private void ResourceWheel(object sender, MouseWheelEventArgs e)
    {
        if (Downloaders.HandleTaskWheel(e)) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && CategoryScroll.IsMouseOver)
            CategoryScroll.ScrollToHorizontalOffset(CategoryScroll.HorizontalOffset - e.Delta);
        else ResourceScroll.ScrollToVerticalOffset(ResourceScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }
    private void UpdateResourceHeader()
    {
        // The browse area appears once a cookie is stored or a page has loaded, even from cache;
        // otherwise the import and restore panel shows instead.
        var available = (_site?.HasCookie ?? false) || _resourceAvailable;
        ResourceLogin.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        ResourceBrowse.Visibility = ResourceSelection.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ToggleResourceSelection(object sender, RoutedEventArgs e)
    {
        // Entering or leaving selection mode always clears the current selection and toggles the
        // batch bar.
        _selectionMode = !_selectionMode;
        Torrents.UnselectAll();
        ResourceSelection.Content = _selectionMode ? "取消" : "选择";
        ResourceBatch.Visibility = _selectionMode ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ResourceItem_Click(object sender, MouseButtonEventArgs e)
    {
        // Outside selection mode a click opens details, but only when it lands on an item
        // container, not on empty list space or a group header.
        if (_selectionMode || Torrents.SelectedItem is not SiteTorrent) return;
        var source = e.OriginalSource as DependencyObject;
        if (ItemsControl.ContainerFromElement(Torrents, source) is not ListBoxItem) return;
        DetailClick(sender, e);
    }
    private void ResourceMore_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        AddResourceMenu("导入站点 Cookie", ImportCookie);
        AddResourceMenu("云端恢复", RestoreCookie);
        AddResourceMenu("清理资源缓存", ClearCache);
        AddResourceMenu("清除本地 Cookie", ClearCookie);
        var grouping = new MenuItem { Header = "剧集按季分组", IsCheckable = true, IsChecked = GroupEpisodes.IsChecked == true };
        // The menu's check item only mirrors the hidden check box, which then raises
        // GroupingChanged to regroup and save the choice.
        grouping.Click += (_, _) => GroupEpisodes.IsChecked = grouping.IsChecked;
        menu.Items.Add(grouping);
        // Detail and save entries are offered only in selection mode, where a plain click no
        // longer opens details.
        if (_selectionMode)
        {
            AddResourceMenu("查看详情", DetailClick);
            AddResourceMenu("保存种子", DownloadClick);
        }
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;

        void AddResourceMenu(string label, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = label };
            item.Click += handler;
            menu.Items.Add(item);
        }
    }
    /// <summary>
    /// Orders categories with "all" (id 0) first, then by position in the saved order, and unknown
    /// ids last in their original order, since OrderBy is stable. With saved order [5, 2] and
    /// categories 0, 2, 3, 5 the result is 0, 5, 2, 3.
    /// </summary>
    private SiteCategory[] OrderedCategories()
    {
        var categories = Category.ItemsSource is System.Collections.IEnumerable items
            ? items.Cast<SiteCategory>().ToArray()
            : [];
        var order = LocalPreferences.Read("resources.categoryOrder", Array.Empty<int>());
        return [.. categories.OrderBy(category =>
            category.Id == 0 ? -1 :
            Array.IndexOf(order, category.Id) is var index && index >= 0 ? index : int.MaxValue)];
    }
    /// <summary>
    /// Rebuilds the chip row and highlights the chip whose id equals the selected value.
    /// </summary>
    private void RebuildCategories()
    {
        CategoryChips.Children.Clear();
        foreach (var cat in OrderedCategories())
        {
            var chip = new Button
            {
                Content = cat.Id == 0 ? "全部" : cat.Name,
                Tag = cat.Id,
                Margin = new(0, 0, 9, 0),
                Background = (Brush)FindResource(Equals(Category.SelectedValue, cat.Id) ? "AccentSoft" : "PanelSoft")
            };
            // Setting SelectedValue raises CategoryChanged, which starts a page-1 search; the
            // rebuild then moves the highlight to the chip just chosen.
            chip.Click += (_, _) => { Category.SelectedValue = cat.Id; RebuildCategories(); };
            CategoryChips.Children.Add(chip);
        }
    }
    private void CategoryOrder_Click(object sender, RoutedEventArgs e)
    {
        // Only real categories are listed; "all" always stays first and cannot be moved.
        var order = OrderedCategories().Where(c => c.Id != 0).ToList();
        var dialog = new FormDialog(this, "分类排序", 480);
        var rows = new StackPanel();
        dialog.AddElement(rows);
        void Rebuild()
        {
            rows.Children.Clear();
            for (var i = 0; i < order.Count; i++)
            {
                // Copied per row so each button's handler swaps its own row, not the last value of
                // the loop variable.
                var position = i;
                var row = new DockPanel { Margin = new(0, 4, 0, 4) };
                // Each row gets a down button (+1) and an up button (-1), docked right so the up
                // arrow sits left of the down arrow; a button that would move past either end is
                // disabled.
                foreach (var move in new[] { 1, -1 })
                {
                    var button = new Button
                    {
                        Content = move < 0 ? "↑" : "↓",
                        IsEnabled = position + move >= 0 && position + move < order.Count,
                        Margin = new(6, 0, 0, 0)
                    };
                    DockPanel.SetDock(button, Dock.Right);
                    button.Click += (_, _) =>
                    {
                        (order[position], order[position + move]) = (order[position + move], order[position]);
                        Rebuild();
                    };
                    row.Children.Add(button);
                }
                row.Children.Add(new TextBlock { Text = order[position].Name, VerticalAlignment = VerticalAlignment.Center });
                rows.Children.Add(row);
            }
        }
        Rebuild();
        dialog.OnSubmit(() =>
        {
            // Saved explicitly; switching away without confirmation leaves the old order untouched.
            LocalPreferences.Save("resources.categoryOrder", order.Select(c => c.Id).ToArray());
            RebuildCategories();
            return Task.CompletedTask;
        });
        dialog.ShowDialog();
    }
    /// <summary>
    /// Shows the site list and marks its tab active; it also restores the tab strip that a nested
    /// downloader page may have hidden.
    /// </summary>
    private void ShowSite(object sender, RoutedEventArgs e)
    {
        ResourceTabs.Visibility = Visibility.Visible;
        ResourceScroll.Visibility = Visibility.Visible;
        SitePanel.Visibility = Visibility.Visible;
        Downloaders.Visibility = Visibility.Collapsed;
        SiteTab.Background = (Brush)FindResource("AccentSoft");
        DownloaderTab.Background = (Brush)FindResource("PanelSoft");
    }
    private void ShowDownloaders(object sender, RoutedEventArgs e)
    {
        ResourceScroll.Visibility = Visibility.Collapsed;
        SitePanel.Visibility = Visibility.Collapsed;
        Downloaders.Visibility = Visibility.Visible;
        SiteTab.Background = (Brush)FindResource("PanelSoft");
        DownloaderTab.Background = (Brush)FindResource("AccentSoft");
    }
    /// <summary>
    /// Runs one action at a time: a call while another is running, or before the service exists, is
    /// silently dropped. The site panel is disabled until the action finishes. A failure is logged,
    /// shown in the status line, and rolls _page back to the page on screen, so a failed Next from
    /// page 3 leaves _page at 3, not 4.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy || _site is null) return;
        _busy = true; SitePanel.IsEnabled = false;
        try { await action(); }
        catch (OperationCanceledException) { Status.Text = "请求已取消。"; }
        catch (Exception error)
        {
            ClientDiagnostics.Capture("client", error);
            _page = _displayedPage;
            Status.Text = error.Message;
        }
        finally { _busy = false; SitePanel.IsEnabled = true; }
    }
    /// <summary>
    /// Loads one list page for the current search text, category and _page, then refreshes the
    /// list, grouping, paging buttons, category chips and status text. Passing refresh asks the
    /// service to bypass its cache.
    /// </summary>
    private async Task LoadPageAsync(bool refresh = false)
    {
        Status.Text = "正在读取站内资源…";
        var service = _site!;
        var query = Search.Text.Trim();
        var page = await service.ListAsync(query, Category.SelectedValue is int category ? category : 0, _page, refresh, _lifetime.Token);
        // Items repeated within one page by id are reduced to the first occurrence.
        _items = new(page.Items.DistinctBy(t => t.Id));
        ApplyGrouping();
        // Takes the page number the service returns, so the label and buttons follow the page
        // actually delivered.
        _page = _displayedPage = page.Page; _next = page.HasNext;
        if (page.Categories.Count > 0)
        {
            // Rebuilds the category list from the page while keeping the current selection, with
            // _settingCategory raised so the swap does not trigger another search.
            var selected = Category.SelectedValue; _settingCategory = true;
            Category.ItemsSource = new[] { new SiteCategory(0, "全部分类") }.Concat(page.Categories.Where(c => c.Id != 0)).ToArray();
            Category.SelectedValue = selected ?? 0; _settingCategory = false;
        }
        _resourceAvailable = true; RebuildCategories(); UpdateResourceHeader();
        ResourceScroll.ScrollToTop(); PageLabel.Text = $"第 {_page} 页";
        Previous.IsEnabled = _page > 1; Next.IsEnabled = _next;
        // When the service fell back to a cached page, the status says so and that downloads and
        // pushes still need a connection.
        Status.Text = _site!.UsedCachedPage ? "网络不可用，显示 7 天内缓存；下载与推送需要连接服务器。"
            : page.Items.Count == 0 ? "没有符合条件的资源。" : $"已同步 {page.Items.Count} 个资源 · 点击查看详情，选择模式支持批量推送";
    }
    private void ImportCookie(object sender, RoutedEventArgs e)
    {
        var dialog = new FormDialog(this, "连接 OBVIREL 站点", 540);
        dialog.Text("在浏览器登录 obvirel.me 后，复制请求中的 Cookie。Cookie 会保存到 Windows 凭据管理器。");
        var cookie = dialog.Password("Cookie"); var backup = dialog.Check("同时备份到社区云端");
        // On submit the cookie is imported, optionally backed up to the cloud, the password box is
        // cleared, and the header is updated; an exception keeps the dialog open.
        dialog.OnSubmit(async () => { await _site!.ImportCookieAsync(cookie.Password, backup.IsChecked == true, _lifetime.Token); cookie.Clear(); Status.Text = "站点 Cookie 已验证并保存。"; UpdateResourceHeader(); });
        // The first page loads only after the dialog closes with success, without awaiting the
        // load.
        if (dialog.ShowDialog() == true) _ = RunAsync(() => LoadPageAsync());
    }
    private async void RestoreCookie(object sender, RoutedEventArgs e) =>
        await RunAsync(async () => { if (await _site!.RestoreCloudCookieAsync(_lifetime.Token)) await LoadPageAsync(); else Status.Text = "云端没有站点 Cookie。"; });
    /// <summary>
    /// Detaches the list and clears _resourceAvailable so the header swaps back to the import and
    /// restore panel.
    /// </summary>
    private async void ClearCookie(object sender, RoutedEventArgs e) =>
        await RunAsync(async () => { await _site!.ClearCookieAsync(false, _lifetime.Token); Torrents.ItemsSource = null; _resourceAvailable = false; UpdateResourceHeader(); Status.Text = "本地站点 Cookie 已清除。"; });
    private async void Refresh(object sender, RoutedEventArgs e) => await RunAsync(() => LoadPageAsync(true));
    /// <summary>
    /// A new search always starts from page 1.
    /// </summary>
    private async void SearchClick(object sender, RoutedEventArgs e) { _page = 1; await RunAsync(() => LoadPageAsync()); }
    private void SearchKey(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) SearchClick(sender, e); }
    /// <summary>
    /// Ignores changes made during setup or while LoadPageAsync swaps the category list.
    /// </summary>
    private void CategoryChanged(object sender, SelectionChangedEventArgs e) { if (_site is not null && !_settingCategory && IsLoaded) SearchClick(sender, e); }
    private async void PreviousClick(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; await RunAsync(() => LoadPageAsync()); } }
    private async void NextClick(object sender, RoutedEventArgs e) { if (_next) { _page++; await RunAsync(() => LoadPageAsync()); } }
    private void SelectAll(object sender, RoutedEventArgs e) => Torrents.SelectAll();
    /// <summary>
    /// Shows details for the selected torrent, using the cached detail when present and caching a
    /// fetched one. The modal dialog opens inside RunAsync, so other loads are refused until it
    /// closes.
    /// </summary>
    private async void DetailClick(object sender, RoutedEventArgs e)
    {
        if (Torrents.SelectedItem is not SiteTorrent torrent) { Status.Text = "请先选择资源。"; return; }
        await RunAsync(async () =>
        {
            var detail = _details.GetValueOrDefault(torrent.Id) ?? await _site!.DetailAsync(torrent.Id, _lifetime.Token);
            _details[torrent.Id] = detail;
            await ShowResourceDetailAsync(torrent, detail);
        });
    }
    private async Task SaveTorrentAsync(SiteTorrent torrent)
    {
        var picker = new SaveFileDialog { Filter = "种子文件|*.torrent", FileName = torrent.SafeFileName };
        // Cancelling the save dialog returns before anything is downloaded.
        if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
        var bytes = await _site!.DownloadAsync(torrent.Id, _lifetime.Token);
        await File.WriteAllBytesAsync(picker.FileName, bytes, _lifetime.Token);
        Status.Text = "种子文件已保存。";
    }
    private async void DownloadClick(object sender, RoutedEventArgs e)
    {
        if (Torrents.SelectedItem is SiteTorrent torrent) await RunAsync(() => SaveTorrentAsync(torrent));
        else Status.Text = "请先选择资源。";
    }
    private void PushClick(object sender, RoutedEventArgs e)
    {
        // Uses every selected row, so "select all" followed by a batch push sends the whole page
        // in one dialog.
        var selected = Torrents.SelectedItems.Cast<SiteTorrent>().ToArray();
        if (selected.Length == 0) { Status.Text = "请先选择资源。"; return; }
        ShowResourcePush(selected);
    }
}
