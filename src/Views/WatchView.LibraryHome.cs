/*
 * Builds the library home page, routes clicks from shelves, cards and filters to the detail view
 * or to playback, and moves the view between browsing and the embedded player.
 * LoadLibraryHomeAsync captures the session and a new _homeGeneration value, and after every await
 * it compares them with the current ones, so results from a superseded load are dropped.
 * ShowPlayerAsync prepares the video host and then calls InitializePlayerOverlay, which moves the
 * header, transport and busy panel into a transparent owned window. PositionPlayerOverlay keeps
 * that window over the main video surface or the picture-in-picture surface. ReturnToBrowser_Click
 * undoes this, and ApplyWatchPalette recolours the shared brushes for the light or dark theme.
 */
using PelleNor.Models;
using PelleNor.Services;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;


namespace PelleNor.Views;
public sealed partial class WatchView
{
    /// <summary>
    /// Returns at once when there is no session, an external server is active or a refresh is
    /// already running. Because _refreshingHome is reset only in finally, a second call during a
    /// load is ignored rather than queued.
    /// </summary>
    private async Task LoadLibraryHomeAsync()
    {
        var session = BuiltInSession;
        if (session is null || ExternalEmbyActive || _refreshingHome) return;
        _refreshingHome = true;
        // The token source is disposed when the method ends. It is published in _homeRequest so
        // other code can cancel it, and finally clears that field only if no newer request has
        // replaced it.
        using var request = new CancellationTokenSource();
        _homeRequest = request; var token = request.Token;
        var generation = ++_homeGeneration;
        ShowLibraryHome();
        await RestoreHeroAsync(session);
        _shelves.Clear();
        // The shelves are rebuilt before any network call, so the page shows the virtual
        // recently-added shelf first and then one shelf per entry in _libraries, in that order.
        // _builtInShelves refers to the same list after the merge.
        _allShelves = [new EmbyShelf(new EmbyLibrary("obvirel.virtual.recently-added", "最近添加", "virtual")),
            ..(_libraries.Select(library => new EmbyShelf(library)))];
        MergeRefreshedShelves(_directDirectory);
        _builtInShelves = _allShelves;
        ApplyLibraryLayout();
        BrowserStatusText.Text = "正在同步影视库…";
        try {
        // The resume read has its own try so that a failure there does not stop the shelves from
        // loading. Cancellation is rethrown to the outer handler, which ends quietly, and the
        // error text appears only while no resume items are shown.
        try { var resume = await ReadSyncedResumeAsync(session, token);
            if (_session == session && generation == _homeGeneration) ApplyResumeList(resume); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { if (_session == session && generation == _homeGeneration && _resumeItems.Count == 0) ResumeEmptyText.Text = $"续播读取失败：{exception.Message}"; }
        // Reading the resume list awaited, so another load or a session switch may have happened
        // meanwhile.
        if (_session != session || generation != _homeGeneration) return;
        token.ThrowIfCancellationRequested();
        await RefreshFavoritesAsync(token);
        // At most three shelves load at the same time. ToArray takes a snapshot, so each lambda
        // works on the shelves that existed when loading began.
        using var limiter = new SemaphoreSlim(3);
        await Task.WhenAll(_builtInShelves.ToArray().Select(async shelf =>
        {
            await limiter.WaitAsync(token);
            try
            {
                // In hybrid mode the local _directDirectory is used instead of a server request.
                // The recently-added shelf takes every item and other shelves match on LibraryId,
                // newest first by ordinal comparison of the DateCreated strings.
                var items = HybridBrowsing
                    ? _directDirectory.Where(i => shelf.Library.Id == "obvirel.virtual.recently-added" || i.LibraryId == shelf.Library.Id)
                        .OrderByDescending(i => i.DateCreated, StringComparer.Ordinal).ToArray()
                    : await _emby.GetLibraryPreviewAsync(session, shelf.Library.Id, token);
                // This return still runs finally, so the limiter slot is released even when a
                // shelf's result is discarded.
                if (_session != session || generation != _homeGeneration) return;
                shelf.Items.Clear();
                // Inferred episodes are removed before grouping, and the grouped list is cut to 20
                // for recently-added and 12 for other shelves. The empty-status text below uses
                // the unfiltered count, so a shelf whose items were all removed gets no message.
                foreach (var item in (await EmbyDerivedCache.GroupAsync(session, items.Where(i => !EmbyEpisodeIdentity.PlaybackEpisode(i).InferredEpisode).ToArray(), shelf.Library.Id)).Take(shelf.Library.Id == "obvirel.virtual.recently-added" ? 20 : 12))
                    shelf.Items.Add(item);
                shelf.Status = items.Count == 0 ? "暂无内容" : "";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) { shelf.Status = $"读取失败：{exception.Message}"; }
            finally { limiter.Release(); }
        }));
        if (MultiEmbyEnabled && _session == session) { ApplyMultiEmbyPresentation(); RefreshMultiEmbyAsync(); }
        // Sorting, clearing the status and refreshing the hero run only if this load is still the
        // current one. Then the directory behind the "已识别剧集" shelf is rebuilt; a newer load
        // drops its result.
        if (_session == session && generation == _homeGeneration) { SortHomeShelves(); BrowserStatusText.Text = ""; await RefreshHeroAsync(session, generation, token); await RefreshRecognizedDirectoryAsync(session, generation); }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (session == _session && generation == _homeGeneration) BrowserStatusText.Text = $"影视库同步失败：{exception.Message}"; }
        finally { if (_homeRequest == request) _homeRequest = null; _refreshingHome = false; }
    }
    /// <summary>
    /// Multi-server shelves open through their own path. Recently-added and classified shelves load
    /// the grid directly. Re-assigning the picker's current selection raises no SelectionChanged,
    /// so that case loads explicitly. Otherwise only the picker selection changes.
    /// </summary>
    private async void Shelf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: EmbyShelf shelf }) return;
        if (shelf.ServerAccountId is not null) { await OpenMultiLibraryAsync(shelf); return; }
        if (shelf.Library.Id is "obvirel.virtual.recently-added" or ClassifiedLibraryId)
        {
            ShowLibraryGrid(); LibraryTitleText.Text = shelf.Library.Name;
            await LoadLibraryItemsAsync(shelf.Library);
        }
        else if (Equals(LibraryPicker.SelectedItem, shelf.Library))
        {
            ShowLibraryGrid(); await LoadLibraryItemsAsync(shelf.Library);
        }
        else LibraryPicker.SelectedItem = shelf.Library;
    }
    /// <summary>
    /// In the multi-server resume grid a card starts playback directly; everywhere else it opens
    /// the detail view.
    /// </summary>
    private async void MediaCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: EmbyItem item }) return;
        if (_showMultiResumeGrid) await PlayEmbyItemAsync(item);
        else await ShowDetailAsync(item);
    }
    /// <summary>
    /// Stops if the item's server cannot be activated. The server is remembered so
    /// ReturnToBrowser_Click can reactivate it. The play button's Tag is cleared so an episode
    /// chosen for an earlier title cannot be played, and a series gets no direct play target.
    /// </summary>
    private async Task ShowDetailAsync(EmbyItem item)
    {
        if (!await ActivateItemServerAsync(item, remember: true)) return;
        _detailEmbyServer = _activeEmbyServer; SaveBrowserPosition(); DetailPanel.ScrollToTop();
        _detailItem = item; ApplyPosterTone(null, true);
        DetailPlayButton.Tag = null; UpdateDetailStateButtons(item);
        DetailTitle.Text = item.SeriesName.Length > 0 ? item.SeriesName + " · " + item.Name : item.Name;
        DetailMeta.Text = item.DetailText + " · " + EmbyItem.FormatTime(item.RuntimeSeconds);
        DetailOverview.Text = item.Overview; DetailStatus.Text = ""; SetDetailPlay(item.Type == "Series" ? null : item);
        UpdateDetailInformation(item);
        DetailArtwork.Source = null; DetailPanel.Visibility = Visibility.Visible; BrowserPanel.Visibility = Visibility.Collapsed;
        await LoadDetailAsync(item);
    }
    private async void ResumeCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: EmbyItem item }) await PlayEmbyItemAsync(item);
    }
    /// <summary>
    /// Cancels detail loading before clearing _detailItem, then puts back the hero tone and the
    /// scroll position that ShowDetailAsync saved.
    /// </summary>
    private void CloseDetail_Click(object sender, RoutedEventArgs e)
    {
        CancelDetailRefresh(); _browseGeneration++;
        _detailItem = null;
        RestoreMultiBrowseContext();
        DetailPanel.Visibility = Visibility.Collapsed; BrowserPanel.Visibility = Visibility.Visible; ApplyPosterTone(_currentHeroImage, false);
        RestoreBrowserPosition();
    }
    /// <summary>
    /// A Tag holding an episode means one was chosen on the detail page, and it is played directly.
    /// Otherwise the detail item is opened and the player's status text is copied under the
    /// details.
    /// </summary>
    private async void DetailPlay_Click(object sender, RoutedEventArgs e)
    {
        if (_detailItem is null) return;
        if (DetailPlayButton.Tag is EmbyItem episode) { await PlayEmbyItemAsync(episode); return; }
        await OpenItemAsync(_detailItem); DetailStatus.Text = PlaybackStatusText.Text;
    }
    /// <summary>
    /// The "all" tag clears every filter; any other tag toggles, because Add returns false when it
    /// is present. With {drama} active, clicking drama removes it. Every sibling button is then
    /// repainted, and "all" stays muted since it is never in the set.
    /// </summary>
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as Button)?.Tag as string;
        if (tag == "all") _activeFilters.Clear();
        else if (tag is not null && !_activeFilters.Add(tag)) _activeFilters.Remove(tag);
        if (sender is Button { Parent: Panel panel })
            foreach (var button in panel.Children.OfType<Button>()) button.BorderBrush = (MediaBrush)FindResource((_activeFilters.Contains(button.Tag as string ?? "") ? "AccentColor" : "MutedText")!);
        ApplyBrowseFilters();
    }

    /// <summary>
    /// With picture-in-picture active the browser stays visible and the player panel stays
    /// collapsed. Yielding at Loaded priority lets layout attach the host before IsReady is
    /// checked. If the host is not ready, the player's status text becomes the exception message.
    /// </summary>
    private async Task ShowPlayerAsync()
    {
        CancelWatchRefresh();
        if (_pipWindow is null) BrowserPanel.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Collapsed;
        if (_videoHost.Parent is null) VideoContainer.Children.Add(_videoHost);
        PlayerPanel.Visibility = _pipWindow is null ? Visibility.Visible : Visibility.Collapsed;
        SetPlayerBusy(true);
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Loaded);
        if (!_videoHost.IsReady) throw new InvalidOperationException(PlayerStatusText.Text);
        InitializePlayerOverlay();
        PositionPlayerOverlay();
        await ApplyPreferencesAsync();
    }
    /// <summary>
    /// The panels switch back immediately. Reporting the stop and stopping the player start
    /// together and are awaited only after fullscreen, picture-in-picture, menus, popups, drops and
    /// the sleep timer are reset.
    /// </summary>
    private async void ReturnToBrowser_Click(object sender, RoutedEventArgs e)
    {
        NewPlaybackGeneration(); _preparingPlayback = false; _refreshEntry = true;
        PlayerPanel.Visibility = Visibility.Collapsed; BrowserPanel.Visibility = _detailItem is null ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = _detailItem is null ? Visibility.Collapsed : Visibility.Visible;
        var reportTask = StopEmbyReportAsync(); var stopTask = _videoHost.StopAsync();
        _activePlayerMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        if (_volumePopup is not null) _volumePopup.IsOpen = false;
        _watchDrops.Children.Clear(); _dropButton = null; _watchKey = ""; _watchClock = null; _playerMenuOpen = false;
        if (_playerFullscreen) Fullscreen_Click(this, e); if (_pipWindow is not null) RestorePictureInPicture(true); _sleepDeadline = null; SleepLabel.Text = "定时";
        PlayerPanel.Visibility = Visibility.Collapsed; BrowserPanel.Visibility = _detailItem is null ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = _detailItem is null ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // After playback stops, the browse context is restored when no detail is open.
            // Otherwise the server the detail came from is reactivated. A failure from either task
            // is shown in the browser status.
            await Task.WhenAll(reportTask, stopTask);
            if (_detailItem is null) { RestoreMultiBrowseContext(); return; }
            if (_detailEmbyServer is { } server && SessionForServer(server) is { } serverSession) ActivateServerContext(server, serverSession);
        }
        catch (Exception exception) { BrowserStatusText.Text = exception.Message; }
    }
    /// <summary>
    /// The dialog is modal, and afterwards the speed is re-read from the saved preferences. The
    /// format shows 1.25 as "1.25×" and 1.0 as "1×".
    /// </summary>
    private void PlayerSettings_Click(object sender, RoutedEventArgs e)
    {
        // The player overlay is hidden while the settings window is open, so it cannot cover it.
        _settingsCardOpen = true; PositionPlayerOverlay();
        try { _ = new PlayerSettingsWindow(_videoHost){Owner = Window.GetWindow(this)}.ShowDialog(); }
        finally { _settingsCardOpen = false; PositionPlayerOverlay(); }
        _rate = PlayerPreferences.Load().Speed; SpeedLabel.Text = $"{_rate:0.##}×";
    }

    /// <summary>
    /// The current rate replaces the saved speed. A failure does not stop playback; it only leaves
    /// a status message.
    /// </summary>
    private async Task ApplyPreferencesAsync()
    {
        try { await (PlayerPreferences.Load() with { Speed = _rate }).ApplyAsync(_videoHost); }
        catch (Exception exception) { PlaybackStatusText.Text = $"部分播放偏好未应用：{exception.Message}"; }
    }

    /// <summary>
    /// Runs once per view, and only after the view has a window. If the window is still missing,
    /// the next ShowPlayerAsync tries again. An element can have only one parent, so each control
    /// is removed from PlayerPanel before the layer adds it.
    /// </summary>
    private void InitializePlayerOverlay()
    {
        if (_playerOverlay is not null) return;
        _overlayOwner = Window.GetWindow(this);
        if (_overlayOwner is null) return;
        // Keep the WPF-owned player controls in one transparent window above the video surface.
        PlayerPanel.Children.Remove(PlayerHeader); PlayerPanel.Children.Remove(PlayerTransport);
        PlayerPanel.Children.Remove(PlayerBusyPanel);
        Grid.SetRow(PlayerBusyPanel, 0); Grid.SetRow(VideoContainer, 0); Grid.SetRowSpan(VideoContainer, 3);
        Grid.SetRow(PlayerHeader, 0); Grid.SetRow(PlayerTransport, 0);
        PlayerHeader.VerticalAlignment = VerticalAlignment.Top; PlayerTransport.VerticalAlignment = VerticalAlignment.Bottom;
        // Alpha 1 is practically invisible. A layered transparent window lets fully transparent
        // pixels pass clicks through, so this keeps clicks on the overlay.
        var layer = new Grid{Focusable = true, Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0))};
        layer.Children.Add(_watchDrops); _watchDrops.SizeChanged += (_, _) => PositionWatchDrop(); layer.Children.Add(_playerFeedback);
        layer.Children.Add(PlayerHeader); layer.Children.Add(PlayerTransport); layer.Children.Add(PlayerBusyPanel);
        _playerOverlay = new Window
        {
            Owner = _overlayOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false,
            ResizeMode = ResizeMode.NoResize, Content = layer
        };
        // The moved controls no longer sit under this view, so its resources are merged in to keep
        // their resource lookups resolving.
        _playerOverlay.Resources = new ResourceDictionary{ MergedDictionaries = { Resources } };
        AppAppearance.InstallDark(_playerOverlay);
        AppAppearance.InstallDark(PlayerHeader); AppAppearance.InstallDark(PlayerTransport); AppAppearance.InstallDark(PlayerBusyPanel);
        _playerOverlay.PreviewKeyDown += WatchRoot_PreviewKeyDown;
        // Clicks on buttons, sliders, combo boxes or text boxes are left to those controls.
        // Otherwise a click toggles picture-in-picture controls, a double-click toggles
        // fullscreen, and a single click hides visible controls or reveals hidden ones. The first
        // click of a double-click also takes the single-click path.
        layer.MouseLeftButtonDown += (_, e) =>
        {
            for (DependencyObject? source = e.OriginalSource as DependencyObject;
                 source is not null && source != layer;
                 source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
                if (source is ButtonBase or Slider or ComboBox or TextBox) return;
            layer.Focus();
            if (_pipWindow is not null) { TogglePipControls(); e.Handled = true; }
            else if (e.ClickCount == 2) { Fullscreen_Click(FullscreenButton, e!); }
            else if (PlayerTransport.IsVisible && !_playerMenuOpen) { PlayerHeader.Visibility = PlayerTransport.Visibility = Visibility.Collapsed; }
            else RevealPlayerControls();
        };
        // Any change in the surface size, the panel's visibility or the owner's position, size or
        // state re-places the overlay. Closing the owner closes it, and unloading hides it unless
        // picture-in-picture is using it.
        VideoContainer.SizeChanged += (_, _) => PositionPlayerOverlay();
        PlayerPanel.IsVisibleChanged += (_, _) => PositionPlayerOverlay();
        _overlayOwner.LocationChanged += (_, _) => PositionPlayerOverlay();
        _overlayOwner.SizeChanged += (_, _) => PositionPlayerOverlay();
        _overlayOwner.StateChanged += (_, _) => PositionPlayerOverlay();
        _overlayOwner.Closed += (_, _) => _playerOverlay?.Close();
        Unloaded += (_, _) => { if (_pipWindow is null) _playerOverlay?.Hide(); };
        PositionPlayerOverlay();
    }
    /// <summary>
    /// Does nothing in picture-in-picture, where TogglePipControls handles the controls instead.
    /// </summary>
    private void RevealPlayerControls()
    {
        if (_pipWindow is not null) return;
        PlayerHeader.Visibility = PlayerTransport.Visibility = Visibility.Visible;
        PlayerHeader.Opacity = PlayerTransport.Opacity = 1;
    }

    /// <summary>
    /// Targets the picture-in-picture window and surface when they exist, otherwise the owner
    /// window and VideoContainer. A zero-size surface leaves the overlay as it is. Changing the
    /// owner first hides the overlay. PointToScreen returns device pixels, which are converted to
    /// window units; at 150% scaling, (300,150) becomes (200,100).
    /// </summary>
    private void PositionPlayerOverlay()
    {
        if (_settingsCardOpen) { _playerOverlay?.Hide(); return; }
        if (_playerOverlay is null || _overlayOwner is null) return;
        var host = (Window?)_pipWindow ?? _overlayOwner; var surface = (FrameworkElement?)_pipSurface ?? VideoContainer;
        if (!PlayerSurfaceVisible || host.WindowState == WindowState.Minimized)
        {
            _playerOverlay.Hide();
            return;
        }
        if (surface.ActualWidth < 1 || surface.ActualHeight < 1) return;
        if (_playerOverlay.Owner is not Window owner || owner != host)
        {
            _playerOverlay.Hide(); _playerOverlay.Owner = host;
        }
        var source = PresentationSource.FromVisual(surface); if (source?.CompositionTarget is null) return;
        var point = surface.PointToScreen(default); point = source.CompositionTarget.TransformFromDevice.Transform(point);
        _playerOverlay.Left = point.X; _playerOverlay.Top = point.Y;
        _playerOverlay.Width = surface.ActualWidth; _playerOverlay.Height = surface.ActualHeight;
        if (!_playerOverlay.IsVisible) _playerOverlay.Show();
    }
    /// <summary>
    /// For each key the light or dark value is chosen. An unfrozen brush is recoloured in place, so
    /// every element using it updates. A frozen or missing brush is replaced, which reaches only
    /// dynamic resource references.
    /// </summary>
    private void ApplyWatchPalette() { foreach (var (key, light, dark) in new[] {
        ("AppBackground","#E9F0F5","#07111D"),("PanelBackground","#F8FBFD","#10283C"),("PanelSoft","#E8EFF5","#0D1F2F"),("PanelRaised","#DFEAF1","#091A29"),("LineColor","#C6D4DF","#23465B"),("PrimaryText","#182F40","#EDF8FB"),("MutedText","#586F80","#8EABB8"),("AccentColor","#007C92","#75D8E9"),("MintColor","#18734F","#8EE0BF"),("GoldColor","#8A6100","#F0C979"),("DangerColor","#BB3245","#FF8D93"),("AccentSoft","#CCE5EA","#1A3B50")})
        { var color=(Color)ColorConverter.ConvertFromString(AppAppearance.Light?light:dark); if(Resources[key] is SolidColorBrush { IsFrozen:false } brush)brush.Color=color;else Resources[key]=new SolidColorBrush(color); } }
}
