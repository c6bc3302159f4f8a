/*
 * Drives the watch view's side windows and its per-account state. It covers a non-modal install
 * progress window, a dialog that hides and reorders library shelves, a timer-polled sync of that
 * layout tied to the signed-in uid, remote playback through a media relay with a disc-image path,
 * and the per-owner list of external Emby accounts. Layout edits go from the dialog through
 * SaveLibraryLayoutEdit into LibraryOrderSync, and its Changed event rebuilds _shelves from
 * _allShelves via ApplyLibraryLayout. Owner switches in BindLibraryOrderOwner and
 * BindExternalAccounts reset all per-owner state before reloading it from local preferences and
 * the credential store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;
using Microsoft.Win32;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private void OpenDirectoryInstallation()
    {
        // Only one install window exists at a time, so a second request just brings the open one
        // to the front.
        if (_installationWindow is not null)
        {
            _installationWindow.Activate();
            return;
        }

        // With no installation status known there is nothing to show, so no window is built.
        if (_installationStatus is not { } initial)
        {
            return;
        }

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = initial.Initial ? "首次安装影视数据库" : "影视数据库更新",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 18)
        });
        // The phase text, progress bar and count live in fields so UpdateDirectoryInstallation can
        // refresh them while the window is open; the Closed handler nulls them again.
        _installationPhase = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(_installationPhase);
        panel.Children.Add(_installationProgress = new ProgressBar
        {
            Height = 6, Margin = new Thickness(0, 0, 0, 10)
        });
        _installationCount = new TextBlock { Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(_installationCount);
        panel.Children.Add(new TextBlock
        {
            Text =
                "数据会保存到本机存储，建议预留600 MB。完整数据库跨版本复用；收起后可继续浏览。播放或离开观影时暂停，空闲后续传。",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
        });
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var retry = new Button { Content = "重试", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 12, 0) };
        // Retry asks the directory to retry at once and then re-runs the refresh check. It does
        // nothing without a hybrid catalog and a session, and the button stays disabled until the
        // await finishes.
        retry.Click += async (_, _) =>
        {
            if (_hybrid is not { } hybridCatalog || _session is null) return;
            retry.IsEnabled = false;
            try { hybridCatalog.Directory.RetryNow(); await CheckWatchRefreshAsync(); }
            catch (OperationCanceledException) { }
            catch { }
            finally { retry.IsEnabled = true; }
        };
        // The caption is chosen once from the status at open time; clicking only closes this
        // window.
        var close = new Button { Content = initial.Complete ? "完成" : "收起，后台继续", Padding = new Thickness(14, 8, 14, 8) };
        close.Click += (_, _) => _installationWindow?.Close();
        _installationClose = close;
        _installationRetry = retry;
        footer.Children.Add(retry); footer.Children.Add(close);
        panel.Children.Add(footer);

        var window = new Window
        {
            Title = "影视数据库",
            Content = panel,
            Width = 450,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        window.SetResourceReference(Control.BackgroundProperty, "PanelBackground");
        window.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        // Clearing the window field and every control field lets the next
        // OpenDirectoryInstallation build a fresh window instead of activating a closed one.
        window.Closed += (_, _) =>
        {
            _installationWindow = null;
            _installationPhase = null; _installationCount = null; _installationProgress = null;
            _installationClose = null; _installationRetry = null;
        };
        // The dialog reuses the view's activation handlers, so focus moving into it is treated
        // like focus on the watch view itself.
        window.Activated += WatchActivated;
        window.Deactivated += WatchDeactivated;
        _installationWindow = window;
        // The controls are filled from the current status before Show, so the first frame already
        // shows progress.
        UpdateDirectoryInstallation(); window.Show();
    }

    /// <summary>
    /// Rebuilds the visible shelves in layout order and skips hidden ids. ToDictionary throws if
    /// two shelves share a library Id.
    /// </summary>
    private void ApplyLibraryLayout()
    {
        var byId = _allShelves.ToDictionary(shelf => shelf.Library.Id);
        _shelves.Clear();
        foreach (var library in _libraryLayout.Ordered(_allShelves.Select(shelf => shelf.Library)))
        {
            // Ordered is fed the libraries of _allShelves, so each id it yields is looked up in
            // byId.
            if (!_libraryLayout.Hidden.Contains(library.Id)) _shelves.Add(byId[library.Id]);
        }

        LibraryCountText.Text = $"{_shelves.Count} 个";
    }

    private void LibraryLayout_Click(object sender, RoutedEventArgs e)
    {
        var rows = new StackPanel { Margin = new Thickness(18) };
        var dialog = new Window
        {
            Title = "媒体库显隐与排序",
            Owner = Window.GetWindow(this),
            Width = 510,
            Height = 610,
            Background = (Brush)FindResource("AppBackground"),
            Foreground = (Brush)FindResource("PrimaryText"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Resources = Resources,
            Content = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // Rebuilds the whole list from scratch on every call: a header row with the close button,
        // then one row per library in the current layout order, each with a toggle and up/down
        // buttons.
        void RenderRows()
        {
            // Clearing first keeps a re-render after an edit from appending a second copy of every
            // row.
            rows.Children.Clear();
            DockPanel header = new DockPanel { Margin = new Thickness(0.0, 0.0, 0.0, 14.0) };
            Button doneButton = new Button { Content = "完成" };
            doneButton.Click += CloseDialog;
            // The title TextBlock is added last and undocked, so it fills the space left of the
            // right-docked button.
            DockPanel.SetDock(doneButton, Dock.Right);
            header.Children.Add(doneButton);
            header.Children.Add(new TextBlock { Text = "媒体库显隐与排序", FontSize = 21.0, FontWeight = FontWeights.Bold });
            rows.Children.Add(header);
            // Maps each entry of _allShelves to its library, then lets the current layout put them
            // in order. The same list is passed to Move, so moves work on the order the user sees.
            IReadOnlyList<EmbyLibrary> libraries = _libraryLayout.Ordered(_allShelves.Select(shelf => shelf.Library));
            for (int i = 0; i < libraries.Count; i++)
            {
                // Declared inside the loop so each button's closure captures its own library
                // rather than the last one.
                EmbyLibrary library = libraries[i];
                DockPanel row = new DockPanel { Margin = new Thickness(0.0, 0.0, 0.0, 10.0) };
                // The label follows whether the library's Id is in the layout's Hidden set;
                // pressing it toggles that membership.
                Button toggleButton = new Button { Content = (!_libraryLayout.Hidden.Contains(library.Id)) ? "隐藏" : "显示", Margin = new Thickness(0.0, 0.0, 10.0, 0.0) };
                // Toggle yields the layout to apply; ApplyLayout saves it and re-renders, which
                // also flips this label.
                toggleButton.Click += (_, _) => ApplyLayout(_libraryLayout.Toggle(library.Id));
                DockPanel.SetDock(toggleButton, Dock.Left);
                row.Children.Add(toggleButton);
                Button downButton = new Button { Content = "↓", IsEnabled = (i < libraries.Count - 1), ToolTip = ("下移" + library.Name) };
                downButton.Click += (_, _) => ApplyLayout(_libraryLayout.Move(libraries, library.Id, 1));
                // Docked right before the up button, so it sits at the far right with the up
                // button to its left.
                DockPanel.SetDock(downButton, Dock.Right);
                row.Children.Add(downButton);
                // Disabled on the first row, matching the down button's guard at the other end.
                Button upButton = new Button { Content = "↑", IsEnabled = (i > 0), ToolTip = ("上移" + library.Name), Margin = new Thickness(0.0, 0.0, 6.0, 0.0) };
                upButton.Click += (_, _) => ApplyLayout(_libraryLayout.Move(libraries, library.Id, -1));
                DockPanel.SetDock(upButton, Dock.Right);
                row.Children.Add(upButton);
                row.Children.Add(new TextBlock { Text = library.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                rows.Children.Add(row);
            }
        }

        void CloseDialog(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        // Saves first, then re-renders, so button labels and enabled states come from the layout
        // just stored.
        void ApplyLayout(LibraryLayout layout)
        {
            SaveLibraryLayoutEdit(layout);
            RenderRows();
        }

        RenderRows(); dialog.ShowDialog();
    }

    // Builds one row per library in the current layout order: a visibility checkbox, the
    // trimmed name with a full-name tooltip, and up and down buttons. An edit is saved but the
    // rows are not redrawn, so LibraryLayout_Click draws its rows with RenderRows instead.
    private void RenderLibraryLayoutChecks(StackPanel rows)
        {
            rows.Children.Clear();
            var libraries = _allShelves.Select(shelf => shelf.Library).ToArray();
            foreach (var library in _libraryLayout.Ordered(libraries))
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var visible = new CheckBox { IsChecked = !_libraryLayout.Hidden.Contains(library.Id), VerticalAlignment = VerticalAlignment.Center };
                // Checking removes the id from Hidden. Unchecking adds it only when absent, so
                // this dialog never puts a duplicate into Hidden.
                visible.Checked += (_, _) => SaveLibraryLayoutEdit(_libraryLayout with { Hidden = _libraryLayout.Hidden.Where(id => id != library.Id).ToArray() });
                visible.Unchecked += (_, _) =>
                {
                    var hidden = _libraryLayout.Hidden.Contains(library.Id) ? _libraryLayout.Hidden : [.._libraryLayout.Hidden, library.Id];
                    SaveLibraryLayoutEdit(_libraryLayout with { Hidden = hidden });
                };
                Grid.SetColumn(visible, 0);
                var name = new TextBlock { Text = library.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                ToolTipService.SetToolTip(name, library.Name); Grid.SetColumn(name, 1); row.Children.Add(visible); row.Children.Add(name);

                // Moves this library one step within the full ordered id list; an id missing from
                // that list is appended first. Example: with order [A,B,C], moving C by -1 gives
                // index 2 and target 1, so the result is [A,C,B]. Moving A by -1 clamps to 0 and
                // saves the order unchanged.
                void Move(int delta)
                {
                    var ordered = _libraryLayout.Ordered(libraries).Select(item => item.Id).ToList();
                    var index = ordered.IndexOf(library.Id);
                    if (index < 0) { ordered.Add(library.Id); index = ordered.Count - 1; }
                    var to = Math.Clamp(index + delta, 0, ordered.Count - 1);
                    if (index != to) { ordered.RemoveAt(index); ordered.Insert(to, library.Id); }
                    // The whole list is saved as Order, so after any move every library has an
                    // explicit position.
                    SaveLibraryLayoutEdit(_libraryLayout with { Order = [.. ordered] });
                }
                var up = LayoutButton("上移", () => Move(-1)); Grid.SetColumn(up, 2); row.Children.Add(up);
                var down = LayoutButton("下移", () => Move(1)); Grid.SetColumn(down, 3); row.Children.Add(down);
                rows.Children.Add(row);
            }
    }

    private void InitializeLibraryOrderSync()
    {
        // On load, the view model is tracked so that profile or sign-in changes rebind the layout
        // owner, and the sync timer starts.
        Loaded += (_, _) =>
        {
            _layoutModel = DataContext as MainViewModel;
            if (_layoutModel is not null)
            {
                _layoutModel.PropertyChanged += LayoutProfileChanged;
            }

            BindLibraryOrderOwner();
            _layoutTimer.Start();
        };
        // On unload, the timer stops, any running sync is cancelled and the sync object is
        // dropped. Zeroing _layoutUid makes the next load's bind build a new sync.
        Unloaded += (_, _) =>
        {
            _layoutTimer.Stop();
            _layoutLifetime?.Cancel();
            _layoutSync = null;
            _layoutUid = 0;
            if (_layoutModel is not null)
            {
                _layoutModel.PropertyChanged -= LayoutProfileChanged;
            }
        };
        // Each tick is only a poll. A sync runs once _layoutDue has passed, and each run moves the
        // next attempt 30 seconds out; edits and reloads pull _layoutDue earlier.
        _layoutTimer.Tick += async (_, _) =>
        {
            if (_layoutSync is null || DateTime.UtcNow < _layoutDue)
            {
                return;
            }

            // The due time is advanced before the await, so a slow sync is not started again by
            // the next tick.
            _layoutDue = DateTime.UtcNow.AddSeconds(30);
            await SyncLibraryOrderAsync();
        };
    }

    private void LayoutProfileChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Profile) or nameof(MainViewModel.IsAuthenticated))
        {
            BindLibraryOrderOwner();
        }
    }

    private void BindLibraryOrderOwner()
    {
        // uid is 0 when signed out or when there is no profile. That leaves the layout empty with
        // no sync, and edits are refused.
        var uid = _layoutModel?.IsAuthenticated == true ? _layoutModel.Profile?.Uid ?? 0 : 0;
        // The same owner with a live sync needs nothing rebuilt.
        if (uid == _layoutUid && _layoutSync is not null)
        {
            return;
        }

        // Cancelling the previous lifetime stops a sync still running for the old owner before its
        // state is replaced.
        _layoutLifetime?.Cancel();
        _layoutLifetime?.Dispose();
        _layoutLifetime = new();
        _layoutSync = null;
        _layoutUid = uid;
        _libraryLayout = LibraryLayout.Empty;
        if (uid > 0 && _layoutModel is { } model)
        {
            var key = $"watch.library-layout.uid.{uid}";
            // The per-uid state falls back to one built from the unscoped layout stored under the
            // older key when no per-uid entry exists yet.
            var legacy = LocalPreferences.Read<LibraryLayout>("watch.library-layout", LibraryLayout.Empty);
            var local = LocalPreferences.Read(key,
                new LibraryOrderState(legacy, null, 0));
            // The sync saves its state under the per-uid key through this callback.
            var sync = new LibraryOrderSync(
                model.Portal, local, state => LocalPreferences.Save(key, state));
            _layoutSync = sync;
            _libraryLayout = local.Layout;
            // Changed is handled through the dispatcher, so _libraryLayout and the shelves are
            // updated on the UI thread.
            sync.Changed += () => Dispatcher.InvokeAsync(() =>
            {
                _libraryLayout = sync.State.Layout;
                ApplyLibraryLayout();
            });
            // MinValue makes the next tick sync right away.
            _layoutDue = DateTime.MinValue;
        }

        ApplyLibraryLayout();
    }

    private void ReloadLibraryOrder()
    {
        // Only requests a sync on the next tick; nothing runs here.
        if (_layoutSync is not null)
            _layoutDue = DateTime.MinValue;
    }

    private async Task SyncLibraryOrderAsync()
    {
        if (_layoutSync is not { } sync || _layoutLifetime is not { } lifetime)
        {
            return;
        }

        try
        {
            // Cancellation comes from an owner change or an unload and is ignored.
            await sync.SyncAsync(lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // The error is reported only if this sync still belongs to the current owner, so a
            // stale sync's failure stays silent. The local layout is kept and the 30-second
            // schedule tries again.
            if (_layoutSync == sync)
            {
                BrowserStatusText.Text = "媒体库布局同步暂未完成，已保留本机设置，将自动重试。";
            }
        }
    }

    private void SaveLibraryLayoutEdit(LibraryLayout layout)
    {
        if (_layoutSync is null)
        {
            BrowserStatusText.Text = "请登录后编辑媒体库布局。";
            return;
        }

        try
        {
            // Edit gets the ids of all current shelves along with the new layout.
            _layoutSync.Edit(layout, _allShelves.Select(s => s.Library.Id));
            // Taken at once so the dialog redraws from the stored layout; the queued Changed
            // handler sets the same value later.
            _libraryLayout = _layoutSync.State.Layout;
            // The 700 ms delay lets quick successive edits, such as several moves, go out in one
            // sync on a later tick.
            _layoutDue = DateTime.UtcNow.AddMilliseconds(700);
        }
        catch (Exception exception)
        {
            BrowserStatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Scripted self-check against an offline session and an inline catalog fixture. It fills the
    /// grid with 100 copies, opens a two-version series and throws with a message when version
    /// ordering, season filtering, the dark palette, the back button or scroll restoration don't
    /// match.
    /// </summary>
    internal async Task InspectMac210Async()
    {
        _session = new("https://emby-preview.invalid", "offline", "viewer", "预览", "device");
        var doc = System.Text.Json.JsonDocument.Parse("""
{"relatedItems":[{"Id":"s1","Name":"跨库剧集","Type":"Series","CatalogLabel":"Web 4K DDP5.1 HDR 60fps Pure"},{"Id":"s2","Name":"跨库剧集","Type":"Series","CatalogLabel":"原盘 1080p TrueHD7.1 SDR 24fps"}],
"seasons":[{"indexNumber":1,"episodes":[{"Id":"e1","SeriesId":"s1","SeriesName":"跨库剧集","Type":"Episode","Name":"第一集","IndexNumber":1,"CatalogLabel":"Web 4K DDP5.1 HDR 60fps Pure"},{"Id":"e2","SeriesId":"s2","SeriesName":"跨库剧集","Type":"Episode","Name":"第一集","IndexNumber":1,"CatalogLabel":"原盘 1080p TrueHD7.1 SDR 24fps"}]},
{"indexNumber":2,"episodes":[{"Id":"e3","SeriesId":"s2","SeriesName":"跨库剧集","Type":"Episode","Name":"第二季第一集","IndexNumber":1,"CatalogLabel":"原盘 1080p TrueHD7.1 SDR 24fps"}]}]}
""");
        var catalog = _emby.ParseCatalog(doc.RootElement, _session, "fixture");
        _inspectionCatalogs["s1"] = catalog; _items.Clear();
        for (var index = 0; index < 100; index++)
            _items.Add(catalog.Related[0] with { Id = $"preview-{index}", Name = $"预览影片 {index}" });
        LibraryHomePanel.Visibility = Visibility.Collapsed;
        LibraryGridPanel.Visibility = Visibility.Visible;
        // Scrolling to 500 and then waiting at Loaded priority lets layout settle before the
        // position is saved; it is later compared within 2 pixels.
        UpdateLayout(); BrowserScroll.ScrollToVerticalOffset(500);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        SaveBrowserPosition();
        var saved = BrowserScroll.VerticalOffset;
        await ShowDetailAsync(catalog.Related[0]); UpdateLayout();
        // Season 1 should show both series' versions and one episode. The message lists the parsed
        // episode groups to show what went wrong.
        if (DetailVersions.Children.Count != 2 || DetailEpisodes.Children.Count != 1)
            throw new($"Season 1 versions={DetailVersions.Children.Count} episodes={DetailEpisodes.Children.Count} status={DetailStatus.Text} parsed={catalog.Episodes.Count} groups={string.Join(",", catalog.Episodes.Select(e => $"{e.SeriesId}:{e.SeasonNumber}"))}");
        // The version whose label ends in Pure is expected first.
        if (!((Button)DetailVersions.Children[0]).Content.ToString()!.EndsWith("Pure")) throw new("Pure ordering incorrect");
        // Season 2 with no version chosen should list only the s2 version.
        _detailSeason = 2; _seasonVersion = "";
        RenderSeasonSelection();
        if (DetailVersions.Children.Count != 1 || DetailEpisodes.Children.Count != 1) throw new("Season 2 contains another season's versions");
        ((Button)DetailVersions.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Clicking a version must leave the selected season alone.
        if (_detailSeason != 2) throw new("Version selection changed season");
        var brush = (SolidColorBrush)FindResource("AppBackground");
        // Any colour channel above 100 counts as an inherited light background.
        if (brush.Color.R > 100 || brush.Color.G > 100 || brush.Color.B > 100) throw new("Watch area inherited light palette");
        if (DetailPanel.FindName("DetailBackButton") is Button backButton &&
            !PelleNor.Controls.FloatingBack.GetEnabled(backButton)) throw new("Missing fixed back behavior");
        CloseDetail_Click(this, new());
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (Math.Abs(BrowserScroll.VerticalOffset - saved) > 2) throw new("Browser scroll position not restored");
        // The check ends with the detail left open on season 2.
        await ShowDetailAsync(catalog.Related[0]);
        _detailSeason = 2; RenderSeasonSelection();
    }

    private async Task PlayRemoteAsync(Uri source, double position)
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Emby 登录信息不可用。");
        }

        // The current playback, relay and disc are released before new ones are created, so only
        // one of each is alive.
        await _videoHost.StopAsync();
        _mediaRelay?.Dispose();
        if (_remoteDisc is not null)
        {
            // Disposing the disc runs on a worker thread so the UI thread isn't blocked.
            await Task.Run(_remoteDisc.Dispose);
        }
        _remoteDisc = null;
        _mediaRelay = _emby.CreateMediaRelay(_session, source);
        // Relay network errors reach both status lines through the dispatcher.
        _mediaRelay.NetworkError += message => Dispatcher.BeginInvoke(() =>
        {
            PlayerStatusText.Text = message;
            PlaybackStatusText.Text = message;
        });
        try
        {
            var media = _mediaRelay.Url;
            // A path ending in .iso is probed through the relay. Only a real ISO container is
            // opened as a Blu-ray; any other kind is played directly with a status note.
            if (source.AbsolutePath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            {
                var kind = await MediaContainerProbe.ReadAsync(media);
                if (kind == MediaContainerKind.Iso)
                {
                    PlaybackStatusText.Text = "正在读取原盘目录和主影片播放列表…";
                    _remoteDisc = await Task.Run(() => new RemoteBluray(media));
                    // The disc's main clip is registered on the relay as its own URL, and that URL
                    // replaces the stream address given to the player.
                    media = _mediaRelay.RegisterFile(_remoteDisc.OpenMainClip);
                }
                else PlaybackStatusText.Text = $"原盘地址实际返回 {kind} 媒体，使用直接播放。";
            }

            await _videoHost.PlayAsync(media.AbsoluteUri, position);
            await ApplyPlaybackRateAsync();
        }
        catch (Exception error)
        {
            // On failure, the relay's request count, last request and last error are stored as a
            // player user-data property. The relay's own error message is preferred over the
            // exception's when it has one.
            await _videoHost.SetPropertyAsync("user-data/obvirel-relay-debug",
                new { requests = _mediaRelay.RequestCount, request = _mediaRelay.LastRequestSummary, error = _mediaRelay.LastError });
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(_mediaRelay.LastError) ? error.Message : _mediaRelay.LastError, error);
        }
    }

    /// <summary>
    /// The built-in server is the one with id obvirel; any other active id means an external
    /// server is in use.
    /// </summary>
    private bool ExternalEmbyActive => _activeEmbyServer != "obvirel";
    private bool MultiEmbyEnabled => _externalEmby.Length > 0;
    /// <summary>
    /// While an external server is active, the built-in session is read from _builtInSession
    /// instead of _session.
    /// </summary>
    private Models.EmbySession? BuiltInSession => ExternalEmbyActive ? _builtInSession : _session;

    /// <summary>
    /// Each external account's session JSON is kept in the Windows credential store under a target
    /// scoped by owner and account id.
    /// </summary>
    private static WindowsCredentialStore ExternalCredential(long owner, string id) =>
        new($"PelleNor/ExternalEmby/{owner}/{id}");

    private static string ExternalPreference(long owner) => $"watch.external-emby.{owner}";

    private void BindExternalAccounts(long owner)
    {
        // Rebinding to the same owner keeps all current state.
        if (owner == _multiOwner)
        {
            return;
        }

        // A new owner cancels the refresh, switches back to the built-in server and clears every
        // per-owner cache, selection and due time.
        _multiRefresh?.Cancel();
        _multiRefresh = null;
        _activeEmbyServer = "obvirel";
        _builtInSession = null;
        _multiOwner = owner;
        _selectedExternalRoute.Clear();
        _externalFeeds.Clear();
        _externalErrors.Clear();
        _mainEmbyFeed = null;
        _builtInResume = [];
        _builtInFavorites = [];
        _builtInShelves = [];
        _multiLibrary = null;
        _returnEmbyServer = _detailEmbyServer = null;
        _multiDue = default;
        // An owner of 0 or below gets no external accounts.
        if (owner <= 0)
        {
            _externalEmby = [];
            return;
        }

        var accounts = new List<EmbyServerAccount>();
        // Preferences hold only the id, label and server id; the session itself comes from the
        // credential store.
        foreach (var saved in LocalPreferences.Read<SavedEmbyServer[]>(ExternalPreference(owner), []))
        {
            // Malformed JSON, store errors and Win32 failures drop only that one account.
            try
            {
                var credential = ExternalCredential(owner, saved.Id).Read();
                // A missing credential becomes JSON null and the account is skipped. Loaded
                // sessions get a normalized server URL and are stamped with their source id and
                // label.
                if (JsonSerializer.Deserialize<Models.EmbySession?>(credential ?? "null") is { } session)
                {
                    accounts.Add(new(saved.Id, saved.Label, saved.ServerId, session with
                    {
                        ServerUrl = EmbyService.NormalizeExternalServer(session.ServerUrl),
                        SourceAccountId = saved.Id, SourceLabel = saved.Label
                    }));
                }
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or
                                                  System.ComponentModel.Win32Exception)
            {
            }
        }

        _externalEmby = [.. accounts];
    }

    private void SaveExternalAccounts(long owner, EmbyServerAccount[] accounts)
    {
        // Saving throws OperationCanceledException unless the owner is positive and still matches
        // both ResumeOwner and the bound owner, so a stale save can't write under another owner's
        // keys.
        if (owner <= 0 || ResumeOwner != owner || _multiOwner != owner)
        {
            throw new OperationCanceledException();
        }

        // Each session is stamped with its account's id and label before storing, matching what
        // BindExternalAccounts applies on load.
        accounts = [.. accounts.Select(account => account with
        {
            Session = account.Session with { SourceAccountId = account.Id, SourceLabel = account.Label }
        })];
        foreach (var account in accounts)
        {
            // Credentials are written before the account list, so every listed id already has a
            // stored session.
            ExternalCredential(owner, account.Id).Save(JsonSerializer.Serialize(account.Session));
        }

        LocalPreferences.Save(ExternalPreference(owner), accounts.Select(account =>
            new SavedEmbyServer(account.Id, account.Label, account.ServerId)).ToArray());
        // Accounts missing from the new list lose their credential, every route credential listed
        // under their route key, that key's list and their cached feed and error.
        foreach (var removed in _externalEmby.Where(account => accounts.All(next => next.Id != account.Id)))
        {
            ExternalCredential(owner, removed.Id).Clear();
            var routeKey = ExternalRouteKey(owner, removed.Id);
            foreach (var routeId in
                     LocalPreferences.Read<string[]>(routeKey, []))
            {
                ExternalRouteCredential(owner, removed.Id, routeId).Clear();
            }

            LocalPreferences.Save<string[]>(routeKey, []);
            _externalFeeds.Remove(removed.Id);
            _externalErrors.Remove(removed.Id);
        }

        // Cancelling the refresh and clearing route choices and the due time make the next refresh
        // start over with the new account list.
        _multiRefresh?.Cancel();
        _multiRefresh = null;
        _selectedExternalRoute.Clear();
        _externalEmby = accounts;
        _multiDue = default;
    }
}
