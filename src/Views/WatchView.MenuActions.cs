/*
 * Builds the actions behind the player's context menu and the resume list's buttons, and searches
 * one server for the same title or episode. AddMenuItem turns each Func<Task> into a menu entry
 * that reports failures in the status text and reveals the player controls afterwards. The small
 * factory methods build those actions: they set pickers, set video host properties, or update
 * _rate, _aspect and _sleepDeadline. The resume handlers play, restart, show details or hide an
 * entry, and hiding saves the entry's grouping key in local preferences.
 * SearchMultiEmbySessionAsync shares a semaphore with other searches to limit how many run at
 * once, and gives each server seven seconds.
 */
using DiscUtils.Udf;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
   private async Task<EmbyItem[]> SearchMultiEmbySessionAsync(
       EmbySession session,
       EmbyItem item,
       bool episode,
       SemaphoreSlim slots,
       CancellationToken token)
   {
      // The wait comes before the try, so the finally releases only a slot that was taken; if the
      // wait is cancelled, the exception propagates and nothing is released.
      await slots.WaitAsync(token);
      try
      {
         using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
         // The linked source ends this server's calls after seven seconds or when the caller
         // cancels, whichever comes first.
         timeout.CancelAfter(TimeSpan.FromSeconds(7));
         // Search by a normalized title, then keep only rows of the same work.
         var search = EmbyGrouping.SearchTitle(item);
         // An empty normalized title has nothing to match, so the server is not queried.
         if (search.Length == 0)
         {
            return Array.Empty<EmbyItem>();
         }
         var searched = await _emby.SearchAsync(session, search, timeout.Token);
         var found = searched
             .Where(row => EmbyMultiServer.SameWork(item, row))
             .Take(8)
             .ToArray();
         // Results are tagged with the session's source label, or with "ObviRel" when that label
         // is empty.
         var label = session.SourceLabel.Length > 0 ? session.SourceLabel : "ObviRel";
         if (!episode)
         {
            return found.Select(row => EmbyMultiServer.Tag(row, session.SourceAccountId, label)).ToArray();
         }

         var episodes = new List<EmbyItem>();
         // In episode mode only matched series are kept; from each one, episodes with the same
         // season and index numbers as the item are gathered, so a series on two servers can yield
         // two episodes.
         foreach (var series in found.Where(row => row.Type == "Series"))
         {
            episodes.AddRange((await _emby.GetEpisodesAsync(session, series.Id, timeout.Token))
                .Where(row => row.SeasonNumber == item.SeasonNumber && row.IndexNumber == item.IndexNumber));
         }
         return episodes.Select(row => EmbyMultiServer.Tag(row, session.SourceAccountId, label)).ToArray();
      }
      catch (Exception) when (!token.IsCancellationRequested)
      {
         // A timeout or server error gives an empty result for this server only; when the caller's
         // token is cancelled, the filter is false and the exception propagates.
         return Array.Empty<EmbyItem>();
      }
      finally
      {
         slots.Release();
      }
   }

   private void PlayerMenu_Opened(object sender, RoutedEventArgs e) => _playerMenuOpen = true;

   private void PlayerMenu_Closed(object sender, RoutedEventArgs e)
   {
      // Only the menu recorded as active reacts when it closes. Once the pointer has left the view
      // (read from the pointer's position, as the menu's popup held it until now), the controls
      // hide at once instead of showing again; picture-in-picture keeps its own controls.
      if (!ReferenceEquals(_activePlayerMenu, sender)) return;
      _playerMenuOpen = false;
      if (_pipWindow is null && !new Rect(RenderSize).Contains(Mouse.GetPosition(this))) { PlayerHeader.Visibility = PlayerTransport.Visibility = Visibility.Collapsed; return; }
      RevealPlayerControls();
   }

   private void AddMenuItem(
       ContextMenu menu,
       string title,
       Func<Task> action,
       bool selected = false,
       bool isEnabled = true)
   {
      // Only the selected entry is checkable, so it shows a checkmark and clicking the others does
      // not toggle them.
      var item = new MenuItem { Header = title, IsCheckable = selected, IsChecked = selected, IsEnabled = isEnabled };
      item.Click += async (_, _) =>
      {
         try
         {
            await action();
         }
         catch (Exception ex)
         {
            // The click handler is async void, so errors are shown here rather than rethrown.
            PlaybackStatusText.Text = ex.Message;
         }
         finally
         {
            RevealPlayerControls();
         }
      };
      menu.Items.Add(item);
   }

   private Func<Task> PlayerSettingsAction(Button button, RoutedEventArgs e) => () =>
   {
      PlayerSettings_Click(button, e);
      return Task.CompletedTask;
   };

   private Func<Task> PlayEmbyItemAction(EmbyItem item) => () => PlayEmbyItemAsync(item, null);

   private Func<Task> PlayLocalAction(int position) => () => PlayLocalAtIndexAsync(position);

   private Func<Task> OpenTrackFileAction(bool subtitle, Button button, RoutedEventArgs e) => () =>
   {
      if (subtitle)
      {
         OpenSubtitle_Click(button, e);
      }
      else
      {
         OpenAudio_Click(button, e);
      }
      return Task.CompletedTask;
   };

   private Func<Task> SelectSourceAction(EmbySourceChoice source) => () =>
   {
      PlaybackSourcePicker.SelectedItem = source;
      return Task.CompletedTask;
   };

   /// <summary>
   /// Plays the same item again from the current playback time, but with the chosen variant's media
   /// source.
   /// </summary>
   private Func<Task> PlayVariantAction(EmbyItem item, EmbyPlaybackVariant variant) => () =>
       PlayEmbyItemAsync(item with { ResumeSeconds = _videoHost.ReadSnapshot().Time }, variant.MediaSourceId);

   private Func<Task> SelectTrackAction(bool subtitle, MpvTrack track) => () =>
   {
      if (subtitle)
      {
         SubtitleTrackPicker.SelectedItem = track;
      }
      else
      {
         AudioTrackPicker.SelectedItem = track;
      }
      return Task.CompletedTask;
   };

   private Func<Task> SetRateAction(double rate) => async () =>
   {
      await _videoHost.SetPropertyAsync("speed", rate);
      _rate = rate;
      SpeedLabel.Text = $"{rate:0.##}×";
   };

   private Func<Task> SetAspectAction(string value) => async () =>
   {
      // With "stretch", keepaspect is false and panscan is 0; with "fill", keepaspect is true and
      // panscan is 1; any other value gives true and 0.
      await _videoHost.SetPropertyAsync("video-aspect-override", "-1");
      await _videoHost.SetPropertyAsync("keepaspect", value != "stretch");
      await _videoHost.SetPropertyAsync("panscan", value == "fill" ? 1 : 0);
      _aspect = value;
   };

   private Func<Task> SeekAction(double time) => () => _videoHost.SeekAsync(time, true);

   private Func<Task> SleepAction(int minutes) => () =>
   {
      // Zero clears the timer and restores the label; 30 sets a deadline thirty minutes from now
      // in UTC and shows "30m".
      _sleepDeadline = minutes != 0 ? DateTime.UtcNow.AddMinutes(minutes) : null;
      SleepLabel.Text = minutes == 0 ? "定时" : $"{minutes}m";
      return Task.CompletedTask;
   };

   private EmbyItem ParseCatalogEntry(EmbySession session, (JsonElement Entry, string Work) entry) =>
       _emby.ParseCatalogItem(entry.Entry, session, entry.Work);

   private bool IsLibraryVisible(EmbyLibrary library) => !_libraryLayout.Hidden.Contains(library.Id);

   /// <summary>
   /// The library id comes from the map entry for the item's id; when there is none, the current
   /// one is kept.
   /// </summary>
   private static EmbyItem MapEpisodeLibrary(Dictionary<string, string> map, EmbyItem item) =>
       EmbyEpisodeIdentity.PlaybackEpisode(item with { LibraryId = map.GetValueOrDefault(item.Id, item.LibraryId) });

   private static EmbyItem WithLibrary(EmbyLibrary library, EmbyItem item) => item with { LibraryId = library.Id };

   private RoutedEventHandler ResumePlayHandler(EmbyItem item) => async (_, _) =>
       await PlayEmbyItemAsync(item, null);

   /// <summary>
   /// A row is dropped only when both the server account and the id match, so the same id on
   /// another server still counts as an alternative.
   /// </summary>
   private static Func<EmbyItem, bool> OtherThan(EmbyItem item) => row =>
       row.ServerAccountId != item.ServerAccountId || row.Id != item.Id;

   private RoutedEventHandler ResumeRestartHandler(EmbyItem item) => async (_, _) =>
       await PlayEmbyItemAsync(item with { ResumeSeconds = 0d }, null);

   private RoutedEventHandler ResumeDetailHandler(EmbyItem item) => async (_, _) =>
       await ShowDetailAsync(item);

   private RoutedEventHandler ResumeHideHandler(EmbyItem item) => (_, _) =>
   {
      // Distinct keeps the saved list free of repeats when the same title is hidden twice.
      LocalPreferences.Save<string[]>(
          ResumeHiddenKey,
          LocalPreferences.Read<string[]>(ResumeHiddenKey, Array.Empty<string>())
              .Append(EmbyGrouping.Key(item))
              .Distinct()
              .ToArray());
      // ToArray takes a snapshot, so rows are removed without changing the collection while it is
      // enumerated; every row with the same grouping key is removed.
      foreach (var row in _resumeItems.Where(row => EmbyGrouping.Key(row) == EmbyGrouping.Key(item)).ToArray())
      {
         _resumeItems.Remove(row);
      }
      if (MultiEmbyEnabled)
      {
         // In multi-server mode the merged presentation is rebuilt, so it reflects the removal.
         ApplyMultiEmbyPresentation();
      }
      ResumeCountText.Text = $"{_resumeItems.Count} 部";
      ResumeEmptyText.Visibility = _resumeItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
   };

   private RoutedEventHandler AlternativePlayHandler(EmbyItem alternative) => async (_, _) =>
       await PlayEmbyItemAsync(alternative, null);
}
