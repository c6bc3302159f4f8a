/*
 * Supplies game banner art and translucent styling. Image loads a PNG for a game kind from the
 * app's Assets/GameBanners folder and caches it per kind and appearance. Poster and Banner reuse
 * that cache. Glass walks an element tree and repaints text boxes and borders with
 * semi-transparent fills. Appearance is read at call time, so elements already built keep their
 * look.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PelleNor.Controls;

public static class GameVisuals
{
    /// <summary>
    /// Shared for the whole process; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Images = [];
    private static readonly Dictionary<string, string> Names = new()
    {
        ["zhajinhua"] = "Zhajinhua", ["showhand"] = "Showhand", ["tenhalf"] = "Tenhalf",
        ["texas"] = "Texas", ["lucky"] = "Lucky", ["horse"] = "Horse", ["dice"] = "Dice", ["scratch"] = "Scratch"
    };

    public static ImageSource Image(string kind)
    {
        // For kind "dice" in light appearance the key is "dice-light" and the file is
        // Dice-light.png.
        string key = kind + (Services.AppAppearance.Light ? "-light" : "");
        if (Images.TryGetValue(key, out ImageSource? value)) return value;
        // A kind missing from Names throws KeyNotFoundException, and only on a cache miss.
        string fileName = Names[kind] +
            (Services.AppAppearance.Light ? "-light" : "");
        BitmapImage image = new(new(Path.Combine(AppContext.BaseDirectory, "Assets", "GameBanners", $"{fileName}.png")));
        // Frozen images are read-only and can be shared by many brushes and elements.
        image.Freeze();
        _ = Images[key] = image;
        return image;
    }

    public static Brush Poster(string kind)
    {
        // Right alignment with UniformToFill means any cropping trims the left side of the art.
        ImageBrush brush = new(Image(kind)) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Center };
        brush.Freeze();
        return brush;
    }

    public static Border Banner(string kind, string title)
    {
        Grid grid = new() { ClipToBounds = true, Background = Poster(kind) };
        // A horizontal fade from a tinted color to transparent, 460 pixels wide behind the title
        // so the text stays readable over the art.
        _ = grid.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Services.AppAppearance.Light ?
                Color.FromArgb(210, 248, 251, 253) : Color.FromArgb(180, 0, 0, 0), Colors.Transparent, 0),
            Width = 460, HorizontalAlignment = HorizontalAlignment.Left
        });
        _ = grid.Children.Add(new TextBlock
        {
            Text = title, FontSize = 30, FontWeight = FontWeights.Bold,
            Foreground = GameUi.Theme("PrimaryText", "#F0F6FA"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new(24, 0, 24, 0), TextWrapping = TextWrapping.Wrap,
            Effect = new DropShadowEffect
            {
                BlurRadius = 4, ShadowDepth = 1,
                Opacity = Services.AppAppearance.Light ? 0 : 0.7
            }
        });
        Border border = new()
        {
            Child = grid, CornerRadius = new(20), ClipToBounds = true,
            Height = 180, Margin = new(0, 0, 0, 18)
        };
        border.SizeChanged += (_, _) =>
        {
            // Height follows width at a 3.6 ratio, clamped between 80 and 260: 720 wide gives 200,
            // 1080 gives 260, 200 gives 80.
            border.Height = Math.Max(80, Math.Min(260, border.ActualWidth / 3.6));
            // The clip uses the newly set Height and the same 20 radius as the border; Math.Max
            // keeps the rectangle at least 1 wide before layout has run.
            grid.Clip = new RectangleGeometry(new(0, 0, Math.Max(1, border.ActualWidth), border.Height), 20, 20);
        };
        return border;
    }

    public static void Glass(DependencyObject node)
    {
        // In dark appearance, high contrast forces full opacity instead of the translucent alpha.
        if (node is TextBox field) field.Background = new SolidColorBrush(Services.AppAppearance.Light ?
            Color.FromArgb(235, 248, 251, 253) : Color.FromArgb(SystemParameters.HighContrast ? (byte)255 : (byte)150, 12, 30, 43));
        // Borders that wrap an AppIcon keep their own background.
        if (node is Border border && border.Child is not AppIcon)
            border.Background = new SolidColorBrush(Services.AppAppearance.Light ?
                Color.FromArgb(225, 248, 251, 253) : Color.FromArgb(SystemParameters.HighContrast ? (byte)255 : (byte)135, 10, 28, 40));
        // Recursion enters Panel children and Decorator children only, so content inside controls
        // such as Button is left unchanged.
        if (node is Panel panel)
            foreach (object child in panel.Children) Glass((UIElement)child);
        else if (node is Decorator decorator && decorator.Child is not null) Glass(decorator.Child);
    }

    public static Grid QuickRow(UIElement field, Button button)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The field fills the star column while the button takes its own width, at least 128,
        // aligned right.
        button.MinWidth = 128;
        button.HorizontalAlignment = HorizontalAlignment.Right;
        _ = grid.Children.Add(field); _ = grid.Children.Add(button); Grid.SetColumn(button, 1);
        return grid;
    }
}
