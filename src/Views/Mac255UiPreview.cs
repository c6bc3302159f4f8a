/*
 * The desktop interface revision check, offline: the main window over the fixture model shows
 * each section the sidebar offers, first in the Light and then in the Dark appearance, and each
 * is saved as SECTION-MODE.png into the folder with report.json listing the captures. Any
 * exception writes report.json with passed false and the step reached instead. The earlier
 * appearance is restored and the window ends the application whatever the outcome.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using PelleNor.Services;

namespace PelleNor.Views;

internal static class Mac255UiPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        var model = DesktopLayoutPreview.CreateFixtureModel();
        var window = new MainWindow(model);
        Application.Current.MainWindow = window;
        var previous = AppAppearance.Mode;
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            var captures = new List<string>();
            var stage = "restore";
            try
            {
                await model.RestoreSessionAsync();
                if (!model.HasWorkspace) throw new InvalidOperationException(model.Message);
                foreach (var mode in new[] { "Light", "Dark" })
                {
                    AppAppearance.Set(mode);
                    foreach (var section in new[] { "Home", "Chat", "Games", "Watch", "Resources", "Wallet" })
                    {
                        stage = section + "-" + mode;
                        model.NavigateCommand.Execute(section);
                        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                        PlayerPolishPreview.Save((FrameworkElement)window.Content, Path.Combine(folder, stage + ".png"));
                        captures.Add(stage);
                    }
                }
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, offline = true, captures }));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, stage, errorType = error.GetType().Name, error = error.Message }));
            }
            finally
            {
                AppAppearance.Set(previous);
                window.ExitApplication();
            }
        };
        window.Show();
    }
}
