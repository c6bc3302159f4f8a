/*
 * Shows a GamesView beside the sidebar, with an anonymous context that holds a placeholder
 * identity and balance. The fixture JSON is read once, only for its previewWidth, to size the
 * window. On load, the view opens the same fixture path and the code waits a fixed delay. The grid
 * is then captured as a PNG named after the fixture, under PelleNor/GameParityInspection in local
 * app data.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;

namespace PelleNor.Views;

internal static class GameLayoutPreview
{
    internal static void Show(string path)
    {
        var context = new { CurrentSection = "Games", IdentityName = "界面预览", BalanceText = "394,433" };
        var games = new GamesView { DataContext = context };
        var root = new Grid { DataContext = context, Background = (Brush)System.Windows.Application.Current.FindResource("AppBackground") };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(new NavigationSidebar());
        Grid.SetColumn(games, 1);
        root.Children.Add(games);
        // The document is disposed when Show returns, before Loaded fires. Only the width is taken
        // from it, and the view receives the path rather than this document.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var width = JsonData.Number(document.RootElement, "previewWidth", 1200);
        // The width is clamped to 640–1600, so 2000 becomes 1600 and 500 becomes 640; a file
        // without previewWidth gives 1200. The height is always 850.
        var window = new Window { Title = "游戏布局核查", Content = root, Width = Math.Clamp(width, 640, 1600), Height = 850, UseLayoutRounding = true, Background = (Brush)System.Windows.Application.Current.FindResource("AppBackground") };
        System.Windows.Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            await games.OpenFixtureAsync(path);
            // A fixed 350 ms pause, not a dispatcher-idle wait, separates opening the fixture from
            // the capture.
            await Task.Delay(350);
            root.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "GameParityInspection");
            Directory.CreateDirectory(folder);
            // The PNG takes the fixture's file name, so grid.json becomes grid.png and replaces
            // any earlier capture.
            using var stream = File.Create(Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + ".png"));
            encoder.Save(stream);
        };
        window.Show();
    }
}
