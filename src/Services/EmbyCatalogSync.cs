/*
 * Copies the portal catalog into the local store in a fixed order. It begins a session, or uses a
 * supplied begin response, then bootstraps the store and polls until a manifest is ready. It
 * reconciles the store to learn which keys to fetch, downloads them in checked pages of eight, and
 * finishes. Every portal call goes through RetryAsync after the optional beforeRequest hook, and
 * once a sync token exists a close call always follows.
 */
using System.IO;
using System.Text.Json;

namespace PelleNor.Services;

public sealed class EmbyCatalogSync(PortalClient portal, Models.EmbySession session, EmbyCatalogStore store)
{
    readonly PortalClient _portal = portal;
    readonly Models.EmbySession _session = session;
    readonly EmbyCatalogStore _store = store;
    public event Action<string>? Progress;
    public event Action? Changed;
    public async Task RunAsync(CancellationToken token, JsonElement? initial = null, Func<CancellationToken, Task>? beforeRequest = null)
    {
        // There are at most two rounds. The second runs only after an HTTP 410 ended the first,
        // and it always begins a fresh session instead of reusing the seeded response.
        for (int restart = 0; restart < 2; restart++)
        {
        string? syncToken = null;
        try
        {
        if (beforeRequest != null) await beforeRequest(token);
        Progress?.Invoke("正在准备本机目录");
        var begin = restart == 0 && initial is { } seeded ? seeded : await RetryAsync(() => _portal.BeginEmbyCatalogAsync(_session, token), token);
        syncToken = Models.JsonData.Text(begin, "syncToken", "");
        if (syncToken.Length == 0) throw new InvalidDataException("目录同步会话无效。");
        await Task.Run(() => _store.Bootstrap(begin), token);
        Changed?.Invoke();
        JsonElement manifest = default;
        // Up to 600 polls one second apart, so about ten minutes plus request time before the
        // timeout below.
        for (int poll = 0; poll < 600; poll++)
        {
            if (beforeRequest != null) await beforeRequest(token);
            var status = await RetryAsync(() => _portal.EmbyCatalogPhaseAsync("status", syncToken, null, token), token);
            if (Models.JsonData.Flag(status, "ready")) { manifest = status; break; }
            await Task.Delay(1000, token);
        }
        if (manifest.ValueKind != JsonValueKind.Object) throw new TimeoutException("目录准备超时。");
        string[] keys = await Task.Run(() => _store.Reconcile(manifest), token);
        Changed?.Invoke();
        int completed = 0;
        var desired = Models.JsonData.Array(manifest, "works").ToDictionary(w => Models.JsonData.Text(w, "key", ""), w => Models.JsonData.Text(w, "digest", ""));
        foreach (var batch in keys.Chunk(8))
        {
            token.ThrowIfCancellationRequested();
            if (beforeRequest != null) await beforeRequest(token);
            var page = await RetryAsync(() => _portal.EmbyCatalogPhaseAsync("page", syncToken, batch, token), token);
            var works = Models.JsonData.Array(page, "works");
            // A page is rejected unless its version equals the manifest's, it holds exactly one
            // work per requested key with no repeats or extra keys, and every digest matches the
            // manifest. The throw comes before SavePage, so stored content is left unchanged.
            if (Models.JsonData.Text(page, "version", "") != Models.JsonData.Text(manifest, "version", "") || works.Length != batch.Length || works.Select(w => Models.JsonData.Text(w, "key", "")).Distinct().Count() != batch.Length || works.Any(w => !batch.Contains(Models.JsonData.Text(w, "key", "")) || desired.GetValueOrDefault(Models.JsonData.Text(w, "key", "")) != Models.JsonData.Text(w, "digest", ""))) throw new InvalidDataException("目录分块与当前清单不一致，已保留已有内容。");
            await Task.Run(() => _store.SavePage(page), token);
            completed += batch.Length; Progress?.Invoke($"目录同步 {completed}/{keys.Length}");
            // With full batches of eight, Changed fires every fourth page (32 works). A shorter
            // last batch, such as keys 49 and 50 of 50, fires through the equality test instead.
            if (completed % 32 == 0 || completed == keys.Length) Changed?.Invoke();
        }
        token.ThrowIfCancellationRequested();
        await Task.Run(() => _store.Finish(), token);
        Changed?.Invoke();
        Progress?.Invoke("本机目录已同步");
        return;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Gone && restart == 0) { Progress?.Invoke("目录会话已过期，正在续传…"); }
        finally
        {
            // Close gets its own 8-second limit, separate from the caller's token, and its
            // failures are swallowed.
            if (syncToken != null)
                try { using var close = new CancellationTokenSource(TimeSpan.FromSeconds(8)); await _portal.EmbyCatalogPhaseAsync("close", syncToken, null, close.Token); } catch (Exception) { }
        }
        }
    }

    internal static async Task<JsonElement> RetryAsync(Func<Task<JsonElement>> action, CancellationToken token)
    {
        // Makes up to six calls. Cancellation of the caller's token is rethrown at once. Other
        // failures, including unrelated cancellations, are retried while attempt is below 5, and
        // the sixth failure propagates.
        for (int attempt = 0; ; attempt++)
        {
            try { return await action(); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception) when (attempt < 5)
            {
                // Attempts 0 to 4 wait 500, 1000, 2000, 4000 and 8000 ms, each plus up to 249 ms
                // of jitter.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(8000, 500 * Math.Pow(2, attempt)) + Random.Shared.Next(0, 250)), token);
            }
        }
    }
}
