/*
 * Checks that LibraryOrderSync uploads a local layout edit merged with the server's copy at the
 * server's revision, retries after a conflict, adopts the server layout when nothing is pending,
 * maps the classified-episodes id at the boundary, and refuses layouts that break its limits.
 */
using System.Net;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class LibraryOrderSyncTests
{
    /// <summary>
    /// Reads return the given remotes in order and repeat the last one once they run out. The first
    /// Conflicts saves throw 409, and only later saves are recorded.
    /// </summary>
    sealed class FakeApi(params LibraryOrderRemote[] remotes) : ILibraryOrderApi
    {
        int _reads;
        public int Conflicts { get; set; }
        public List<(long Revision, LibraryOrderEntry[] Entries)> Saves { get; } = [];

        /// <summary>
        /// The post-increment plus Math.Min means that with a single remote, every read returns
        /// remotes[0].
        /// </summary>
        public Task<LibraryOrderRemote> GetLibraryOrderAsync(CancellationToken token) =>
            Task.FromResult(remotes[Math.Min(_reads++, remotes.Length - 1)]);

        public Task SaveLibraryOrderAsync(long revision, LibraryOrderEntry[] entries, CancellationToken token)
        {
            if (Conflicts-- > 0) throw new HttpRequestException("conflict", null, HttpStatusCode.Conflict);
            Saves.Add((revision, entries));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Each sync starts from an empty layout with nothing pending and generation 0. Every state it
    /// persists is appended to `saved`.
    /// </summary>
    static LibraryOrderSync Sync(FakeApi api, List<LibraryOrderState> saved) =>
        new(api, new LibraryOrderState(LibraryLayout.Empty, null, 0), saved.Add);

    [Fact]
    public async Task EditIsMergedWithTheServerCopyAndUploadedAtItsRevision()
    {
        var api = new FakeApi(new LibraryOrderRemote(7, [new("b", true), new("c", true)])) { Conflicts = 1 };
        var saved = new List<LibraryOrderState>();
        var sync = Sync(api, saved);

        sync.Edit(new LibraryLayout(["a", "b"], ["b"]), ["a", "b"]);
        Assert.Equal(1, sync.State.Generation);
        await sync.SyncAsync(CancellationToken.None);

        // The first save met a conflict and was retried; the stored entries win, remote c is added.
        var (revision, entries) = Assert.Single(api.Saves);
        // The upload carries the server's revision 7, and the merged order a, b, c shows the
        // remote-only c appended. The local hide of b overrides the remote's visible flag.
        Assert.Equal(7, revision);
        Assert.Equal(["a", "b", "c"], entries.Select(e => e.Id));
        Assert.Equal([true, false, true], entries.Select(e => e.Visible));
        Assert.Null(sync.State.Pending);
        Assert.Equal(["a", "b", "c"], sync.State.Layout.Order);
        Assert.Equal(["b"], sync.State.Layout.Hidden);
        // Assert.Same requires that the last persisted state is the very object the sync now
        // holds.
        Assert.Same(saved[^1], sync.State);
        Assert.Equal("布局已同步", sync.Status);
    }

    [Fact]
    public async Task ServerLayoutIsAdoptedWithTheClassifiedIdMappedBack()
    {
        // The server sends the cloud-side classified id, hidden. With no pending edit, the layout
        // is adopted without any upload, and the id is translated to its local form in both Order
        // and Hidden.
        var api = new FakeApi(new LibraryOrderRemote(3, [new(LibraryOrderSync.ClassifiedCloud, false), new("x", true)]));
        var sync = Sync(api, []);

        await sync.SyncAsync(CancellationToken.None);

        Assert.Empty(api.Saves);
        Assert.Equal([LibraryOrderSync.ClassifiedLocal, "x"], sync.State.Layout.Order);
        Assert.Equal([LibraryOrderSync.ClassifiedLocal], sync.State.Layout.Hidden);
    }

    [Fact]
    public async Task RepeatedConflictsLeaveTheEditPending()
    {
        var api = new FakeApi(new LibraryOrderRemote(1, [])) { Conflicts = 3 };
        var sync = Sync(api, []);
        sync.Edit(new LibraryLayout(["a"], []), ["a"]);

        await sync.SyncAsync(CancellationToken.None);

        Assert.Empty(api.Saves);
        Assert.NotNull(sync.State.Pending);
        Assert.Equal("其他设备正在编辑，稍后自动重试", sync.Status);
    }

    /// <summary>
    /// The rows are 201 entries, a blank id, a 257-character id, one id listed twice, and a layout
    /// where every entry is hidden.
    /// </summary>
    public static TheoryData<LibraryOrderEntry[]> BrokenLayouts => new()
    {
        Enumerable.Range(0, 201).Select(i => new LibraryOrderEntry("id" + i, true)).ToArray(),
        new LibraryOrderEntry[] { new(" ", true) },
        new LibraryOrderEntry[] { new(new string('x', 257), true) },
        new LibraryOrderEntry[] { new("a", true), new("a", false) },
        new LibraryOrderEntry[] { new("a", false), new("b", false) },
    };

    [Theory]
    [MemberData(nameof(BrokenLayouts))]
    public void EditRefusesBrokenLayoutsAndKeepsTheState(LibraryOrderEntry[] entries)
    {
        Assert.Throws<InvalidOperationException>(() => LibraryOrderSync.Validate(entries));
        var saved = new List<LibraryOrderState>();
        var sync = Sync(new FakeApi(new LibraryOrderRemote(0, [])), saved);
        // Edit gets an empty order and every id as hidden. After the refusal, nothing may have
        // been persisted and the generation must stay 0.
        Assert.Throws<InvalidOperationException>(() => sync.Edit(new LibraryLayout([], entries.Select(e => e.Id).ToArray()), []));
        Assert.Empty(saved);
        Assert.Equal(0, sync.State.Generation);
    }
}
