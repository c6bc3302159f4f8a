/*
 * Chooses the chat background of the dark or the light theme: one of ChatBackgrounds.Presets, each
 * shown with its preview, or the member's own picture brought in by "导入本地图片", and for the
 * dark theme the opacity of the mask drawn over it (the chat page draws no mask in the light
 * theme). Import stores the picture through ChatBackgrounds.ImportAsync; Save records the choice
 * through ChatBackgrounds.Save, whose Changed event redraws open chat pages.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed class ChatBackgroundWindow : Window
{
    /// <summary>The names shown for ChatBackgrounds.Presets, in the same order.</summary>
    static readonly string[] Names = ["默认", "深海", "森林", "紫罗兰", "玫瑰", "日间海岸", "日间竹林", "日间珍珠", "本地图片"];
    readonly ComboBox _theme = new() { ItemsSource = new[] { "深色主题", "浅色主题" }, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
    readonly WrapPanel _presets = new() { Margin = new(0, 12, 0, 0) };
    readonly Slider _mask = new() { Minimum = 0, Maximum = .7, Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
    string _selected = "Default";
    bool Light => _theme.SelectedIndex == 1;

    public ChatBackgroundWindow()
    {
        Title = "聊天背景"; Width = 620; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackground"); SetResourceReference(ForegroundProperty, "PrimaryText");
        var import = new Button { Content = "导入本地图片", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 10, 0, 0) };
        import.Click += Import;
        var save = new Button { Content = "保存", Margin = new(0, 16, 0, 0) };
        save.Click += Save;
        var cancel = new Button { Content = "取消", Margin = new(0, 8, 0, 0) };
        cancel.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new(20) };
        foreach (var item in new UIElement[] { new TextBlock { Text = "聊天背景", FontSize = 23, FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 12) },
            _theme, _presets, import, new TextBlock { Text = "深色主题遮罩", Margin = new(0, 14, 0, 4) }, _mask, _notice, save, cancel })
            panel.Children.Add(item);
        Content = panel;
        _theme.SelectionChanged += (_, _) => ShowTheme();
        // Opens on the theme in use, which raises SelectionChanged and fills the page.
        _theme.SelectedIndex = AppAppearance.Light ? 1 : 0;
    }

    /// <summary>
    /// Shows the stored choice of the chosen theme: its preset marked and its mask on the slider.
    /// Previews load in the background and fill their tiles as they arrive.
    /// </summary>
    void ShowTheme()
    {
        var light = Light;
        var choice = ChatBackgrounds.Choice(light);
        _selected = choice.Id;
        _mask.Value = choice.Mask;
        _mask.IsEnabled = !light;
        _presets.Children.Clear();
        for (int i = 0; i < ChatBackgrounds.Presets.Length; i++)
        {
            var id = ChatBackgrounds.Presets[i];
            var preview = new Image { Width = 120, Height = 68, Stretch = System.Windows.Media.Stretch.UniformToFill };
            var tile = new Button { Content = new StackPanel { Children = { preview, new TextBlock { Text = Names[i], Margin = new(0, 4, 0, 0) } } },
                Tag = id, Padding = new(6), Margin = new(4), BorderThickness = new(id == _selected ? 3 : 1) };
            tile.Click += (_, _) =>
            {
                _selected = id;
                foreach (Button other in _presets.Children) other.BorderThickness = new(other == tile ? 3 : 1);
            };
            _presets.Children.Add(tile);
            _ = ChatBackgrounds.LoadAsync(id, light).ContinueWith(task => preview.Source = task.Result, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    async void Import(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "选择聊天背景", Filter = "图片|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _notice.Text = "正在导入…";
            // ImportAsync records "Local" for this theme itself, so the page is redrawn from the
            // stored choice.
            await ChatBackgrounds.ImportAsync(dialog.FileName, Light);
            ShowTheme();
            _notice.Text = "已导入本地图片。";
        }
        catch (Exception exception) { _notice.Text = "图片无法使用：" + exception.Message; }
    }

    void Save(object sender, RoutedEventArgs e)
    {
        try
        {
            ChatBackgrounds.Save(_selected, _mask.Value, Light);
            Close();
        }
        catch (Exception exception) { _notice.Text = "保存失败：" + exception.Message; }
    }
}
