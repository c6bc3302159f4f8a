/*
 * Show of PlayerPolishPreview: hosts a WatchView offline in its own window and, once loaded, runs
 * the player's polish self-check, which writes its captures and player.json into the folder. Any
 * exception writes player.json with passed false and the error type instead. The view is always
 * prepared for shutdown before the application exits.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace PelleNor.Views;

internal static partial class PlayerPolishPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        var watch = new WatchView();
        var window = new Window { Title = "播放器细节离线核验", Width = 1100, Height = 760, Content = watch };
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            try { await watch.InspectPlayerPolishAsync(folder); }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(folder, "player.json"), JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name }));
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
