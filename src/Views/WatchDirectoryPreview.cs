/*
 * Runs a read-only check of the watch page's catalogue directory against the live library. It
 * restores the portal sign-in and reuses a stored library session or imports one from the cloud
 * configuration, loads the hybrid catalogue, then downloads, checks and installs its directory
 * database, every progress step shown in the watch page's installation panel (the panel that
 * WatchInstallationPreview shows with simulated progress). The panel is saved as directory.png and
 * the hybrid home as home.png; report.json is written on pass and on fail, with the stage reached.
 * The view is prepared for shutdown before the application exits.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

internal static class WatchDirectoryPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        var watch = new WatchView();
        var window = new Window { Title = "观影目录数据库 · 只读实机核验", Width = 1440, Height = 1100, Content = watch };
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            var stage = "restore";
            try
            {
                // One five-minute token covers every network call; on expiry the catch records the
                // stage reached.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                var token = timeout.Token;
                using var portal = new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"));
                var profile = await portal.RestoreSessionAsync(token);
                using var emby = new EmbyService(new WatchHybridPreview.MemoryStore());
                var session = WatchHybridPreview.ReadSession();
                if (session is null)
                {
                    var cloud = await portal.GetEmbyCloudAsync(token) ?? throw new InvalidOperationException("No cloud config");
                    session = await emby.ImportCloudAsync(cloud, cloud.ServerUrl, token);
                }
                stage = "hybrid";
                // A new GUID subfolder means every run starts with no directory database.
                var hybrid = new EmbyHybridCatalog(emby, portal, session, profile.Uid, Path.Combine(Path.GetTempPath(), "ObviRelDirectoryReadOnly", Guid.NewGuid().ToString("N")));
                if (!await hybrid.LoadAsync(token) || !await hybrid.RefreshAsync(token)) throw new InvalidOperationException("Summary unavailable");
                stage = "directory";
                hybrid.Directory.ProgressChanged += progress => window.Dispatcher.BeginInvoke(() => watch.InspectDirectoryInstallation(progress));
                if (!await hybrid.SyncDirectoryAsync(token) || hybrid.Directory.LastError.Length > 0) throw new InvalidOperationException("Directory unavailable: " + hybrid.Directory.LastError);
                await Task.Delay(300, token);
                watch.SaveInstallationPreview(Path.Combine(folder, "directory.png"));
                stage = "home";
                await watch.InspectHybridHomeAsync(session, hybrid);
                await Task.Delay(800, token);
                PlayerPolishPreview.Save(watch, Path.Combine(folder, "home.png"));
                var directory = hybrid.Directory;
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, liveReadOnly = true, version = directory.Version, works = directory.Manifest?.Works.Length, payloadRequests = directory.PayloadRequests, payloadBytes = directory.PayloadBytes, summaryEntries = hybrid.Snapshot?.Items.Length }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, stage, errorType = error.GetType().Name }));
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
