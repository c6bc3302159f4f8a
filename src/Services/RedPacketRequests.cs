/*
 * Sends red-packet create and claim requests through PortalClient and keeps each pending request
 * in a store, so a retry after a restart resends the same command or claim key. Storage keys are
 * prefixed by portal host and user id, and creates under the same prefix are serialised by a
 * shared semaphore. A stored entry is cleared once the server answers with anything other than
 * "processing", or on a terminal HTTP status. Other failures keep the entry for a retry.
 */
using System.Collections.Concurrent;
using System.Net;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class LocalRedPacketRequestStore : IRedPacketRequestStore
{
    public T Read<T>(string key, T fallback) => LocalPreferences.Read(key, fallback);
    public void Save<T>(string key, T value) => LocalPreferences.Save(key, value);
}

public sealed class RedPacketRequests
{
    /// <summary>
    /// Static, so every instance for the same host and user shares one gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private readonly PortalClient portal;
    private readonly IRedPacketRequestStore _store;
    private readonly string _prefix;
    public RedPacketRequests(PortalClient portal, long uid, IRedPacketRequestStore? store = null)
    {
        this.portal = portal;
        _store = store ?? new LocalRedPacketRequestStore();
        _prefix = $"red.{portal.SecretaryHost}.{uid}";
    }
    private SemaphoreSlim Gate => Gates.GetOrAdd(_prefix, _ => new SemaphoreSlim(1, 1));

    public async Task<RedPacketResponse> CreateAsync(string text, string key)
    {
        // Captured before waiting, so a sign-in change while the call is queued cancels the
        // submit.
        var identity = portal.SessionIdentity;
        await Gate.WaitAsync();
        var storage = _prefix + ".create";
        try
        {
            var stored = _store.Read<RedPacketCommand?>(storage, null);
            // A pending command blocks any other text. Only the same trimmed text may retry it,
            // and that retry reuses the stored command.
            if (stored is not null && stored.Text != text.Trim()) throw new InvalidOperationException("上一笔红包结果待确认，请先重试原指令。");
            var command = stored ?? RedPacketCommand.Parse(text, key);
            _store.Save(storage, command);
            if (portal.SessionIdentity != identity) throw new OperationCanceledException("登录账号已变化，取消提交。");
            var response = await portal.CreateRedPacketAsync(command);
            if (response.Code != "processing") _store.Save<RedPacketCommand?>(storage, null);
            return response;
        }
        catch (HttpRequestException error) when (Terminal(error)) { _store.Save<RedPacketCommand?>(storage, null); throw; }
        finally { Gate.Release(); }
    }

    public async Task<RedPacketResponse> ClaimAsync(long id)
    {
        var storage = _prefix + ".claim." + id;
        // An empty value means no pending claim, so a new key is generated and saved before
        // sending.
        var key = _store.Read(storage, "");
        if (key.Length == 0) { key = Guid.NewGuid().ToString("N"); _store.Save(storage, key); }
        try
        {
            var response = await portal.ClaimRedPacketAsync(id, key);
            if (response.Code != "processing") _store.Save(storage, "");
            return response;
        }
        catch (HttpRequestException error) when (Terminal(error)) { _store.Save(storage, ""); throw; }
    }

    /// <summary>
    /// 400, 403, 404 and 429 count as final answers and clear the stored request.
    /// </summary>
    private static bool Terminal(HttpRequestException error) => error.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.TooManyRequests;
}
