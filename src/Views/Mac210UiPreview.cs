/*
 * The watch page's interface revision check, offline: a WatchView alone in a window runs its
 * scripted check over an inline two-version catalogue (version order, season filtering, the dark
 * palette, the back button and the restored grid position), which ends with the detail open on
 * season 2. That screen is saved as mac210.png with report.json; a failed check writes
 * report.json with passed false and its message instead. The view is prepared for shutdown before
 * the application exits.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static class Mac210UiPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        var watch = new WatchView();
        var window = new Window { Title = "观影界面修订离线核验", Width = 1280, Height = 820, Content = watch };
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            try
            {
                await watch.InspectMac210Async();
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                PlayerPolishPreview.Save(watch, Path.Combine(folder, "mac210.png"));
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, offline = true, versionOrder = true, seasonFilter = true, darkPalette = true, scrollRestored = true }));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name, error = error.Message }));
            }
            finally
            {
                await watch.PrepareForShutdownAsync();
                Application.Current.Shutdown();
            }
        };
        window.Show();
    }
}
