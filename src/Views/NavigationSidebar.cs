/*
 * The column of section buttons beside every page: Home, Chat, Games, Watch, Resources and
 * Wallet, then the profile entry. Each button runs the DataContext's NavigateCommand with its
 * section name, so in the main window it drives MainViewModel.Navigate (Profile raises
 * SettingsRequested there); the button of CurrentSection is marked. Layout previews hand it a
 * plain data context that only has CurrentSection and IdentityName.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelleNor.Views;

public sealed class NavigationSidebar : UserControl
{
    private static readonly (string Section, string Label)[] Sections =
        [("Home", "首页"), ("Chat", "聊天室"), ("Games", "游戏"), ("Watch", "观影"), ("Resources", "资源"), ("Wallet", "钱包")];
    private readonly List<Button> _buttons = [];

    public NavigationSidebar()
    {
        SetResourceReference(BackgroundProperty, "SidebarBackground");
        var panel = new DockPanel { LastChildFill = false, Margin = new Thickness(10, 16, 10, 16) };
        var title = new TextBlock { Text = "OBVIREL", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(10, 0, 0, 18) };
        title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        foreach (var (section, label) in Sections)
        {
            var button = Entry(section, label);
            DockPanel.SetDock(button, Dock.Top);
            panel.Children.Add(button);
        }
        var profile = Entry("Profile", "");
        profile.SetBinding(ContentProperty, new Binding("IdentityName") { FallbackValue = "我的" });
        DockPanel.SetDock(profile, Dock.Bottom);
        panel.Children.Add(profile);
        Content = panel;
        SetBinding(CurrentSectionProperty, new Binding("CurrentSection"));
    }

    private static readonly DependencyProperty CurrentSectionProperty = DependencyProperty.Register(
        "CurrentSection", typeof(string), typeof(NavigationSidebar),
        new PropertyMetadata("", (sender, e) => ((NavigationSidebar)sender).Mark(e.NewValue as string ?? "")));

    private Button Entry(string section, string label)
    {
        var button = new Button
        {
            Content = label, Tag = section, CommandParameter = section, Height = 40, Margin = new Thickness(0, 2, 0, 2),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.SetResourceReference(StyleProperty, "FlatButton");
        button.SetBinding(Button.CommandProperty, new Binding("NavigateCommand"));
        button.BorderThickness = new Thickness(0);
        _buttons.Add(button);
        return button;
    }

    private void Mark(string section)
    {
        foreach (var button in _buttons)
        {
            if ((string)button.Tag == section) button.SetResourceReference(BackgroundProperty, "AccentSoft");
            else button.ClearValue(BackgroundProperty);
        }
    }
}
