/*
 * Starts three home-screen preview loads without awaiting them, all sharing one cancellation
 * source and the session and owner captured at start. A load applies its rows, or on failure sets
 * the next due time twenty seconds ahead, only while its request is still newest and uncancelled
 * and the session, owner and Home section are unchanged.
 */
using System.Threading.Tasks;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    private async Task LoadHomePreviewRowsAsync()
    {
        // Nothing loads off the Home section or when AutoCloudKey is null.
        if (DataContext is not MainViewModel model || model.CurrentSection != "Home" || AutoCloudKey is not { } owner) return;
        _homePreviewRequest?.Cancel();
        var request = _homePreviewRequest = new(); var session = _session;
        async Task LoadSection(Func<Task<IReadOnlyList<EmbyItem>>> read, Action<IReadOnlyList<EmbyItem>> apply)
        {
            try { var rows = await read(); if (ReferenceEquals(_homePreviewRequest, request) && !request.IsCancellationRequested && _session == session && _autoCloudUid == owner && model.CurrentSection == "Home") apply(rows); }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            catch (Exception) { if (ReferenceEquals(_homePreviewRequest, request) && !request.IsCancellationRequested && _session == session && _autoCloudUid == owner && model.CurrentSection == "Home") _homePreviewDue = DateTimeOffset.UtcNow.AddSeconds(20); }
        }
        // Resume rows are read but never stored, since apply ignores them.
        _ = LoadSection(() => ReadSyncedResumeAsync(session, request.Token), _ => { });
        _ = LoadSection(() => _emby.GetLibraryPreviewAsync(session, "obvirel.virtual.recently-added", request.Token, 24), items => _homePreviewRecent = EmbyGrouping.Group(items).ToArray());
        _ = LoadSection(() => _emby.GetRecentEpisodesAsync(session, false, request.Token), items => _homePreviewUpdates = EmbyMultiServer.Updates(items.Select(item => EmbyMultiServer.Tag(item, "obvirel", "ObviRel"))));
    }
}
