/*
 * Runs the settings page: it checks for a newer release, downloads a full installer or prepares an
 * incremental update, and restarts into it, while also reading and writing appearance, motion,
 * diagnostics, window-close, metadata, chat-background and avatar settings. After the XAML loads,
 * the constructor pushes current values into the controls and then rebuilds the page into a fixed
 * header plus one switchable section page. The update methods share the `_updating` flag,
 * `_available`, `_prepared` and a single cancellation source, so only one check, download or
 * restart runs at a time.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class ProfileView : UserControl
{
    readonly WindowsUpdater _updater = new();
    public ProfileView()
    {
        InitializeComponent();
        ReduceMotion.IsChecked = Motion.Reduced;
        // Maps the stored mode onto the XAML item order (System, Dark, Light); any value other
        // than "Dark" or "Light" selects index 0.
        AppearanceChoice.SelectedIndex = AppAppearance.Mode switch { "Dark" => 1, "Light" => 2, _ => 0 };
        AutomaticDiagnostics.IsChecked = ClientDiagnostics.Enabled;
        // Set only after the initial values are assigned, so the Checked and SelectionChanged
        // events those assignments raise are ignored instead of being written back to the
        // settings.
        _appearanceReady = true;
        InitializeCloseSettings();
        InitializeMetadataSettings();
        InitializeSettingsWorkspace();
    }
    /// <summary>
    /// Separate guard for the close-behaviour combo, toggled around each programmatic sync in
    /// `SyncCloseChoice`.
    /// </summary>
    bool _closeChoiceReady;

    /// <summary>
    /// Keeps the part before the first '+', e.g. "1.4.0+abc" gives "1.4.0"; when the attribute is
    /// absent the result is "0.0.0".
    /// </summary>
    static string VersionName =>
        typeof(ProfileView).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
    static int BuildNumber => int.Parse(typeof(ProfileView).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version.Split('.')[3]) + 1;
    WindowsRelease? _available;
    readonly WindowsHotUpdate _hotUpdater = new();
    PreparedHotUpdate? _prepared;
    CancellationTokenSource? _updateCancellation;
    string? _downloaded;
    bool _updating;

    /// <summary>
    /// Assigned by `InitializeSettingsWorkspace`; it stays null if the page could not be rebuilt,
    /// and then `InspectSettingsSection` does nothing.
    /// </summary>
    Action<int>? _selectSettingsSection;
    bool _appearanceReady;
    public async Task OpenUpdateInspectionAsync()
    {
        await CheckUpdateAsync();
        UpdateLayout();
        // `UpdateLayout` runs first so the scroll extent already includes any status text the
        // check added.
        ProfileScroll.ScrollToEnd();
    }
    async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckUpdateAsync();
    public async Task CheckUpdateAsync()
    {
        // Every update entry point returns early while another one is busy.
        if (_updating) return;
        SetUpdating(true);
        // Clears the previous result so a failed or up-to-date check cannot leave an old release
        // downloadable or restartable.
        _available = null;
        _prepared = null;
        UpdateRestart.Visibility = Visibility.Collapsed;
        UpdateDownload.Visibility = Visibility.Collapsed;
        UpdateStatus.Text = "正在检查公网版本…";
        try
        {
            var release = await _updater.CheckAsync();
            if (WindowsUpdater.IsNewer(release, VersionName, BuildNumber))
            {
                _available = release;
                // A release that carries a hot-update payload takes the incremental path in
                // `DownloadAvailableUpdateAsync`; otherwise the full installer is saved.
                UpdateDownload.Content = release.HotUpdate is null ? "下载安装包" : "下载增量更新";
                UpdateStatus.Text = $"发现新版本：{release.VersionName} · Build {release.BuildNumber}";
                UpdateNotes.Text = string.Join("\n", release.ReleaseNotes ?? Array.Empty<string>());
                UpdateDownload.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateStatus.Text = "当前已是公网最新版本，或比公网版本更新。";
                UpdateNotes.Text = "";
            }
        }
        catch (Exception ex) { UpdateStatus.Text = "检查更新失败：" + ex.Message; }
        finally { SetUpdating(false); }
    }
    public async Task BeginReleaseUpdateAsync(WindowsRelease release)
    {
        if (_updating) return;
        // Called outside any try block, so a release that fails validation throws to the caller
        // before any view state changes.
        WindowsUpdater.Validate(release);
        _available = release;
        _prepared = null;
        UpdateRestart.Visibility = Visibility.Collapsed;
        UpdateNotes.Text = string.Join("\n", release.ReleaseNotes ?? Array.Empty<string>());
        UpdateDownload.Visibility = Visibility.Visible;
        UpdateLayout();
        ProfileScroll.ScrollToEnd();
        await DownloadAvailableUpdateAsync();
    }
    async void DownloadUpdate_Click(object sender, RoutedEventArgs e) => await DownloadAvailableUpdateAsync();

    async Task DownloadAvailableUpdateAsync()
    {
        if (_updating || _available is not { } release) return;
        // Incremental updates go into the updates folder without asking the user where to save, so
        // no file dialog is shown for them.
        if (release.HotUpdate is not null) { await PrepareHotUpdateAsync(release); return; }
        var picker = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存 Windows 更新安装包",
            FileName = release.Artifact.FileName,
            Filter = "Windows 安装程序|*.exe",
            DefaultExt = ".exe", AddExtension = true
        };
        // Cancelling the dialog returns before the busy flag or cancellation source is set, so
        // nothing needs undoing.
        if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
        _updateCancellation = new();
        SetUpdating(true);
        UpdateCancel.Visibility = UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        try
        {
            // `Progress<T>` is created on the UI thread and posts callbacks back to it, so the bar
            // and text can be set directly; values are on the same 0–100 scale as the bar's
            // Maximum.
            var progress = new Progress<double>(value =>
            {
                UpdateProgress.Value = value;
                UpdateStatus.Text = $"正在下载更新：{value:0}%";
            });
            await _updater.DownloadAsync(release, picker.FileName, progress, _updateCancellation.Token);
            _downloaded = picker.FileName;
            UpdateStatus.Text = "下载完成，大小与 SHA-256 校验通过。请打开安装包完成更新。";
            UpdateFolder.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) { UpdateStatus.Text = "下载已取消或超时，可以重新下载。"; }
        catch (Exception ex) { UpdateStatus.Text = "下载失败：" + ex.Message; }
        finally
        {
            // The source is nulled after disposal so a later Cancel click finds nothing to cancel.
            _updateCancellation.Dispose();
            _updateCancellation = null;
            UpdateCancel.Visibility = Visibility.Collapsed;
            SetUpdating(false);
        }
    }

    async Task PrepareHotUpdateAsync(WindowsRelease release)
    {
        // Runs only from `DownloadAvailableUpdateAsync`, which has already checked `_updating`, so
        // it takes the busy state itself.
        _updateCancellation = new();
        SetUpdating(true);
        UpdateCancel.Visibility = UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        try
        {
            UpdateStatus.Text = "正在校验本地文件并下载变化部分…";
            _prepared = await _hotUpdater.PrepareAsync(release, AppContext.BaseDirectory, HotUpdateLauncher.UpdatesRoot,
                new Progress<double>(value => { UpdateProgress.Value = value; UpdateStatus.Text = $"下载增量更新：{value:0}%"; }), _updateCancellation.Token);
            // Bytes are divided by 1048576 to get MB, e.g. 3,145,728 bytes shows as "3.0 MB".
            UpdateStatus.Text = $"更新已准备：{_prepared.ChangedFiles} 个变化文件，下载 {_prepared.DownloadBytes / 1048576.0:0.0} MB。重启后自动更新，保留登录与配置。";
            UpdateRestart.Visibility = Visibility.Visible;
            // On success, Download is hidden and Restart shown, so the same update cannot be
            // prepared twice.
            UpdateDownload.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) { UpdateStatus.Text = "更新下载已取消，当前程序未改动。"; }
        catch (Exception ex) { UpdateStatus.Text = "增量更新准备失败：" + ex.Message; }
        finally
        {
            _updateCancellation.Dispose();
            _updateCancellation = null;
            UpdateCancel.Visibility = Visibility.Collapsed;
            SetUpdating(false);
        }
    }
    void RestartUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_updating || _prepared is null) return;
        SetUpdating(true);
        // `SetUpdating` does not touch the Restart button, so it is disabled here to block a
        // second launch.
        UpdateRestart.IsEnabled = false;
        try
        {
            // The launcher is started before the app exits; if it throws, the app keeps running
            // and the button is re-enabled so the user can retry.
            HotUpdateLauncher.Launch(_prepared);
            if (Application.Current.MainWindow is MainWindow window) window.ExitApplication();
            else Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            SetUpdating(false);
            UpdateRestart.IsEnabled = true;
            UpdateStatus.Text = "无法应用更新：" + ex.Message;
        }
    }
    void CancelUpdate_Click(object sender, RoutedEventArgs e) => _updateCancellation?.Cancel();
    void OpenUpdateFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_downloaded is null) return;
        // The quoted `/select,` argument makes Explorer open the folder with the downloaded
        // installer highlighted, even when the path contains spaces.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_downloaded}\"") { UseShellExecute = true });
    }
    void SetUpdating(bool busy)
    {
        // Only Check and Download are toggled here; Cancel and Restart visibility is handled by
        // each operation.
        _updating = busy;
        UpdateCheck.IsEnabled = UpdateDownload.IsEnabled = !busy;
    }
    internal void InspectSettingsSection(int section) => _selectSettingsSection?.Invoke(section);

    void InitializeSettingsWorkspace()
    {
        // The cards are named XAML elements under this StackPanel; clearing it detaches them so
        // they can be given new parents below.
        if (ProfileScroll.Content is not StackPanel oldRoot) return;
        oldRoot.Children.Clear();

        // Keep the established child controls, but move them under a deterministic
        // same-page navigation model.
        var sections = new (string Title, string Prompt, FrameworkElement[] Items)[]
        {
            ("外观", "主题、动画与窗口行为", new FrameworkElement[] { AppearanceSettingsCard, WindowSettingsCard }),
            ("播放", "媒体服务、播放与海报", new FrameworkElement[] { ConnectionSettingsCard, MetadataSettingsCard }),
            ("聊天与游戏", "游戏推送和聊天背景", new FrameworkElement[] { ChatBackgroundSettingsButton }),
            ("账号与应用", "签到、账号安全、更新与诊断", new FrameworkElement[] { CheckInCard, AccountSecurityCard, UpdateSettingsCard, DiagnosticsSettingsCard, LogoutSettingsButton })
        };

        var frame = new DockPanel();
        var header = new StackPanel { Margin = new Thickness(24, 10, 24, 0) };
        header.Children.Add(AccountSummaryCard);
        header.Children.Add(AccountAvatarStatus);
        var sectionNav = new WrapPanel { Margin = new Thickness(0, 12, 0, 6) };
        header.Children.Add(sectionNav);
        DockPanel.SetDock(header, Dock.Top);
        // `ProfileScroll` is currently the control's content, and an element can have only one
        // logical parent, so it must be released before it is added to the frame.
        Content = null;
        frame.Children.Add(header);
        ProfileScroll.Margin = new Thickness(0);
        frame.Children.Add(ProfileScroll);
        Content = frame;

        var buttons = new List<Button>();
        var pages = new List<StackPanel>();
        foreach (var (title, prompt, items) in sections)
        {
            // Captures this section's index for the button's click handler; each loop pass gets
            // its own copy.
            int selected = buttons.Count;
            var page = new StackPanel { Margin = new Thickness(24, 22, 24, 28) };
            page.Children.Add(new TextBlock { Text = title, FontSize = 23, FontWeight = FontWeights.SemiBold });
            var promptText = new TextBlock { Text = prompt, Margin = new Thickness(0, 7, 0, 18), FontSize = 12 };
            promptText.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
            page.Children.Add(promptText);
            foreach (var item in items)
            {
                item.Margin = new Thickness(0, 0, 0, 16);
                page.Children.Add(item);
            }
            if (title == "播放")
            {
                var playbackHint = new TextBlock
                {
                    Text = "音轨、字幕和播放参数可在播放器中调整。",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12
                };
                playbackHint.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
                page.Children.Add(playbackHint);
            }
            if (title == "聊天与游戏")
            {
                var pushOption = new CheckBox
                {
                    Content = "显示聊天室游戏推送", Margin = new Thickness(0, 4, 0, 12),
                    MinHeight = 32
                };
                // The binding uses this view as its source with a `DataContext.` path, so it
                // follows later DataContext changes and writes back on every toggle.
                pushOption.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("DataContext.ShowGamePush") { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                // Index 2 places the option directly after the title and prompt, above the chat
                // background button.
                page.Children.Insert(2, pushOption);
            }
            pages.Add(page);

            var button = new Button { Content = title, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 6), FontSize = 13 };
            button.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
            button.Click += (_, _) => InspectSettingsSection(selected);
            buttons.Add(button);
            sectionNav.Children.Add(button);
        }
        // Highlights only the chosen button, shows that section's single page inside the scroll
        // viewer, and resets the scroll position; an out-of-range index throws from
        // `pages[index]`.
        Action<int> select = index =>
        {
            for (int item = 0; item < buttons.Count; item++)
                if (item == index) buttons[item].SetResourceReference(Button.BackgroundProperty, "AccentSoft");
                else buttons[item].Background = Brushes.Transparent;
            ProfileScroll.Content = pages[index];
            ProfileScroll.ScrollToTop();
        };
        _selectSettingsSection = select;
        select(0);
    }

    void ChatBackground_Click(object sender, RoutedEventArgs e)
    {
        new ChatBackgroundWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    void ReduceMotion_Changed(object sender, RoutedEventArgs e)
    {
        // `IsChecked` is nullable, so only an explicit true enables reduced motion.
        if (_appearanceReady) Motion.Reduced = ReduceMotion.IsChecked == true;
    }

    void Appearance_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_appearanceReady) return;
        // The item's Tag ("System", "Dark" or "Light") is the mode string passed to
        // `AppAppearance.Set`.
        if (AppearanceChoice.SelectedItem is ComboBoxItem item && item.Tag is string mode)
            AppAppearance.Set(mode);
    }

    void Diagnostics_Changed(object sender, RoutedEventArgs e)
    {
        if (_appearanceReady) ClientDiagnostics.SetEnabled(AutomaticDiagnostics.IsChecked == true);
    }

    void InitializeCloseSettings()
    {
        SyncCloseChoice();
        // Removing the handler before adding it keeps a single subscription when Loaded fires more
        // than once.
        Loaded += (_, _) => { WindowClosePreferences.Changed -= SyncCloseChoice; WindowClosePreferences.Changed += SyncCloseChoice; SyncCloseChoice(); };
        // Unsubscribing on Unloaded stops preference changes from reaching a view that has been
        // removed from the tree.
        Unloaded += (_, _) => WindowClosePreferences.Changed -= SyncCloseChoice;
    }

    void SyncCloseChoice()
    {
        _closeChoiceReady = false;
        // The combo index is the numeric value of the close-behaviour enum; the reverse cast is in
        // `WindowCloseChoice_Changed`.
        WindowCloseChoice.SelectedIndex = (int)WindowClosePreferences.Current;
        _closeChoiceReady = true;
    }

    void WindowCloseChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips index -1, which the combo reports when it has no selection.
        if (_closeChoiceReady && WindowCloseChoice.SelectedIndex >= 0)
            WindowClosePreferences.Current = (WindowCloseBehavior)WindowCloseChoice.SelectedIndex;
    }

    void InitializeMetadataSettings()
    {
        MetadataEnabled.IsChecked = EmbyMetadataFallback.Enabled;
    }

    async void SaveMetadata_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The local setting is saved before the service query, so it stays saved even if the
            // query below fails.
            EmbyMetadataFallback.SaveSettings(MetadataEnabled.IsChecked == true);
            using var portal = new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"));
            // A new portal client is created for each save and disposed at the end of the block.
            MetadataStatus.Text = await portal.MetadataServiceConfiguredAsync() ? "共享资料服务已就绪。" : "VPS 尚未配置 TMDB 凭据。";
        }
        catch (Exception)
        {
            // Every failure, including a failed save, is shown with the same message.
            MetadataStatus.Text = "资料服务暂不可用，请确认社区登录状态。";
        }
    }
    bool _selectingAvatar;
    void SelectAvatar(object sender, RoutedEventArgs e)
    {
        // Only an authenticated `MainViewModel` can open the editor; the flag plus the disabled
        // button block a second editor while the modal dialog is open.
        if (_selectingAvatar || DataContext is not MainViewModel { IsAuthenticated: true } model) return;
        _selectingAvatar = true;
        Button button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            new AvatarEditorWindow(model) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        finally { _selectingAvatar = false; button.IsEnabled = true; }
    }
}
