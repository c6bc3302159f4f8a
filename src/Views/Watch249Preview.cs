/*
 * Checks the watch page's poster loading offline, against the loopback ArtworkFixtureServer. A
 * wall of RemoteImage posters, each address shown twice plus one slow and one missing address,
 * scrolls under its own ArtworkLoadGate as the watch page's lists do. Once every address has been
 * asked for, the wall is taken out and put back: nothing may be asked for again, no address more
 * than once, never more than the gate's three at a time, and the memory cache must hold every
 * poster yet stay within its entry bound when flooded. wall.png and report.json are written into
 * the folder, report.json with passed false on a failed check. The application then shuts down.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Services;

namespace PelleNor.Views;

internal static class Watch249Preview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        using var png = new MemoryStream();
        Application.GetResourceStream(new Uri("pack://application:,,,/PelleNor;component/Assets/Design/BrandNight.png")).Stream.CopyTo(png);
        var server = new ArtworkFixtureServer(png.ToArray());
        ArtworkImageCache.InspectionClear();
        const int posters = 24;
        var addresses = Enumerable.Range(0, posters * 2).Select(i => $"/poster-{i % posters}.png").Append("/slow").Append("/missing").ToArray();
        var wall = new WrapPanel();
        foreach (var address in addresses) wall.Children.Add(new RemoteImage { SourceUrl = server.BaseUrl + address, Width = 120, Height = 180, Margin = new Thickness(6) });
        var scroll = new ScrollViewer { Content = wall };
        // The gate reaches every poster through the inherited property; scrolling restarts its
        // quiet period, as on the watch page.
        var gate = new ArtworkLoadGate();
        ArtworkLoadGate.SetGate(scroll, gate);
        scroll.ScrollChanged += (_, e) => { if (Math.Abs(e.VerticalChange) > .01) gate.Moved(); };
        var window = new Window { Title = "观影海报加载离线核验", Width = 1100, Height = 760, Content = scroll };
        window.SetResourceReference(Window.BackgroundProperty, "AppBackground");
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            try
            {
                scroll.ScrollToEnd();
                scroll.ScrollToHome();
                // Waits up to ten seconds for every distinct address, then for the last replies.
                var distinct = addresses.Distinct().Count();
                for (var tick = 0; tick < 100 && server.Counts.Count < distinct; tick++) await Task.Delay(100);
                await Task.Delay(1000);
                var first = server.Counts.ToDictionary(p => p.Key, p => p.Value);
                scroll.Content = null;
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                scroll.Content = wall;
                await Task.Delay(1000);
                var shown = wall.Children.OfType<RemoteImage>().Count(image => image.Source is not null);
                if (first.Count != distinct || first.Values.Any(count => count != 1)) throw new InvalidOperationException("Posters asked for more than once or not at all: " + JsonSerializer.Serialize(first));
                if (server.Counts.Sum(p => p.Value) != first.Values.Sum()) throw new InvalidOperationException("Cached posters asked for again");
                if (server.MaxActive > 3) throw new InvalidOperationException($"{server.MaxActive} posters loaded at once");
                if (shown != addresses.Length - 1) throw new InvalidOperationException($"{shown} of {addresses.Length - 1} posters shown");
                var cached = ArtworkImageCache.InspectionStats;
                if (cached.Count != distinct - 1) throw new InvalidOperationException($"{cached.Count} posters in memory");
                PlayerPolishPreview.Save(scroll, Path.Combine(folder, "wall.png"));
                // Floods the memory cache with copies of one shown poster under new addresses.
                var sample = (BitmapImage)wall.Children.OfType<RemoteImage>().First().Source;
                for (var i = 0; i < 600; i++) ArtworkImageCache.InspectionRemember(new Uri($"{server.BaseUrl}/flood-{i}.png"), "public", sample);
                var flooded = ArtworkImageCache.InspectionStats;
                if (flooded.Count > 500) throw new InvalidOperationException($"Memory cache grew to {flooded.Count} entries");
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, offline = true, requests = first, maxActive = server.MaxActive, shown, memoryEntries = cached.Count, memoryCost = cached.Cost, floodedEntries = flooded.Count }));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name, error = error.Message }));
            }
            finally
            {
                server.Dispose();
                Application.Current.Shutdown();
            }
        };
        window.Show();
    }
}
