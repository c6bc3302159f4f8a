/*
 * Keeps the media-library order and visibility in step with the server. Edit turns a local layout
 * into an entry list, checks it, raises the generation and stores it through the save callback.
 * SyncAsync then fetches the server copy and either adopts it or merges and uploads the stored
 * entries, retrying on conflicts. The generation number lets a sync detect an Edit made while it
 * was awaiting the server.
 */
using PelleNor.Models;

namespace PelleNor.Services;

// The local classified group maps to the server's shared token at the API boundary.
public sealed class LibraryOrderSync(ILibraryOrderApi api, LibraryOrderState state,
    Action<LibraryOrderState> save)
{
    /// <summary>
    /// Ids are translated only at the boundary: Cloud maps this id to ClassifiedCloud when sending,
    /// and Local maps it back when adopting server data, so other ids pass through unchanged.
    /// </summary>
    public const string ClassifiedLocal = "obvirel.virtual.classified-episodes";
    public const string ClassifiedCloud = "obvirel.virtual.classified-series";
    private readonly ILibraryOrderApi _api = api;
    private readonly SemaphoreSlim _gate = new(1);
    private readonly Action<LibraryOrderState> _save = save;
    public LibraryOrderState State { get; private set; } = state;
    public event Action? Changed;
    public string Status { get; private set; } = "";

    static string Cloud(string id) => id == ClassifiedLocal ? ClassifiedCloud : id;
    static string Local(string id) => id == ClassifiedCloud ? ClassifiedLocal : id;

    public void Edit(LibraryLayout layout, IEnumerable<string> available)
    {
        // Order comes first, then unlisted available ids, then hidden ones, deduplicated after
        // mapping; for example order [x], available [x, y] and hidden [z] give [x, y, z].
        var ids = layout.Order.Concat(available).Concat(layout.Hidden).Select(Cloud).Distinct().ToArray();
        var hidden = layout.Hidden.Select(Cloud).ToHashSet();
        // An entry is visible unless its id is in the hidden set, so z above gets Visible false.
        var entries = ids.Select(id => new LibraryOrderEntry(id, !hidden.Contains(id))).ToArray();
        Validate(entries);
        // Validate runs before the generation is raised, so a rejected layout leaves State
        // unchanged.
        var generation = State.Generation + 1;
        Commit(new LibraryOrderState(layout, entries, generation));
        Status = "布局已保存，等待同步";
    }

    void Commit(LibraryOrderState state)
    {
        // Saving before assigning State means a throwing save leaves State as it was and raises no
        // Changed.
        _save(state);
        State = state;
        Changed?.Invoke();
    }

    public static void Validate(LibraryOrderEntry[] entries)
    {
        // Throws for more than 200 entries, a blank id, an id over 256 characters, a duplicate id,
        // or a non-empty list with nothing visible.
        if (entries.Length > 200 || entries.Any(e => string.IsNullOrWhiteSpace(e.Id) || e.Id.Length > 256)
            || entries.Select(e => e.Id).Distinct().Count() != entries.Length
            || entries.Length > 0 && !entries.Any(e => e.Visible))
            throw new InvalidOperationException("布局同步未完成：最多 200 项，且至少保留一个可见媒体库。");
    }

    public async Task SyncAsync(CancellationToken token)
    {
        // A zero timeout means a call made while a sync is running returns at once instead of
        // queuing.
        if (!await _gate.WaitAsync(0, token)) return;
        try
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Captured before the fetch; if Edit raises the generation meanwhile, the fetched
                // data is stale and the loop retries.
                var generation = State.Generation;
                var remote = await _api.GetLibraryOrderAsync(token);
                token.ThrowIfCancellationRequested();
                if (State.Pending is not { } pending)
                {
                    if (generation == State.Generation)
                    {
                        // A revision of 0 means the server holds no layout, so the local one is
                        // kept.
                        if (remote.Revision > 0)
                        {
                            var layout = remote.Entries;
                            Commit(new LibraryOrderState(new LibraryLayout(
                            [.. layout.Select(e => Local(e.Id))],
                            [.. layout.Where(e => !e.Visible).Select(e => Local(e.Id))]), null, generation));
                        }
                        Status = "布局已同步";
                        return;
                    }
                    continue;
                }

                generation = State.Generation;
                var known = pending.Select(e => e.Id).ToHashSet();
                // Stored entries win and keep their order, and remote ids they lack are appended;
                // pending [a, b hidden] with remote [b, c] gives [a, b hidden, c].
                var merged = pending.Concat(remote.Entries.Where(e => !known.Contains(e.Id))).ToArray();
                Validate(merged);
                // Sending the fetched revision lets the server reject a stale write with Conflict,
                // which starts another attempt.
                try { await _api.SaveLibraryOrderAsync(remote.Revision, merged, token); }
                catch (HttpRequestException error) when (error.StatusCode == System.Net.HttpStatusCode.Conflict) { continue; }
                token.ThrowIfCancellationRequested();
                // Null is passed where the entries went so the upload is not repeated, but only
                // when no Edit landed during the save.
                if (generation == State.Generation)
                {
                    Commit(new LibraryOrderState(new LibraryLayout(
                        [.. merged.Select(e => Local(e.Id))],
                        [.. merged.Where(e => !e.Visible).Select(e => Local(e.Id))]), null, generation));
                    Status = "布局已同步";
                    return;
                }
            }
            Status = "其他设备正在编辑，稍后自动重试";
        }
        finally { _gate.Release(); }
    }
}
