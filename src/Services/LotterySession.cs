/*
 * Tracks the prize-draw list and one unfinished submission for a single account. The constructor
 * restores the submission from a store named per host and account. RefreshAsync reloads the list,
 * passes the submission's key, and clears the submission when the server's receipt reports it
 * done. SubmitAsync sends a submission under a request key that is stored before the request, so
 * a retry after a lost reply reuses it. Changed tells listeners to re-read Items, Pending and
 * Message.
 */
using PelleNor.Models;
using System.Net;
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

    /// <summary>
    /// Sends action ("create", "join", "cancel"...) for draw id (0 when creating) with spec, and
    /// returns the portal's reply. The submission is stored as Pending before the request, so after
    /// a lost reply, even across a restart, the same action and spec go out again under the same
    /// key and the portal applies them once. A changed spec gets a new key and replaces an
    /// unconfirmed create; any other pending submission must first be settled by RefreshAsync. A
    /// create is confirmed by the new draw's id, other actions by "done"; until then Pending stays.
    /// A refusal (4xx other than 408 and 429) means the key was not used, so it is dropped.
    /// </summary>
    public async Task<JsonElement> SubmitAsync(long id, string action, JsonElement spec, CancellationToken token = default)
    {
        if (Busy) throw new InvalidOperationException("上一项抽奖操作正在提交，请稍候。");
        if (!_valid()) throw new InvalidOperationException("社区账号已变更，请重新打开抽奖。");
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{id}|{action}|{spec.GetRawText()}")));
        var submission = Pending;
        if (submission is null || submission.Id != id || submission.Action != action || submission.Fingerprint != fingerprint)
        {
            if (submission is { Action: not "create" })
                throw new InvalidOperationException("上一项抽奖操作仍待确认，请刷新后再试。");
            submission = new LotteryPending(id, action, Guid.NewGuid().ToString("N"), fingerprint);
            // Saved before Pending is set, so a throwing store leaves nothing half recorded.
            _store.Save(JsonSerializer.Serialize(submission));
            Pending = submission;
        }
        Busy = true;
        Changed?.Invoke();
        try
        {
            var result = await _portal.LotterySubmitAsync(id, action, spec, submission.Key, token);
            if (action == "create" ? JsonData.Number(result, "id") > 0 : JsonData.Flag(result, "done", false)) Clear();
            return result;
        }
        catch (HttpRequestException error) when (error.StatusCode is { } status && (int)status is >= 400 and < 500
            && status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests))
        {
            Clear();
            throw;
        }
        finally
        {
            Busy = false;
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
