/*
 * Builds a fixture DownloadersView beside a NavigationSidebar in a fixed-size window and makes
 * that window the application's main window. Once the window has loaded, it asks the view to
 * preview the given route and waits for the dispatcher to go idle. It then renders the whole grid
 * to a PNG named after the route in the PelleNor folder under local app data.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleNor.Views;

internal static class DownloaderLayoutPreview
{
    internal static void Show(string route)
    {
        var view = new DownloadersView
        {
            IsFixture = true,
            Margin = new Thickness(24),
            DataContext = new { IdentityName = "界面预览", CurrentSection = "Resources" }
        };
        // The root shares the view's anonymous DataContext, so the sidebar's bindings see the same
        // IdentityName and CurrentSection values as the view.
        var root = new Grid { DataContext = view.DataContext, Background = (Brush)System.Windows.Application.Current.FindResource("AppBackground") };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(new NavigationSidebar());
        Grid.SetColumn(view, 1);
        root.Children.Add(view);
        var window = new Window { Title = "OBVIREL 下载器界面预览", Width = 1140, Height = 830, Left = 0, Top = 0, Content = root, Background = (Brush)System.Windows.Application.Current.FindResource("AppBackground") };
        System.Windows.Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            await view.PreviewAsync(route);
            // Awaiting an empty call at ApplicationIdle lets layout, binding and render work
            // queued by PreviewAsync run before the capture.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            root.UpdateLayout();
            // At 96 DPI the pixel size equals the grid's device-independent size, truncated to
            // int, so a width of 1124.6 becomes 1124.
            var bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor");
            Directory.CreateDirectory(folder);
            // File.Create overwrites any earlier capture of the same route.
            using var stream = File.Create(Path.Combine(folder, "DownloaderLayout-" + route + ".png"));
            encoder.Save(stream);
        };
        window.Show();
    }
}
