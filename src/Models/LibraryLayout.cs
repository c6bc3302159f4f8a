/*
 * Stores the user's library order and hidden libraries as immutable ID lists. Ordered applies the
 * saved order to a library set, and Move and Toggle return new layouts to persist.
 */
namespace PelleNor.Models;

/// <summary>Platform-independent persisted library ordering/visibility contract.</summary>
public sealed record LibraryLayout(string[] Order, string[] Hidden)
{
    public static LibraryLayout Empty => new([], []);
    public const string RecentId = "obvirel.virtual.recently-added";

    public IReadOnlyList<EmbyLibrary> Ordered(IEnumerable<EmbyLibrary> libraries)
    {
        // Distinct keeps the first position of any duplicated ID.
        var positions = Order.Distinct().Select((id, index) => (id, index)).ToDictionary(v => v.id, v => v.index);
        // Libraries not in Order sort after the listed ones (int.MaxValue) and then by name. The
        // exception is -1, placing them first: the recently-added ID when Order is empty, or any
        // "mac-multi/" ID ending in it.
        return libraries.DistinctBy(library => library.Id).OrderBy(library => positions.GetValueOrDefault(library.Id,
            (Order.Length > 0 || library.Id != RecentId)
                && (!library.Id.StartsWith("mac-multi/", StringComparison.Ordinal)
                    || !library.Id.EndsWith($"/{RecentId}", StringComparison.Ordinal)) ? int.MaxValue : -1))
            .ThenBy(library => library.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public LibraryLayout Move(IReadOnlyList<EmbyLibrary> libraries, string id, int direction)
    {
        var ordered = Ordered(libraries).Select(library => library.Id).ToList();
        var index = ordered.IndexOf(id);
        if (index < 0) return this;
        // Moving past either end clamps to that end. The whole displayed order, including
        // previously unlisted libraries, becomes the saved Order.
        int target = Math.Clamp(index + direction, 0, ordered.Count - 1);
        ordered.RemoveAt(index); ordered.Insert(target, id);
        return this with { Order = [.. ordered] };
    }

    public LibraryLayout Toggle(string id) => this with
    {
        Hidden = Hidden.Contains(id) ? [.. Hidden.Where(value => value != id)] : [.. Hidden.Append(id).Distinct()],
    };
}
