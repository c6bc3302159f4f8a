/*
 * Restores and drives the Emby connection behind the watch view. It restores a signed-in cloud
 * user's session and routes (its route probe and route switch, probeRouteAsync and applyRouteAsync, are local
 * functions of ShowRoutesPopup in WatchView.RouteDialog), matches items against an initial item, and toggles an item's
 * favorite or played flag. AutoRestoreCloudAsync keys all its state on the cloud uid and tracks
 * a single in-flight request in _autoCloudRequest. ChangeDetailStateAsync snapshots the session
 * and the detail generation before awaiting, and applies the result only if both are unchanged.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using WpfControls = System.Windows.Controls;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    /// <summary>
    /// Captured state for one catalog lookup. MatchesInitial and MatchesInitialVersion accept an item that is the initial item
    /// or that lists it among its RelatedVersions, and their predicates are created once and cached
    /// in isInitial and isInitialVersion.
    /// </summary>
    private sealed class CatalogLookupScope
    {
        public MainViewModel main;
        public EmbySession session;
        public EmbyItem initial;
        public SemaphoreSlim limit;
        public CancellationToken token;
        public WatchView view;
        public Dictionary<string, IReadOnlyList<EmbyItem>> episodes;
        public Func<EmbyItem, bool> isInitial;
        public Func<EmbyItem, bool> isInitialVersion;
        public CatalogLookupScope()
        {
        }
        internal Task<JsonElement> FetchCatalogAsync(string id, CancellationToken ct)
        {
            return main.Portal.EmbyCatalogAsync(session, id, ct);
        }
        internal bool MatchesInitial(EmbyItem g)
        {
            if (!(g.Id == initial.Id)) return g.RelatedVersions.Any(isInitial ?? (isInitial = IsInitial));
            return true;
        }
        internal bool IsInitial(EmbyItem i)
        {
            return i.Id == initial.Id;
        }
        internal bool MatchesInitialVersion(EmbyItem g)
        {
            if (!(g.Id == initial.Id)) return g.RelatedVersions.Any(isInitialVersion ?? (isInitialVersion = IsInitialVersion));
            return true;
        }
        internal bool IsInitialVersion(EmbyItem v)
        {
            return v.Id == initial.Id;
        }
        internal async Task LoadEpisodeContextAsync(string id)
        {
            // Fetches episode context for one id under the shared limit. The lock serializes
            // writes when several calls run at once, and a failed fetch leaves no entry for that
            // id.
            await limit.WaitAsync(token);
            try
            {
                var value = await view.EpisodeContextAsync(session, id, token);
                lock (episodes) episodes[id] = value;
            }
            catch { }
            finally { limit.Release(); }
        }
    }

    private sealed class SameIdFilter
    {
        public EmbyItem item;
        public SameIdFilter()
        {
        }
        /// <summary>
        /// Matches by Id against the captured item.
        /// </summary>
        internal bool Matches(EmbyItem i)
        {
            return i.Id == item.Id;
        }
    }

    /// <summary>
    /// Restores the Emby session for the signed-in cloud uid: first from a locally saved resume
    /// session, otherwise from the cloud configuration.
    /// </summary>
    private async Task AutoRestoreCloudAsync()
    {
        var main = !App.IsOfflineChatInspection && IsLoaded ? _cloudModel : null;
        if (main is null) return;
        // A signed-out user maps to uid 0, which the guard below treats as nothing to restore.
        var uid = main.IsAuthenticated ? main.Profile?.Uid ?? 0 : 0;
        // A uid change, for example from 5 to 7, cancels any running restore or manual connection,
        // clears the session and browse state, and resets the done marker and the retry time.
        if (_autoCloudUid != uid)
        {
            _autoCloudRequest?.Cancel(); _manualConnection?.Cancel(); ResetEmbyBrowseState(); _session = null;
            BindExternalAccounts(uid);
            _restoreTask = null;
            _autoCloudUid = uid; _autoCloudDoneUid = 0; _cloudRetryAfter = DateTime.MinValue; UpdateConnection();
        }
        // Skips when an external server is active, no one is signed in, the view is hidden outside
        // Home, this uid is already restored with nothing left to load, restore is suppressed for
        // this uid, a request is running, or the failure backoff has not expired.
        if (ExternalEmbyActive || uid <= 0 || (!IsVisible && main.CurrentSection != "Home")
            || (_autoCloudDoneUid == uid && (!IsVisible || _session is null || _libraries.Count > 0))
            || _cloudSuppressedUid == uid || _autoCloudRequest is not null || DateTime.UtcNow < _cloudRetryAfter) return;
        var request = new CancellationTokenSource();
        _autoCloudRequest = request; ConnectButton.IsEnabled = false;
        try
        {
            // A saved owner different from this uid means the stored login, cloud config and
            // cached lists belong to another user, so they are cleared first.
            if (long.TryParse(_embyOwner.Read(), out var saved) && saved != uid)
            {
                _emby.Logout(); _session = null; _cloudConfig = null; _cloudStore.Clear(); _libraries.Clear(); _items.Clear(); _shelves.Clear(); _resumeItems.Clear(); _favorites.Clear();
                EmbyRoutes.ItemsSource = null; EmbyRoutes.Visibility = Visibility.Collapsed; UpdateConnection();
            }
            _embyOwner.Save(uid.ToString(CultureInfo.InvariantCulture));
            _session ??= RestoreResumeSession();
            if (_session is not null)
            {
                ServerUrlBox.Text = _session.ServerUrl; EmbyUsernameBox.Text = _session.UserName; PopulateRoutes(); UpdateConnection();
                if (IsVisible && _libraries.Count == 0) await LoadLibrariesAsync(true);
                request.Token.ThrowIfCancellationRequested(); _autoCloudDoneUid = uid;
                if (!IsVisible) _ = RefreshResumeOnEntryAsync();
                return;
            }
            PlaybackStatusText.Text = "正在从云端恢复 Emby 线路…";
            // With no local session, the cloud configuration is fetched through main.Portal and
            // handed to the install and connect callbacks, all under the request token.
            await EmbyCloudRestore.RunAsync(() => _restoreTask is null,
                main.Portal.GetEmbyCloudAsync, InstallCloudConfig, ConnectCloudConfigAsync, request.Token);
            request.Token.ThrowIfCancellationRequested(); _autoCloudDoneUid = uid;
            if (_session is not null && !IsVisible) _ = RefreshResumeOnEntryAsync();
            if (_session is null) PlaybackStatusText.Text = "云端没有 Emby 配置，请先连接并备份。";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // A failure for the still-current uid blocks retries for 30 seconds. The message
            // depends on whether the cloud config arrived: if it did, the connection failed; if
            // not, the restore failed.
            if (_autoCloudUid == uid) { _cloudRetryAfter = DateTime.UtcNow.AddSeconds(30); PlaybackStatusText.Text = _cloudConfig is null ? "Emby 云端恢复暂时失败，可点击云端恢复重试。" : "Emby 线路已恢复，但自动连接失败，请选择线路重新连接。"; BrowserStatusText.Text = PlaybackStatusText.Text + " " + PlaybackFailure.Describe(exception); }
        }
        finally
        {
            // Only the request still registered clears the slot. If the uid changed during the
            // run, restore starts again for the new user.
            if (ReferenceEquals(_autoCloudRequest, request)) { _autoCloudRequest = null; ConnectButton.IsEnabled = true; }
            request.Dispose();
            if (_autoCloudUid != uid && IsLoaded) _ = AutoRestoreCloudAsync();
        }
    }

    /// <summary>
    /// Flips the favorite or played flag on the server, then updates local copies only if the
    /// session and detail generation are unchanged, so a late result never lands on another item or
    /// server.
    /// </summary>
    private async Task ChangeDetailStateAsync(bool favorite)
    {
        if (_session is null || _detailItem is null || !_detailItem.PersonalStateKnown) return;
        var session = _session;
        var generation = _detailGeneration;
        var item = _detailItem;
        // state is the new value; for example, an item already marked favorite sends false.
        var state = favorite ? !item.IsFavorite : !item.IsPlayed;
        DetailFavoriteButton.IsEnabled = DetailPlayedButton.IsEnabled = false;
        try
        {
            await _emby.SetItemStateAsync(session, item.Id, favorite, state);
            if (session != _session || generation != _detailGeneration) return;
            var updated = favorite ? item with { IsFavorite = state } : item with { IsPlayed = state };
            // Items are replaced with new records rather than mutated, so every entry with the
            // same Id is swapped for the updated copy.
            _allItems = _allItems.Select(value => value.Id == item.Id ? updated : value).ToArray();
            if (_detailItem?.Id == item.Id)
            {
                _detailItem = updated;
                UpdateDetailStateButtons(updated);
            }
            ApplyBrowseFilters();
            // The favorites list is refreshed only when the favorite flag changed.
            if (favorite) await RefreshFavoritesAsync(default);
            DetailStatus.Text = "已同步到 Emby。";
        }
        catch (Exception error)
        {
            DetailStatus.Text = "状态同步失败：" + error.Message;
        }
        finally
        {
            // Buttons are re-enabled only if the same detail view is still shown; otherwise they
            // are left as they are.
            if (session == _session && generation == _detailGeneration)
                DetailFavoriteButton.IsEnabled = DetailPlayedButton.IsEnabled = true;
        }
    }
}
