/*
 * Show of DesktopLayoutPreview: the main window over the fixture model, offline, on the Watch
 * page. The page is filled from the catalogue summary file the argument names, then the home, its
 * shelves scrolled, the library grid (whose top edge must meet the window) and the grid scrolled
 * are captured as PNGs under PelleNor\DesktopLayoutInspection in local app data, beside
 * report.json. Any exception writes report.json with passed false. The window ends the application
 * whatever the outcome.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static partial class DesktopLayoutPreview
{
    internal static void Show(string summaryPath)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "DesktopLayoutInspection");
        RunOffline(folder, model => new MainWindow(model), async (model, window) =>
        {
            // Layout and bindings queued by the previous step run before each capture.
            async Task Capture(string name)
            {
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                PlayerPolishPreview.Save((FrameworkElement)window.Content, Path.Combine(folder, name + ".png"));
            }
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
            return new { passed = true, signedIn = model.IsAuthenticated, section = model.CurrentSection, libraryTopEdge = true };
        });
    }
}
