/*
 * Holds the small state objects that async work captures (the layout dialog's rows are drawn by
 * RenderRows, a local function of LibraryLayout_Click in WatchView.LibraryLayout.cs). The library-order sync and auto-cloud
 * checks tie work to the user who started it. A per-server refresh (MultiServerRefresh, which
 * RefreshMultiEmbyAsync runs for every account) fetches favourites, recent items, resume lists
 * and shelves with bounded concurrency and tags each item with its server. After each await the code
 * re-checks owner, cycle and session, so results from a signed-out user, a superseded refresh or a
 * replaced session are dropped.
 * A failed shelf read keeps the earlier shelves, and the status line names each server loaded or
 * failing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using WpfSystemColors = System.Windows.SystemColors;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private sealed class LibraryOrderSyncScope
    {
        public WatchView view;
        public long uid;
        public MainViewModel model;
        public string key;
        public LibraryOrderSync sync;

        /// <summary>
        /// Throws OperationCanceledException if the view's layout user, the sign-in state or the
        /// profile Uid no longer match the captured uid, so one user's order is never saved under a
        /// key read for another.
        /// </summary>
        internal void PersistState(LibraryOrderState value)
        {
            if (view._layoutUid != uid || !model.IsAuthenticated || model.Profile?.Uid != uid)
            {
                throw new System.OperationCanceledException();
            }

            LocalPreferences.Save(key, value);
        }

        internal void ApplySyncedLayout()
        {
            // A newer sync has replaced this one; applying its state would overwrite the newer
            // layout.
            if (view._layoutSync != sync)
            {
                return;
            }

            view._libraryLayout = sync.State.Layout;
            view.ApplyLibraryLayout();
        }
    }

    private sealed class AutoCloudScope
    {
        public WatchView view;
        public long uid;
        public MainViewModel main;

        internal bool IsStillCurrent()
        {
            // True only while the captured uid is still the view's auto-cloud user, the model is
            // signed in and the view has no _session.
            return view._autoCloudUid == uid && main.IsAuthenticated && view._session == null;
        }
    }

    private sealed class MultiServerRefresh
    {
        public string onlyServer;
        public WatchView view;
        public System.Threading.SemaphoreSlim slots;
        public System.Threading.CancellationTokenSource cycle;
        public long owner;

        internal bool IsSelected(EmbyServerAccount account)
        {
            // A null onlyServer selects every account; otherwise only the one whose Id matches.
            return onlyServer == null || account.Id == onlyServer;
        }

        internal System.Threading.Tasks.Task RefreshWithCurrentSession(EmbyServerAccount account)
        {
            // Prefers the session the view currently holds for this server and falls back to the
            // account's stored session.
            return RefreshAccountAsync(account with
            {
                Session = (view.SessionForServer(account.Id) ?? account.Session)
            });
        }

        internal async System.Threading.Tasks.Task RefreshAccountAsync(EmbyServerAccount account)
        {
            try
            {
                // Waits for a concurrency slot. If the cycle is cancelled while waiting, it
                // returns before the try/finally, so no slot that was never taken gets released.
                await slots.WaitAsync(cycle.Token);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }

            try
            {
                try
                {
                    using System.Threading.CancellationTokenSource cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cycle.Token);
                    // Each account gets at most 20 seconds, and cancelling the whole cycle also
                    // cancels this account's requests.
                    cts.CancelAfter(System.TimeSpan.FromSeconds(20.0));
                    bool builtIn = account.Id == "obvirel";
                    System.Threading.CancellationToken token = cts.Token;
                    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyItem>> favorites = view._emby.GetFavoritesAsync(account.Session, token);
                    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyItem>> recentMovies = view._emby.GetRecentEpisodesAsync(account.Session, false, token);
                    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyItem>> recentEpisodes = view._emby.GetRecentEpisodesAsync(account.Session, true, token);
                    // The built-in account reads its resume list through the view's synced source;
                    // external servers use their own continue-watching list, capped at 200.
                    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyItem>> resume = (builtIn ? view.ReadSyncedResumeAsync(account.Session, token) : view._emby.GetContinueWatchingAsync(account.Session, token, 200));
                    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyServerShelf>> shelves = view.ReadServerShelvesAsync(account.Session, token);
                    // A failed shelf read keeps the earlier shelves, from the stored feed or else
                    // from this account's shelves on screen, so the other lists still refresh.
                    async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyServerShelf>> OrEarlierShelves(System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<EmbyServerShelf>> read)
                    {
                        try { return await read; }
                        catch (System.Exception) when (!token.IsCancellationRequested)
                        {
                            return (builtIn ? view._mainEmbyFeed : view._externalFeeds.GetValueOrDefault(account.Id))?.Shelves
                                ?? view._allShelves.Where(shelf => shelf.ServerAccountId == account.Id).Select(shelf => new EmbyServerShelf(shelf.Library, shelf.Total, [.. shelf.Items.Select(item => EmbyMultiServer.Tag(item, account.Id, account.Label))])).ToArray();
                        }
                    }
                    shelves = OrEarlierShelves(shelves);
                    // All five requests run concurrently; a failure in any one lands in the catch
                    // below.
                    await System.Threading.Tasks.Task.WhenAll(favorites, recentMovies, recentEpisodes, resume, shelves);
                    // Drops the result if the cycle was cancelled, the resume owner changed, or a
                    // newer refresh cycle has started.
                    if (cycle.IsCancellationRequested || view.ResumeOwner != owner || view._multiRefresh != cycle)
                    {
                        return;
                    }
                    // For the built-in account, also drops it if the view's built-in session was
                    // replaced during the requests.
                    if (builtIn && !ReferenceEquals(view.BuiltInSession, account.Session))
                    {
                        return;
                    }

                    System.Collections.Generic.IReadOnlyDictionary<string, EmbyItem> series = new System.Collections.Generic.Dictionary<string, EmbyItem>();
                    try
                    {
                        // Looks up series identity for every resume and recent item in one call.
                        // Any failure is swallowed and leaves the dictionary empty, so items are
                        // still shown, just without series ids and year.
                        series = await view._emby.ReadResumeSeriesIdentityAsync(account.Session, (await resume).Concat(await recentEpisodes).Concat(await recentMovies), token);
                    }
                    catch (System.Exception)
                    {
                    }

                    // Checked again because the series lookup awaited, and this time the current
                    // session for the server must still be the one used.
                    if (cycle.IsCancellationRequested || view.ResumeOwner != owner || view._multiRefresh != cycle || !ReferenceEquals(view.SessionForServer(account.Id), account.Session))
                    {
                        return;
                    }

                    // Tags each item with the account's Id and Label, and copies series provider
                    // ids and year when the lookup found the item's series.
                    EmbyItem[] ItemsForAccount(System.Collections.Generic.IEnumerable<EmbyItem> items)
                    {
                        return items.Select((EmbyItem item) =>
                        {
                            EmbyItem embyItem = EmbyMultiServer.Tag(item, account.Id, account.Label);
                            if (!series.TryGetValue(item.SeriesId, out var value))
                            {
                                return embyItem;
                            }

                            return embyItem with
                            {
                                SeriesProviderIds = value.ProviderIds,
                                SeriesYear = value.Year
                            };
                        }).ToArray();
                    }

                    EmbyServerFeed feed = new EmbyServerFeed(ItemsForAccount(await resume), ItemsForAccount(await favorites), ItemsForAccount(await recentMovies), ItemsForAccount(await recentEpisodes), await shelves);
                    if (builtIn)
                    {
                        view._mainEmbyFeed = feed;
                    }
                    else
                    {
                        view._externalFeeds[account.Id] = feed;
                    }
                    // A successful refresh clears any earlier error for this account before the
                    // combined view is rebuilt.
                    view._externalErrors.Remove(account.Id);
                    view.ApplyMultiEmbyPresentation();
                    if (!builtIn) view.BrowserStatusText.Text = $"已加载 {account.Label}。";
                }
                catch (System.Exception) when (cycle.IsCancellationRequested)
                {
                }
                catch (System.Exception failure)
                {
                    // Records an error only for the current owner and cycle. The stored feed is
                    // left as it was, so the last good results stay visible.
                    // The status line says which server failed and why.
                    if (view.ResumeOwner == owner && view._multiRefresh == cycle)
                    {
                        view._externalErrors[account.Id] = "连接暂不可用，保留上次结果";
                        view.BrowserStatusText.Text = $"{account.Label} 暂时无法访问：{failure.Message}";
                    }
                }
            }
            finally
            {
                // Runs for every path that acquired a slot, including the early returns, so other
                // accounts waiting on the semaphore are not starved.
                slots.Release();
            }
        }
    }

    private sealed class ResumeProgressUpdate
    {
        public string server;
        public EmbyItem item;
        public double seconds;
        public EmbyItem updated;

        internal bool IsServer(EmbyServerAccount row)
        {
            return row.Id == server;
        }

        internal System.Collections.Generic.IReadOnlyList<EmbyItem> ReplaceResume(System.Collections.Generic.IReadOnlyList<EmbyItem> previous)
        {
            System.Collections.Generic.IEnumerable<EmbyItem> others = previous.Where((EmbyItem row) => row.Id != item.Id);
            // Removes any existing row with the same Id, then puts the updated item first unless
            // it is at least 95% watched. With 3600 s runtime, 1800 s (0.5) goes to the front,
            // while 3500 s (about 0.97) leaves it out. A runtime of zero or less always keeps it.
            return ((item.RuntimeSeconds <= 0.0 || seconds / item.RuntimeSeconds < 0.95) ? others.Prepend(updated) : others).ToArray();
        }
    }

    private sealed partial class OtherServerSearchScope
    {
        public WatchView view;
        public EmbyItem item;
        public System.Threading.SemaphoreSlim slots;
        public System.Threading.CancellationToken token;
        public bool episode;
        public System.Func<EmbyItem, bool> firstFilter;
        public System.Func<EmbyItem, bool> secondFilter;

        internal EmbySession CurrentSession(EmbyServerAccount account)
        {
            // Uses the same fallback as the refresh: the view's current session for the server,
            // otherwise the account's own.
            return view.SessionForServer(account.Id) ?? account.Session;
        }

        internal bool IsFromOtherServer(EmbySession session)
        {
            // Compares the session's source account with the server the item was tagged with.
            return session.SourceAccountId != item.ServerAccountId;
        }
    }
}
