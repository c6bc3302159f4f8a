/*
 * The prize draws on the portal: the paged lists (visible, created, participated, won) with the
 * receipt of a pending submission, one draw's detail, the publisher's context for the create form,
 * the poster upload and the address check for posters shown in chat, submissions (create, join,
 * cancel and the like) carrying the caller's request key, and the claim of a personal prize code.
 */
using System.IO;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient
{
    /// <summary>
    /// One page of draws of the given kind from cursor (0 for the first page). A non-empty key asks
    /// the portal for the receipt of the submission sent with that key; the reply is
    /// {items, nextCursor, serverTime, receipt}, and items without a positive id are left out.
    /// </summary>
    public async Task<LotteryPage> LotteryListAsync(string kind, long cursor, string key, CancellationToken token = default)
    {
        var path = $"lottery/list?kind={Uri.EscapeDataString(kind)}&cursor={cursor}";
        if (key.Length > 0) path += "&requestKey=" + Uri.EscapeDataString(key);
        var reply = await GetAsync(path, token);
        var items = JsonData.Array(reply, "items").Select(LotteryItem.Parse).OfType<LotteryItem>().ToArray();
        return new LotteryPage(items, Math.Max(0, reply.Number("nextCursor")), reply.Number("serverTime"), JsonData.Get(reply, "receipt"));
    }

    /// <summary>
    /// The draw under reply.lottery; null when the portal returns none with a positive id.
    /// </summary>
    public async Task<LotteryItem?> LotteryDetailAsync(long id, CancellationToken token = default) =>
        LotteryItem.Parse(JsonData.Get(await GetAsync($"lottery/{id}", token), "lottery"));

    /// <summary>
    /// What the create form needs: admin, treasuryBalance, groupTitle and balance.
    /// </summary>
    public Task<JsonElement> LotteryContextAsync(CancellationToken token = default) => GetAsync("lottery/context", token);

    /// <summary>
    /// Uploads a compressed JPEG poster and returns the id the create request refers to.
    /// </summary>
    public async Task<string> LotteryPosterAsync(byte[] jpeg, CancellationToken token = default)
    {
        var reply = await UploadAsync("lottery/posters", jpeg, "poster.jpg", "image/jpeg", token);
        return reply.Text("posterId") is { Length: > 0 } id ? id : throw new InvalidDataException("社区没有返回海报编号。");
    }

    /// <summary>
    /// The absolute address of a poster named in a chat notice, relative ones resolved on the
    /// portal origin; null for an empty value or one that points anywhere but the portal origin,
    /// so a notice cannot make the program fetch from another host.
    /// </summary>
    public string? LotteryPosterUrl(string url) => OnOrigin(url);

    /// <summary>
    /// Sends one submission for draw id (0 when creating) with spec as its content. The portal
    /// applies a request key once, so a repeat after a lost reply returns the first outcome.
    /// </summary>
    public Task<JsonElement> LotterySubmitAsync(long id, string action, JsonElement spec, string key, CancellationToken token = default) =>
        PostAsync("lottery/submit", new { id, action, spec, requestKey = key }, token);

    /// <summary>
    /// Reveals (issuing on the first call) the personal code of one prize won by winnerId; the
    /// reply carries winnerId, code, prizeName and instructions.
    /// </summary>
    public Task<JsonElement> LotteryClaimCodeAsync(long lotteryId, long winnerId, string key, CancellationToken token = default) =>
        PostAsync("lottery/claim-code", new { lotteryId, winnerId, requestKey = key }, token);
}
