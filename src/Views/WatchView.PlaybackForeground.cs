/*
 * Tracks playback generations and whether playback is in the foreground. NewPlaybackGeneration
 * cancels refreshes and recovery and increments _playGeneration so older async work can tell it is
 * stale. SetPlaybackForeground saves position and pause state when playback leaves the foreground.
 * On return, if the player or PiP is showing, it starts a recovery tied to the current generation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    public void CancelPlaybackRecovery() => NewPlaybackGeneration();

    private void NewPlaybackGeneration()
    {
        CancelWatchRefresh();
        CancelDetailRefresh();
        _backgroundPaused = false;
        _backgroundPosition = 0;
        _playGeneration++;
        _recovery?.Cancel();
        _recovery = null;
    }

    public void SetPlaybackForeground(bool foreground)
    {
        // Repeating the same state does nothing, so repeated activations do not start overlapping
        // recoveries.
        if (_windowForeground == foreground) return;
        _windowForeground = foreground;
        if (!foreground)
        {
            _recovery?.Cancel();
            _recovery = null;
            if (!_videoHost.IsReady || _videoHost.IsLoading) return;
            // The native mpv thread keeps decoding when ObviRel is merely hidden.
            // Keep the user's real pause state and return at the exact second.
            MpvSnapshot snapshot = _videoHost.ReadSnapshot();
            // Skipped when the duration is unknown, so no zero position is saved.
            if (snapshot.Duration <= 0) return;
            _backgroundPosition = snapshot.Time;
            _backgroundPaused = snapshot.Paused;
            if (_playingEmbyItem is { } background) UpdateHomePlayback(background, snapshot.Time);
            ReportProgressInBackgroundAsync(snapshot);
            return;
        }
        if (PlayerPanel.Visibility == Visibility.Visible || _pipWindow is not null)
        {
            // Runs without being awaited. The source is kept in _recovery so leaving the
            // foreground or starting a new generation can cancel it.
            var source = new System.Threading.CancellationTokenSource();
            _recovery = source;
            _ = RecoverPlaybackAsync(_playGeneration, source);
        }
    }
}
