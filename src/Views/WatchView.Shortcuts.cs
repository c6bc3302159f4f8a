/*
 * Drives the playback screen: it syncs the audio and subtitle pickers with the player's track
 * list, maps keys to pause, seek, volume and fullscreen, and tears playback down on exit.
 * RefreshTracksAsync rebuilds the picker lists from _videoHost and raises _suppressTrackSelection
 * while it sets the selections. The key handler and the fullscreen button share _playerFullscreen
 * and the picture-in-picture state. PrepareForShutdownAsync stops timers and requests, then the
 * player, then disposes the relay, disc and Emby client, in that order.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private async Task RefreshTracksAsync()
    {
        var tracks = await _videoHost.GetTracksAsync();
        // Bail out while a picker is open so its list is not replaced under the user.
        if (AudioTrackPicker.IsDropDownOpen || SubtitleTrackPicker.IsDropDownOpen) return;
        var audio = tracks.Where(track => track.Type == "audio").ToArray();
        var subtitles = tracks.Where(track => track.Type == "sub").ToArray();
        // Skip(1) leaves out the "off" entry at index 0, so the comparison covers only real
        // subtitle tracks.
        if (_audioTracks.SequenceEqual(audio) && _subtitleTracks.Skip(1).SequenceEqual(subtitles))
            return;
        // Set while the lists and selections change, and cleared in finally even if an update
        // throws.
        _suppressTrackSelection = true;
        try
        {
            _audioTracks.Clear();
            foreach (var track in audio) _audioTracks.Add(track);
            AudioTrackPicker.IsEnabled = _audioTracks.Count > 0;
            // Prefer the active track, then the default one; null if neither exists.
            AudioTrackPicker.SelectedItem = _audioTracks.FirstOrDefault(track => track.IsSelected)
                ?? _audioTracks.FirstOrDefault(track => track.IsDefault);

            _subtitleTracks.Clear();
            // Placeholder with id 0, always first, so subtitles can be switched off.
            _subtitleTracks.Add(new MpvTrack(0, "sub", "", "关闭字幕", "", false, false, false));
            foreach (var track in tracks.Where(track => track.Type == "sub")) _subtitleTracks.Add(track);
            SubtitleTrackPicker.IsEnabled = tracks.Any(track => track.Type == "sub");
            // With no active subtitle track, the "off" entry is selected.
            SubtitleTrackPicker.SelectedItem = _subtitleTracks.FirstOrDefault(track => track.IsSelected)
                ?? _subtitleTracks[0];
        }
        finally { _suppressTrackSelection = false; }
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        // Leave picture-in-picture first so the toggle acts on the normal window.
        if (_pipWindow != null) RestorePictureInPicture(activate: true);
        _playerFullscreen = !_playerFullscreen;
        FullscreenButton.ToolTip = _playerFullscreen ? "退出全屏（Esc）" : "全屏（F）";
        // Only the flag and tooltip change here; listeners receive the new state.
        FullscreenRequested?.Invoke(_playerFullscreen);
    }

    private async void WatchRoot_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only handle when the player is visible and ready
        if (!_videoHost.IsReady || !PlayerSurfaceVisible || _playerMenuOpen) return;
        // Don't steal keys during text input
        var focused = Keyboard.FocusedElement;
        if (focused is TextBox || focused is PasswordBox) return;

        // Escape is not in this list, so it still reaches other handlers.
        bool handled = e.Key is Key.Space or Key.Left or Key.Right
            or Key.Up or Key.Down or Key.F;
        if (handled)
            e.Handled = true;

        try
        {
            switch (e.Key)
            {
                case Key.Space:
                    // Holding Space produces repeat events; only the first one toggles pause.
                    if (e.IsRepeat) break;
                    try
                    {
                        await _videoHost.TogglePauseAsync();
                    }
                    catch (Exception toggleError)
                    {
                        PlaybackStatusText.Text = toggleError.Message;
                    }
                    e.Handled = true;
                    break;
                case Key.Left:
                    await SeekRelativeAsync(-10);
                    e.Handled = true;
                    break;
                case Key.Right:
                    await SeekRelativeAsync(10);
                    e.Handled = true;
                    break;
                case Key.Up:
                    // In bitstream mode, audio volume cannot be changed here, so only a message is
                    // shown.
                    if (_videoHost.IsBitstream)
                    {
                        ShowPlayerFeedback("源码直通：请在功放上调节音量");
                        break;
                    }
                    // Steps of 5 are clamped to 0–130, e.g. 128 + 5 = 133 becomes 130.
                    VolumeSlider.Value = Math.Clamp(_videoHost.ReadSnapshot().Volume + 5, 0, 130);
                    await _videoHost.SetMuteAsync(false);
                    ShowPlayerFeedback($"音量 {VolumeSlider.Value:0}%");
                    break;
                case Key.Down:
                    if (_videoHost.IsBitstream)
                    {
                        ShowPlayerFeedback("源码直通：请在功放上调节音量");
                        break;
                    }
                    VolumeSlider.Value = Math.Clamp(_videoHost.ReadSnapshot().Volume - 5, 0, 130);
                    await _videoHost.SetMuteAsync(false);
                    ShowPlayerFeedback($"音量 {VolumeSlider.Value:0}%");
                    break;
                case Key.F:
                    Fullscreen_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Escape:
                    if (_playerFullscreen) Fullscreen_Click(this, new RoutedEventArgs());
                    break;
            }
        }
        catch (Exception ex)
        {
            PlaybackStatusText.Text = "播放快捷键操作失败：" + ex.Message;
        }
    }

    public async Task PrepareForShutdownAsync()
    {
        NewPlaybackGeneration();
        _refreshTimer.Stop();
        _autoCloudRequest?.Cancel();
        RestorePictureInPicture(activate: false);
        _timer.Stop();
        _watchDropTimer.Stop();
        await StopEmbyReportAsync();
        // A failing stop is ignored so the remaining resources are still released.
        try { await _videoHost.StopAsync(); } catch { }
        _mediaRelay?.Dispose();
        // Disposed on the thread pool so the UI thread is not blocked.
        if (_remoteDisc != null) await Task.Run(_remoteDisc.Dispose);
        // Disposed last, after StopEmbyReportAsync has completed.
        _emby.Dispose();
    }

    private static string FormatTime(double seconds) => EmbyItem.FormatTime(seconds);
}
