/*
 * Tracks the prize-draw list and one unfinished submission for a single account. The constructor
 * restores the submission from a store named per host and account. RefreshAsync reloads the list,
 * passes the submission's key, and clears the submission when the server's receipt reports it
 * done. Changed tells listeners to re-read Items, Pending and Message.
 */
using PelleNor.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelleNor.Services;

// An unfinished submission is kept in a per-account store so it survives a restart.
public sealed class LotterySession
{
    readonly PortalClient _portal;
    readonly ISessionStore _store;
    readonly Func<bool> _valid;
    bool _refreshing;
    public LotteryItem[] Items { get; private set; } = [];
    public LotteryPending? Pending { get; private set; }
    public string Message { get; private set; } = "";
    public bool Busy { get; private set; }
    public event Action? Changed;

    public LotterySession(PortalClient portal, long uid, Func<bool> valid, ISessionStore? store = null)
    {
        _portal = portal;
        _valid = valid;
        // Hashing the host and uid gives each account on each host its own store name.
        _store = store ?? new WindowsCredentialStore("PelleNor/Lottery/" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(portal.ChatMediaHost + ":" + uid))));
        // An empty store becomes the JSON "null", which yields a null Pending; malformed JSON also
        // leaves Pending null.
        try { Pending = System.Text.Json.JsonSerializer.Deserialize<LotteryPending>(_store.Read() ?? "null"); }
        catch (JsonException) { }
    }

    public void Reset()
    {
        Items = [];
        Message = "";
        Changed?.Invoke();
    }

    public async Task RefreshAsync(CancellationToken token = default)
    {
        // The flag drops overlapping refreshes instead of queuing them.
        if (_refreshing || !_valid()) return;
        _refreshing = true;
        var session = _portal.SessionIdentity;
        try
        {
            var page = await _portal.LotteryListAsync("visible", 0,
                Pending is { Action: not "create" } pending ? pending.Key : "", token);
            // If _valid now fails or the session identity changed during the request, the result
            // is discarded.
            if (!_valid() || session != _portal.SessionIdentity) return;
            Items = page.Items;
            if (!Busy && Pending is { Action: not "create" }
                && JsonData.Flag(page.Receipt, "done", false))
            {
                Clear();
                Message = JsonData.Text(page.Receipt, "error", "");
            }
            else if (Pending == null) Message = "";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (_valid()) Message = error.Message; }
        finally
        {
            _refreshing = false;
            // Changed is raised after errors too, so listeners see the new Message.
            if (_valid()) Changed?.Invoke();
        }
    }

    void Clear()
    {
        // The stored copy is removed before the in-memory one, so a throwing store keeps Pending
        // set.
        _store.Clear();
        Pending = null;
    }
}
