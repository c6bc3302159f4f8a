/*
 * Helpers for WatchView that decide whether async work is still current and that build home-screen
 * entries, menu notices and season titles. Each staleness check compares a captured request's
 * counters, session and token with the view's current fields. The replay helpers send a synthetic
 * key press to the preview key handler, then pause.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private async Task KeyAsync(Key key)
    {
        // The event is built against this view's presentation source and passed to the handler
        // directly, not raised through the input system.
        var source = PresentationSource.FromVisual(this);
        WatchRoot_PreviewKeyDown(this, new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        await Task.Delay(600);
    }
    /// <summary>
    /// True only while the token is uncancelled and the request's artwork generation, detail
    /// generation and session all still match.
    /// </summary>
    private bool DetailRequestCurrent(ref DetailRequest request) => !request.token.IsCancellationRequested
        && request.generation == _detailArtworkGeneration && request.detail == _detailGeneration
        && request.session == _session;
    /// <summary>
    /// Example: a non-continue episode with season 2, index 3 and episodes 4 gives "第 2 季 · 第 3 集 ·
    /// 4 集更新". Progress is ResumeBarWidth divided by 220.
    /// </summary>
    internal static HomeWatchEntry HomeWatchFromItem(EmbyItem item, HomeWatchKind kind, string label, int episodes = 0) =>
        new(item.Id, kind == HomeWatchKind.Resume ? item.ContinueWatchingTitle : EmbyGrouping.SearchTitle(item),
            kind == HomeWatchKind.Resume ? item.ResumeRemaining :
            item.IndexNumber > 0 ? $"第 {item.SeasonNumber} 季 · 第 {item.IndexNumber} 集" + (episodes > 1 ? $" · {episodes} 集更新" : "") :
            item.PosterCaption, item.ParentBackdropUrl ?? item.ParentThumbUrl ?? item.LandscapeUrl ?? item.DirectoryPosterUrl,
            kind, item.ResumeBarWidth / 220d, item.ServerAccountId, label);
    private static void HomeMenuNotice(string text, ref HomeMenuState state)
    {
        var items = state.menu.Items;
        var notice = new MenuItem { Header = text };
        // The item is disabled so it can't be clicked, and is kept at opacity 1.
        notice.IsEnabled = false;
        notice.Opacity = 1;
        items.Add(notice);
    }

    internal static void Require(bool value, string text)
    {
        if (!value) throw new InvalidOperationException(text);
    }

    private async Task HandlePlayerShortcutAsync(Key key)
    {
        // This uses the picture-in-picture window's source, so _pipWindow must already exist.
        var source = PresentationSource.FromVisual(_pipWindow!);
            WatchRoot_PreviewKeyDown(this, new KeyEventArgs(Keyboard.PrimaryDevice, source!, Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        await Task.Delay(500);
    }

    /// <summary>
    /// Also fails when the window is not in the foreground.
    /// </summary>
    private bool PlayerOperationCurrent(ref PlayerOperation operation) => operation.generation == _playGeneration
        && !operation.cancel.IsCancellationRequested && _windowForeground;

    private sealed partial record SavedEmbyServer(string Id, string Label, string ServerId);
    private bool CloudRequestCurrent(ref CloudRequest request) => request.session == _session
        && request.uid == (_cloudModel?.Profile?.Uid ?? 0) && !request.token.IsCancellationRequested;

    /// <summary>
    /// Season 0 maps to "特别篇".
    /// </summary>
    internal static string BangumiSeasonTitle(int number) => number == 0 ? "特别篇" : $"第 {number} 季";
}
