/*
 * The portal's copies of the shared Emby catalogue. Three jobs use it: the catalog sync
 * (EmbyCatalogSync) begins a sync session, polls its status, fetches works page by page and closes
 * it; single catalogs are read by item id (EmbySharedCatalog's fetch); and the combined catalogue
 * (EmbyHybridCatalog) reads a summary manifest, the summary pages it names and the directory
 * phases of its database sync. Sync and summary tokens travel in request bodies, never in URLs.
 * The replies are handed back as JSON for those callers to check against their manifests, except
 * the summary, whose token, expiry and manifest are read here.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient
{
    /// <summary>
    /// Opens a catalog sync session for the session's media user; the reply carries syncToken,
    /// serverKey, libraries and the first home entries. The Emby access token stays on this machine.
    /// </summary>
    public Task<JsonElement> BeginEmbyCatalogAsync(EmbySession session, CancellationToken token = default) =>
        PostAsync("emby/catalog/sync", new { serverUrl = session.ServerUrl, userId = session.UserId }, token);

    /// <summary>
    /// One step of an open sync session: "status" (ready with the manifest once prepared), "page"
    /// (the works of the given keys) or "close".
    /// </summary>
    public Task<JsonElement> EmbyCatalogPhaseAsync(string phase, string syncToken, string[]? keys, CancellationToken token = default) =>
        PostAsync("emby/catalog/sync/" + Uri.EscapeDataString(phase), new { syncToken, keys = keys ?? [] }, token);

    /// <summary>
    /// The catalog (related versions and seasons) of one item as the session's media user sees it.
    /// </summary>
    public Task<JsonElement> EmbyCatalogAsync(EmbySession session, string id, CancellationToken token = default) =>
        GetAsync($"emby/catalog/items/{Uri.EscapeDataString(id)}?serverUrl={Uri.EscapeDataString(session.ServerUrl)}&userId={Uri.EscapeDataString(session.UserId)}", token);

    /// <summary>
    /// Asks for the current summary, sending the previous summary token so the portal names in
    /// pageBatches only the entries changed since then. Null when the portal reports the summary
    /// unavailable. A reply without a token or a readable expiry is rejected. relogin: the caller
    /// answers a 401 by signing in again (Drop, then KeepAliveAsync), so the stored session is left
    /// in place by the rejection.
    /// </summary>
    public async Task<(string SummaryToken, DateTimeOffset ExpiresAt, EmbySummaryManifest Manifest)?> EmbySummaryAsync(string previousToken, CancellationToken token = default, bool relogin = false)
    {
        var body = new { summaryToken = previousToken };
        var reply = relogin ? await KeepSessionPostAsync("emby/summary", body, token) : await PostAsync("emby/summary", body, token);
        if (!reply.Flag("available", true)) return null;
        var summaryToken = reply.Text("summaryToken");
        if (summaryToken.Length == 0) throw new InvalidDataException("社区没有返回摘要令牌。");
        var expires = JsonData.Get(reply, "expiresAt");
        DateTimeOffset expiresAt;
        if (expires.ValueKind == JsonValueKind.Number && expires.TryGetInt64(out var seconds)) expiresAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
        else if (!DateTimeOffset.TryParse(expires.ValueKind == JsonValueKind.String ? expires.GetString() : null, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiresAt))
            throw new InvalidDataException("摘要令牌缺少有效期。");
        return (summaryToken, expiresAt, new EmbySummaryManifest(reply));
    }

    /// <summary>
    /// The entries of one page batch. The summary token authorizes its pages on its own, so they go
    /// without the session and a lapsed token never costs the sign-in.
    /// </summary>
    public Task<JsonElement> EmbySummaryPageAsync(string summaryToken, string[] ids, CancellationToken token = default) =>
        SendAsync(HttpMethod.Post, "emby/summary/page", new { summaryToken, ids }, token, sessionAgnostic: true);

    /// <summary>
    /// One phase of the directory database download under a summary token: "manifest", "chunk"
    /// (one gzip chunk by id) or "works" (single works by id). relogin as in EmbySummaryAsync.
    /// </summary>
    public async Task<JsonElement> EmbyDirectoryAsync(string phase, string summaryToken, string version, string chunk, string[] ids, CancellationToken token = default, bool relogin = false)
    {
        var path = "emby/directory/" + Uri.EscapeDataString(phase);
        var body = new { summaryToken, version, chunk, ids };
        return relogin ? await KeepSessionPostAsync(path, body, token) : await PostAsync(path, body, token);
    }

    /// <summary>
    /// A POST that carries the session but does not let a 401 clear it: the bearer is set here and
    /// LoadAsync is told the request is session-agnostic.
    /// </summary>
    private async Task<JsonElement> KeepSessionPostAsync(string path, object body, CancellationToken token)
    {
        var session = Token;
        using var response = await LoadAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(path))
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json")
            };
            if (session.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
            return request;
        }, token, sessionAgnostic: true);
        var text = await response.Content.ReadAsStringAsync(token);
        using var document = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        return document.RootElement.Clone();
    }
}

/// <summary>
/// The summary reply: the manifest JSON itself (schemaVersion, serverKey, version, rootIDs,
/// libraries, entries with id and digest, updatedAt), plus pageBatches, the id batches to fetch.
/// It converts to that JSON for EmbyHybridData.Merge, which drops the reply-only fields.
/// </summary>
public sealed record EmbySummaryManifest(JsonElement Json)
{
    public string ServerKey => Json.Text("serverKey");
    public string[] RootIds => JsonData.Array(Json, "rootIDs").Select(Id).ToArray();
    public string[][] PageBatches => JsonData.Array(Json, "pageBatches").Select(batch => batch.Items().Select(Id).ToArray()).ToArray();
    public static implicit operator JsonElement(EmbySummaryManifest manifest) => manifest.Json;

    /// <summary>
    /// A non-string id reads as "", which every later check rejects.
    /// </summary>
    private static string Id(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
