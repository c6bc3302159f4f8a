/*
 * Opens a standalone window that hosts a WatchView, runs its remote resume inspection once the
 * window has loaded, then shuts the application down. Any exception becomes a resume.json with
 * passed false and the exception type name. The view is always prepared for shutdown before
 * Application.Shutdown runs.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using PelleNor.ViewModels;
using PelleNor.Views;

namespace PelleNor.Views;

internal static class ResumeLivePreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        // Created up front so the failure file can be written even if the inspection throws at
        // once.
        Directory.CreateDirectory(folder);
        var view = new WatchView();
        var window = new Window {
            Title = "真实 Emby 续播只读诊断",
            Width = 1000,
            Height = 680,
            Content = view
        };
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) => {
            try
            {
                await view.InspectRemoteResumeAsync(folder);
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(folder, "resume.json"), JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name }));
            }
            finally
            {
                await view.PrepareForShutdownAsync();
                Application.Current.Shutdown();
            }
        };
        window.Show();
    }
}
