/*
 * Opens a preview window that shows the home view beside the navigation sidebar, using anonymous
 * sample data, and after loading steps the window through a fixed series of sizes at two heights.
 * At each size it waits for idle layout, records each card's width and vertical offset, then
 * re-measures eight more times. Any change in those values, or a card that extends past the panel,
 * throws. The measurements for every size are serialised to a JSON file in the local application
 * data folder, and the window is then moved to the top-left corner at width 1200.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNor.Controls;

namespace PelleNor.Views;

static class HomeLayoutPreview
{
    /// <summary>
    /// Must run on the UI thread, and the application resources must contain "AppBackground",
    /// because FindResource throws when a key is missing.
    /// </summary>
    internal static void Show()
    {
        // The bindings resolve against the anonymous object's property names, so these names must
        // match the paths the home view binds to.
        var home = new HomeView
        {
            DataContext = new
            {
                CurrentSection = "Home",
                IdentityName = "界面预览",
                CommunityConnectionText = "布局预览",
                BalanceText = "382,339",
                CommunityPreview = "本地界面检查",
                TodayInfo = new
                {
                    SyncStatus = "预览",
                    IncomeText = "675",
                    ExpenseText = "500",
                    NetText = "175",
                    RemainingDrops = "聊天 2 · 游戏 2",
                    FreeSpinsText = "0 次",
                    DropDetail = "账户数据实时同步",
                    MedalDurations = "聊天 · 游戏 · 观影"
                }
            }
        };
        // The shell shares the same data context, so the sidebar binds to the same sample data.
        var shell = new Grid { DataContext = home.DataContext };
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        shell.ColumnDefinitions.Add(new ColumnDefinition());
        shell.Children.Add(new NavigationSidebar());
        Grid.SetColumn(home, 1);
        shell.Children.Add(home);
        var window = new Window { Title = "OBVIREL 首页布局预览", Content = shell, Width = 980, Height = 760,
            UseLayoutRounding = true,
            Background = (Brush)Application.Current.FindResource("AppBackground") };
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            var results = new List<object>();
            // The widths rise to 1440 and then fall back, so most sizes are measured after both a
            // smaller and a larger previous size, which exposes layouts that depend on the path
            // taken to reach a size.
            foreach (double height in new[] { 680.0, 1000.0 })
                foreach (double width in new[] { 980.0, 1055, 1060, 1065, 1100, 1125, 1130, 1135, 1140, 1200, 1440, 1200, 1135, 1130, 1125, 1100, 980.0 })
                {
                window.Height = height;
                window.Width = width;
                // Awaiting an empty delegate at ApplicationIdle priority lets pending layout work
                // run before anything is measured.
                await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                home.UpdateLayout();
                // These lookups throw if a named element is missing or has a different type.
                var grid = (Grid)home.FindName("Overview")!;
                var cards = (AdaptiveCardPanel)home.FindName("GameCards")!;
                var today = (FrameworkElement)home.FindName("TodayCard")!;
                // The signature holds only width and Y, e.g.
                // "300.00,0.00;300.00,0.00;610.00,180.00", so horizontal movement alone does not
                // count as unstable.
                string signature = string.Join(";", cards.Children.Cast<FrameworkElement>()
                    .Select(c => c.ActualWidth.ToString("F2") + "," + c.TranslatePoint(new Point(), cards).Y.ToString("F2")));
                for (int pass = 0; pass < 8; pass++)
                {
                    await Task.Delay(20);
                    await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    home.UpdateLayout();
                    string repeated = string.Join(";", cards.Children.Cast<FrameworkElement>()
                        .Select(c => c.ActualWidth.ToString("F2") + "," + c.TranslatePoint(new Point(), cards).Y.ToString("F2")));
                    if (repeated != signature) throw new InvalidOperationException($"Unstable card arrangement at {width}×{height}");
                }
                // One pixel of tolerance is allowed: in an 800-wide panel, a right edge of 801
                // passes and 801.5 throws.
                if (cards.Children.Cast<FrameworkElement>().Any(c => c.TranslatePoint(new Point(), cards).X + c.ActualWidth > cards.ActualWidth + 1))
                    throw new InvalidOperationException("Card exceeds the content width.");
                // The stableFrames value is always 8, because any unstable pass has already thrown
                // before this point.
                results.Add(new
                {
                    windowHeight = height,
                    stableFrames = 8,
                    windowWidth = width,
                    contentWidth = grid.ActualWidth,
                    overviewHeight = grid.ActualHeight,
                    todayRow = Grid.GetRow(today),
                    cards = cards.Children.Cast<FrameworkElement>().Select(c =>
                        new
                        {
                            width = c.ActualWidth,
                            height = c.ActualHeight,
                            x = c.TranslatePoint(new Point(), cards).X,
                            y = c.TranslatePoint(new Point(), cards).Y
                        }).ToArray()
                });
                }
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor");
            Directory.CreateDirectory(directory);
            // The folder is created if it is missing, and any earlier inspection file is
            // overwritten.
            await File.WriteAllTextAsync(Path.Combine(directory, "HomeLayoutInspection.json"), System.Text.Json.JsonSerializer.Serialize(results));
            // Only the width and position are reset, so the height stays at the last measured
            // value of 1000.
            window.Width = 1200;
            window.Left = 0;
            window.Top = 0;
        };
        window.Show();
    }
}
