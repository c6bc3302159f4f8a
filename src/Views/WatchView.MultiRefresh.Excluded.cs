/*
 * Left out of the build (src/PelleNor.csproj "Excluded", README): the first-commit per-server
 * refresh of WatchView.MultiServer.cs's RefreshMultiEmbyAsync (earlier shelves as a fallback, the feed cache
 * file, the selected route, the fall back to the built-in server, status text). It calls
 * EmbyAggregationPolicy, ReadFeedAsync, JsonlStateFile, JellyfinCacheDirectory, EmbyFeedFileName,
 * s_jsonl, RefreshBuiltInFeedAsync and an EmbyServerFeed with a working session and an error
 * message, which no piece holds. The built refresh runs MultiServerRefresh (WatchView.AsyncScopes.cs)
 * for every account and carries the earlier shelves (kept when the shelf read fails, from the
 * stored feed or the account's shelves on screen; a wholly failed read keeps the whole last feed)
 * and the status text ("已加载 …", "… 暂时无法访问：…"). Only here stay: the feed cache file (a
 * JSONL snapshot per account that nothing reads back), and the selected route with the fall back
 * to the built-in server, which follow the working route EmbyAggregationPolicy / ReadFeedAsync
 * pick among an account's routes; the built refresh reads through one session (the selected route
 * or the account's own) and has no route choice to keep.
 */
using System.Windows.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private async Task RefreshMultiEmbyAsync(bool force = false, string? onlyServer = null)
    {
        var owner = ResumeOwner; if (owner <= 0) { return; }
        BindExternalAccounts(owner);
        // Calls made while a cycle is running are dropped, not queued. A non-forced call also
        // waits until _multiDue.
        if (!MultiEmbyEnabled || _multiRefresh is not null || (!force && DateTimeOffset.UtcNow < _multiDue)) { return; }
        // _multiRefresh marks the running cycle. Only a full refresh pushes the next due time a
        // minute ahead.
        using var cycle = new CancellationTokenSource(); _multiRefresh = cycle; if (onlyServer is null) { _multiDue = DateTimeOffset.UtcNow.AddMinutes(1); }
        var accounts = _externalEmby.Where(account => onlyServer is null || account.Id == onlyServer).ToArray();
        var builtIn = BuiltInSession;
        // At most three account reads run at once; the semaphore is handed to the aggregation
        // policy.
        using var slots = new SemaphoreSlim(3);
        // The finally block clears _multiRefresh only if no newer cycle has replaced it.
        try
        {
            var refreshes = accounts.Select(async account =>
            {
                try
                {
                    // The fallback shelves come from the stored feed, or otherwise are rebuilt
                    // from the merged _allShelves for this account and re-tagged. Either way the
                    // policy has earlier shelves to keep.
                    IReadOnlyList<EmbyServerShelf> previousShelves = _externalFeeds.TryGetValue(account.Id, out var previous)
                        ? previous.Shelves
                        : _allShelves.Where(shelf => shelf.ServerAccountId == account.Id)
                            .Select(shelf => new EmbyServerShelf(
                                shelf.Library,
                                shelf.Total,
                                [.. shelf.Items.Select(item => EmbyMultiServer.Tag(item, account.Id, account.Label))]))
                            .ToArray();
                    var progress = await EmbyAggregationPolicy.RefreshAccountAsync(
                        slots,
                        account.Id,
                        ct => ReadFeedAsync(account, ct),
                        previousShelves,
                        cycle.Token);
                    // The result is discarded if a newer cycle started, the owner changed, or the
                    // policy returned no server id.
                    if (_multiRefresh != cycle || ResumeOwner != owner || progress.ServerId is null) { return; }
                    var snapshot = progress.Snapshot!;
                    _externalFeeds[account.Id] = snapshot;
                    var selectedRoute = EmbyAggregationPolicy.SelectedExternalSession(
                        _selectedExternalRoute,
                        account.Id,
                        snapshot.WorkingSession);
                    // The snapshot is persisted to the cache file. If that write fails, the status
                    // reports it and the route map is left unchanged.
                    if (!JsonlStateFile.TryCommit(JellyfinCacheDirectory, EmbyFeedFileName(account.Id), snapshot, s_jsonl))
                    { BrowserStatusText.Text = progress.Message ?? $"已加载 {account.Label}，但本机账号列表写入失败。"; }
                    else if (selectedRoute is null) { _selectedExternalRoute.Remove(account.Id); }
                    else if (ReferenceEquals(selectedRoute, snapshot.WorkingSession)) { _selectedExternalRoute[account.Id] = selectedRoute; }
                    // If the account no longer has a selected route and the current session is
                    // this snapshot's working session, browsing falls back to the built-in server.
                    if (selectedRoute is null && ReferenceEquals(_session, snapshot.WorkingSession)) { ReturnToBuiltInContext(); }
                    ApplyMultiEmbyPresentation();
                    BrowserStatusText.Text = progress.Message ?? $"已加载 {account.Label}。";
                }
                catch (Exception candidateFailure) when (candidateFailure is not OperationCanceledException)
                {
                    if (_multiRefresh != cycle || ResumeOwner != owner) { return; }
                    // On failure the feed keeps only the earlier shelves plus the error message,
                    // so the shelves stay visible while the other lists go empty.
                    _externalFeeds[account.Id] = new EmbyServerFeed([], [], [], _externalFeeds.TryGetValue(account.Id, out var earlier) ? earlier.Shelves : [], "", candidateFailure.Message);
                    BrowserStatusText.Text = $"{account.Label} 暂时无法访问：{candidateFailure.Message}";
                    ApplyMultiEmbyPresentation();
                }
            });
            var tasks = refreshes.ToList();
            // The built-in feed is refreshed on a full refresh or when "obvirel" alone is
            // requested.
            if (builtIn is not null && (onlyServer is null || onlyServer == "obvirel"))
            {
                tasks.Add(RefreshBuiltInFeedAsync(new EmbyServerAccount("obvirel", "ObviRel", "", builtIn), owner, cycle));
            }
            await Task.WhenAll(tasks);
        }
        finally { if (_multiRefresh == cycle) { _multiRefresh = null; } }
    }
}
