/*
 * Show of DesktopLayoutPreview: the main window over the fixture model, offline, on the Watch
 * page. The page is filled from the catalogue summary file the argument names, then the home, its
 * shelves scrolled, the library grid (whose top edge must meet the window) and the grid scrolled
 * are captured as PNGs under PelleNor\DesktopLayoutInspection in local app data, beside
 * report.json. Any exception writes report.json with passed false. The window ends the application
 * whatever the outcome.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static partial class DesktopLayoutPreview
{
    internal static void Show(string summaryPath)
    {
        App.IsOfflineChatInspection = true;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "DesktopLayoutInspection");
        Directory.CreateDirectory(folder);
        var model = CreateFixtureModel();
        var window = new MainWindow(model);
        Application.Current.MainWindow = window;
        // Layout and bindings queued by the previous step run before each capture.
        async Task Capture(string name)
        {
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            PlayerPolishPreview.Save((FrameworkElement)window.Content, Path.Combine(folder, name + ".png"));
        }
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            try
            {
                await model.RestoreSessionAsync();
                model.NavigateCommand.Execute("Watch");
                var watch = window.WatchPage;
                await watch.InspectDesktopHomeAsync(summaryPath);
                await Capture("home");
                watch.InspectDesktopScroll(true);
                await Capture("home-shelves");
                watch.InspectDesktopLibrary();
                await Capture("library");
                watch.VerifyLibraryTopEdge();
                watch.InspectDesktopLibrary(true);
                await Capture("library-scrolled");
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, signedIn = model.IsAuthenticated, section = model.CurrentSection, libraryTopEdge = true }));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name, error = error.Message }));
            }
            finally { window.ExitApplication(); }
        };
        window.Show();
    }
}
