/*
 * Runs the resume check through the full main window. A fixture model restores its session and
 * navigates to Watch, then the Watch page's inspection writes into the folder. Any exception
 * instead writes main.json with passed false and the error type. ExitApplication runs whatever the
 * outcome.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using PelleNor.ViewModels;
using PelleNor.Views;

namespace PelleNor.Views;

internal static class ResumeMainPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        var model = DesktopLayoutPreview.CreateFixtureModel();
        var window = new MainWindow(model);
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) => {
            try
            {
                await model.RestoreSessionAsync();
                model.NavigateCommand.Execute("Watch");
                await window.WatchPage.InspectMainResumeAsync(folder);
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(folder, "main.json"), JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name }));
            }
            finally
            {
                window.ExitApplication();
            }
        };
        window.Show();
    }
}
