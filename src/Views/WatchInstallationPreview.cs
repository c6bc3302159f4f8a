/*
 * Shows the watch screen's database download panel with simulated progress. It first shows a
 * partial state; only when a folder is given does it then save a PNG, switch to a completed state
 * and save a second PNG. No data is downloaded, and the window is left open rather than shut down.
 */
using PelleNor.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace PelleNor.Views;

internal static class WatchInstallationPreview
{
    public static void Show(string? folder = null)
    {
        App.IsOfflineChatInspection = true;
        var watch = new WatchView();
        var window = new Window
        {
            Title = "PelleNor · 数据库下载界面验证（模拟进度）",
            Width = 1100,
            Height = 800,
            Content = watch
        };
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            watch.InspectDirectoryInstallation(new DirectoryInstallationProgress("下载、解压并校验（界面演示）", 1_800, 3_731, true, false, false));
            // Without a folder the partial state stays on screen and no file is written.
            if (folder is null) return;
            await Task.Delay(500);
            watch.SaveInstallationPreview(Path.Combine(folder, "download.png"));
            watch.InspectDirectoryInstallation(new DirectoryInstallationProgress("数据库已下载并启用（界面演示）", 3_731, 3_731, true, true, false));
            await Task.Delay(300);
            watch.SaveInstallationPreview(Path.Combine(folder, "complete.png"));
        };
        window.Show();
    }
}
