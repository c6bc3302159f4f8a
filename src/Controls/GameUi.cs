/*
 * Static factories that build themed WPF elements in code. Every brush is looked up by resource
 * key on each call and falls back to a fixed hex string. Elements created after a theme change
 * therefore pick up the new colors, while ones already built keep theirs. The layout helpers add
 * children in argument order, and Metric composes Card, Stack and Text into a small stat tile.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

namespace PelleNor.Controls;

internal static class GameUi
{
    /// <summary>
    /// BrushConverter must be able to parse the string, such as a hex color; a new brush is created
    /// on every call.
    /// </summary>
    public static Brush Color(string value) =>
        (Brush)new BrushConverter().ConvertFromString(value)!;

    /// <summary>
    /// A missing resource, a resource that is not a Brush, or no running Application all lead to
    /// the parsed fallback.
    /// </summary>
    public static Brush Theme(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? Color(fallback);

    public static Brush Cyan => Theme("AccentColor", "#76DCD9");
    public static Brush Gold => Theme("GoldColor", "#E7BD72");
    public static Brush Muted => Theme("MutedText", "#A4BAC7");
    public static Brush Mint => Theme("MintColor", "#96E2BC");

    /// <summary>
    /// width fixes the block's width, as for a table column; by default it sizes to its text.
    /// </summary>
    public static TextBlock Text(string value, double size = 13, Brush? color = null, bool bold = false, double width = double.NaN) => new()
    {
        Text = value, FontSize = size, Width = width,
        Foreground = color ?? Theme("PrimaryText", "#F0F6FA"),
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// Same settings as Text, but it builds a ChatMessageText and fills MessageText instead of
    /// Text.
    /// </summary>
    public static TextBlock ColoredText(string value, double size = 13, Brush? color = null,
        bool bold = false) => new ChatMessageText
        {
            MessageText = value, FontSize = size,
            Foreground = color ?? Theme("PrimaryText", "#F0F6FA"),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        };

    public static StackPanel Stack(params UIElement[] elements)
    {
        StackPanel panel = new();
        foreach (UIElement element in elements) _ = panel.Children.Add(element);
        return panel;
    }

    /// <summary>
    /// Only when the caller leaves the default border string is the theme's LineColor used, with
    /// that string as fallback; any other string is parsed directly and ignores the theme.
    /// </summary>
    public static Border Card(UIElement content, string border = "#284353", double padding = 18) => new()
    {
        Child = content, Background = Theme("PanelBackground", "#122638"),
        BorderBrush = border == "#284353" ? Theme("LineColor", border) : Color(border), BorderThickness = new(1),
        CornerRadius = new(20), Padding = new(padding), Margin = new(0, 0, 0, 14)
    };

    /// <summary>
    /// secondary draws an outlined button and subtle a borderless one over the plain default;
    /// compact makes it smaller; fill false keeps it to its content's width instead of stretching.
    /// </summary>
    public static Button Button(string label, Func<Task> action, bool primary = false, bool enabled = true,
        bool gold = false, bool secondary = false, bool compact = false, bool subtle = false, bool fill = true)
    {
        // The label is its own TextBlock with an explicit Foreground, so it does not inherit the
        // button's Foreground set below.
        Button button = new()
        {
            Content = new TextBlock
            {
                Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = primary ? Color(Services.AppAppearance.Light ? "#FFFFFF" : "#08131E") : Cyan
            }, Margin = new(0, 0, 8, 8), Height = 42, Padding = new(14, 0, 14, 0), IsEnabled = enabled
        };
        if (primary)
        {
            // gold has an effect only for primary buttons; other buttons keep the default
            // background.
            button.Background = gold ? Gold : Cyan;
            button.Foreground = Color(Services.AppAppearance.Light ? "#FFFFFF" : "#08131E");
        }

        else if (secondary || subtle)
        {
            button.Background = Brushes.Transparent;
            button.BorderBrush = subtle ? Brushes.Transparent : Theme("LineColor", "#284353");
            button.BorderThickness = new(subtle ? 0 : 1);
        }
        if (compact)
        {
            button.Height = 32;
            button.Padding = new(10, 0, 10, 0);
            button.Margin = new(0, 0, 6, 6);
            ((TextBlock)button.Content).FontSize = 12;
        }
        if (!fill) button.HorizontalAlignment = HorizontalAlignment.Left;

        // Each click starts action again, even while an earlier run is still awaiting.
        button.Click += async (_, _) => await action();
        return button;
    }

    public static Border Badge(string label, Brush? color = null) => new()
    {
        Child = new TextBlock
        {
            Text = label, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = color ?? Mint
        },
        Background = Theme("PanelRaised", "#193348"), CornerRadius = new(12), Padding = new(10, 5, 10, 5),
        VerticalAlignment = VerticalAlignment.Top
    };

    public static TextBox Amount(string value, Action<string> save)
    {
        TextBox field = new()
        {
            Text = value, Height = 42, Padding = new(12, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 8, 10), MinWidth = 100
        };
        // Subscribed after Text is set, so the initial value does not trigger save; after that,
        // every edit passes the raw text, including empty or non-numeric input, with no parsing.
        field.TextChanged += (_, _) => save(field.Text);
        return field;
    }

    public static WrapPanel Row(params UIElement[] elements)
    {
        WrapPanel panel = new();
        foreach (UIElement element in elements) _ = panel.Children.Add(element);
        return panel;
    }

    public static Grid SplitRow(UIElement left, UIElement right)
    {
        Grid grid = new();
        // Default column definitions are equal star widths, so the two halves share the width
        // evenly and left stays in column 0.
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new());
        _ = grid.Children.Add(left);
        _ = grid.Children.Add(right);
        Grid.SetColumn(right, 1);
        return grid;
    }

    public static CheckBox Toggle(string title, bool value)
    {
        CheckBox field = new() { IsChecked = value, VerticalAlignment = VerticalAlignment.Center, Margin = new(8) };
        AutomationProperties.SetName(field, title);
        // Replaces the check box visuals with a rounded track and a knob. Checking moves the knob
        // right and recolors the track, and disabling drops opacity to 0.4. The title is used only
        // as the automation name and is never drawn. The template is parsed anew on every call.
        field.Template = (ControlTemplate)XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="CheckBox">
 <Border x:Name="Track" Width="46" Height="24" CornerRadius="12" Background="#536776" Padding="2"><Ellipse x:Name="Knob" Width="20" Height="20" Fill="White" HorizontalAlignment="Left"/></Border>
 <ControlTemplate.Triggers><Trigger Property="IsChecked" Value="True"><Setter TargetName="Track" Property="Background" Value="#76DCD9"/><Setter TargetName="Knob" Property="HorizontalAlignment" Value="Right"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4"/></Trigger></ControlTemplate.Triggers>
</ControlTemplate>
""");
        return field;
    }

    public static CheckBox CheckBox(string label, bool value, Brush? color = null) => new()
    {
        Content = label, IsChecked = value, Foreground = color ?? Theme("PrimaryText", "#F0F6FA"), Margin = new(0, 0, 0, 10)
    };

    /// <summary>
    /// A muted caption above the input, as the game cards label their fields.
    /// </summary>
    public static StackPanel Field(string label, UIElement input) => Stack(Text(label, 12, Muted), input);

    public static Grid Columns(UIElement left, UIElement right)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _ = grid.Children.Add(left);
        _ = grid.Children.Add(right);
        // At 924 pixels or more the halves sit side by side with a 16-pixel gap on the left's
        // right margin. At 800 pixels column 1 collapses to zero width and right moves under left
        // into row 1. This always overwrites any margin the caller gave left.
        grid.SizeChanged += (_, _) =>
        {
            bool wide = grid.ActualWidth >= 924;
            grid.ColumnDefinitions[1].Width = wide ?
                new(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(right, wide ? 1 : 0);
            Grid.SetRow(right, wide ? 0 : 1);
            if (left is FrameworkElement element)
                element.Margin = new(0, 0, wide ? 16 : 0, 0);
        };
        // Repeats the same width decision once the grid is loaded, so its first layout matches its
        // actual width.
        grid.Loaded += (_, _) =>
        {
            bool wide = grid.ActualWidth >= 924;
            grid.ColumnDefinitions[1].Width =
                wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(right, wide ? 1 : 0);
            Grid.SetRow(right, wide ? 0 : 1);
            if (left is FrameworkElement element)
                element.Margin = new(0, 0, wide ? 16 : 0, 0);
        };
        return grid;
    }

    /// <summary>
    /// A null color falls through to Text's PrimaryText brush for the value line.
    /// </summary>
    public static Border Metric(string title, string value, Brush? color = null) =>
        Card(Stack(Text(title, 11, Muted), Text(value, 19, color, true)), padding: 12);
}
