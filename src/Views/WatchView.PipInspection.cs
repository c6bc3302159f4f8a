/*
 * Builds the array of playable items for the watch view and runs a scripted self-check of the
 * embedded player. The catalogue loader either syncs a local catalogue store, or walks each
 * included library in turn and waits for refresh to go idle before each fetch. The self-check
 * drives the view like a user would: it changes speed, reloads media, detaches to the mini player,
 * navigates away, pauses and restores. Each stage appends a record to a JSON report, and the first
 * failed check ends the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;
using Point = System.Windows.Point;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    /// <summary>
    /// The full-catalogue path is used only when the preference is on and the cloud model exists
    /// and is authenticated. In every other case, including an unauthenticated model, it falls
    /// through to the per-library fetch.
    /// </summary>
    private async Task<EmbyItem[]> LoadCatalogItemsAsync(EmbySession session, long uid, CancellationToken token)
    {
        if (LocalPreferences.Read<bool>("watch.legacyFullCatalog.enabled", false))
        {
            MainViewModel model = _cloudModel;
            if (model != null && model.IsAuthenticated)
            {
                EmbyCatalogStore store = new EmbyCatalogStore(session, uid, null);
                EmbyCatalogSync sync = new EmbyCatalogSync(model.Portal, session, store);
                // The sync has to finish before Home and LibraryMap are read, because both read
                // from the store that the sync fills.
                await sync.RunAsync(token, null, WaitRefreshIdleAsync);
                var home = store.Home();
                var map = store.LibraryMap();
                // Entries that ParseCatalogEntry cannot turn into an EmbyItem are dropped by
                // OfType before the library mapping is applied.
                return home.Cached.Values
                    .Select(entry => ParseCatalogEntry(session, entry))
                    .OfType<EmbyItem>()
                    .Select(item => MapEpisodeLibrary(map, item))
                    .ToArray();
            }
        }

        List<EmbyItem> items = new List<EmbyItem>();
        foreach (EmbyLibrary library in _libraries.Where(IsLibraryVisible))
        {
            // Each library fetch waits for refresh to go idle first, so the fetches run one after
            // another and never overlap a refresh.
            await WaitRefreshIdleAsync(token);
            IReadOnlyList<EmbyItem> libraryItems = await _emby.GetLibraryItemsAsync(session, library.Id, token);
            items.AddRange(libraryItems.Select(item => WithLibrary(library, item)));
        }
        // The same item can come back from more than one library, so only the first occurrence of
        // each Id is kept, in library order. It is then mapped through PlaybackEpisode.
        return (from i in items.DistinctBy((EmbyItem i) => i.Id)
            select EmbyEpisodeIdentity.PlaybackEpisode(i)).ToArray();
    }

    /// <summary>
    /// Each stage adds an anonymous record to results, and stage values run in order from
    /// speed-reload to close-return. A thrown check skips every later stage and adds one failure
    /// record that holds the full exception text.
    /// </summary>
    internal async Task InspectPictureInPictureAsync()
    {
        List<object> results = new List<object>();
        string reportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "pip-validation.json");
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
        // Writing an empty JSON array first means a stale report from an earlier run never
        // survives. The file stays valid JSON if the run stops before the final write.
        File.WriteAllText(reportPath, "[]");
        try
        {
            string samplePath = "\\\\Mac\\Home\\Downloads\\obvirel\\PelleNor\\tools\\fixtures\\sample.mp4";
            await OpenMediaFilesAsync([samplePath]);
            await Task.Delay(1500);
            await _videoHost.SetPropertyAsync("loop-file", "inf");
            _rate = 1.5;
            await ApplyPlaybackRateAsync();
            // The same file is opened a second time, on purpose, to test that the 1.5 rate set
            // above survives a media reload.
            await OpenMediaFilesAsync([samplePath]);
            JsonElement speedValue = await _videoHost.GetPropertyAsync("speed");
            double speed = speedValue.GetDouble();
            // The player's speed property may differ from 1.5 by up to 0.01. The label must match
            // the exact text.
            if (Math.Abs(speed - 1.5) > 0.01 || SpeedLabel.Text != "1.5×")
            {
                throw new Exception("Playback speed reset after media reload");
            }
            results.Add(new
            {
                stage = "speed-reload",
                actual = speed,
                label = SpeedLabel.Text
            });

            MpvSnapshot before = _videoHost.ReadSnapshot();
            // The snapshot and the instance identity are captured before detaching. Later stages
            // compare against them to prove that the same player kept running and was never
            // recreated.
            Guid? instance = _videoHost.InstanceIdentity;
            MiniPlayer_Click(this, new RoutedEventArgs());
            await Task.Delay(1500);
            results.Add(new
            {
                stage = "detached",
                ready = _videoHost.IsReady,
                window = _pipWindow?.IsVisible,
                time = _videoHost.ReadSnapshot().Time
            });
            if (!_videoHost.IsReady || _pipWindow?.IsVisible != true || _videoHost.InstanceIdentity != instance)
            {
                throw new Exception("Detached player unavailable");
            }

            // The controls are toggled twice, and each toggle must flip visibility: first to
            // Collapsed, then back to Visible.
            TogglePipControls();
            if (_pipControls == null || _pipControls.Visibility != Visibility.Collapsed)
            {
                throw new Exception("PiP controls did not hide");
            }
            TogglePipControls();
            if (_pipControls == null || _pipControls.Visibility != Visibility.Visible)
            {
                throw new Exception("PiP controls did not show");
            }
            results.Add(new
            {
                stage = "pip-controls",
                toggle = true
            });

            if (DataContext is MainViewModel model)
            {
                model.NavigateCommand.Execute("Chat");
            }
            else
            {
                // With no MainViewModel there is nothing to navigate with, so hiding the view
                // stands in for leaving the page.
                Visibility = Visibility.Collapsed;
            }
            await Task.Delay(3000);
            MpvSnapshot away = _videoHost.ReadSnapshot();
            results.Add(new
            {
                stage = "main-chat",
                mainWatchVisible = IsVisible,
                playerVisible = PlayerSurfaceVisible,
                time = away.Time,
                paused = away.Paused
            });
            // After 3000 ms away, playback must have advanced by at least 0.1 s since before. It
            // must also be unpaused, with a positive duration, while the main view is hidden and
            // the player surface is still visible.
            if (IsVisible || !PlayerSurfaceVisible || away.Paused || away.Duration <= 0.0 || Math.Abs(away.Time - before.Time) < 0.1)
            {
                throw new Exception("PiP did not survive main navigation");
            }

            // A second toggle is needed to resume playback, so a paused player is not left running
            // through the 15 s soak.
            await _videoHost.TogglePauseAsync();
            await Task.Delay(300);
            if (!_videoHost.ReadSnapshot().Paused)
            {
                throw new Exception("PiP pause failed");
            }
            await _videoHost.TogglePauseAsync();
            await Task.Delay(15000);

            // This undoes the collapse done above, for the case where there was no view model.
            if (DataContext == null)
            {
                Visibility = Visibility.Visible;
            }
            RestorePictureInPicture(true);
            await Task.Delay(2000);
            MpvSnapshot restored = _videoHost.ReadSnapshot();
            results.Add(new
            {
                stage = "restored",
                ready = _videoHost.IsReady,
                windowClosed = _pipWindow == null,
                mainWatchVisible = IsVisible,
                time = restored.Time,
                sameInstance = instance == _videoHost.InstanceIdentity
            });
            // Restoring must close the mini window, show the main view again and keep the same
            // player instance ready.
            if (!_videoHost.IsReady || _pipWindow != null || !IsVisible || instance != _videoHost.InstanceIdentity)
            {
                throw new Exception("Restore failed");
            }

            // The player is detached once more, so that closing the window directly can be checked
            // to hand playback back to the main view.
            MiniPlayer_Click(this, new RoutedEventArgs());
            await Task.Delay(500);
            _pipWindow?.Close();
            await Task.Delay(500);
            if (_pipWindow != null || !_videoHost.IsReady)
            {
                throw new Exception("Close did not return to main");
            }
            results.Add(new
            {
                stage = "close-return",
                success = true
            });
        }
        catch (Exception ex)
        {
            results.Add(new
            {
                stage = "failure",
                message = ex.ToString()
            });
        }
        // The directory is created again before the final write, which runs after both success and
        // failure.
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
        File.WriteAllText(reportPath, JsonSerializer.Serialize(results));
    }
}
