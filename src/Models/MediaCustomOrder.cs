/*
 * Builds the saved drag-and-drop card order by merging the saved IDs with the available ones and
 * moving one ID in front of another.
 */
namespace PelleNor.Models;

public static class MediaCustomOrder
{
    /// <summary>Move a dragged card before its drop target in the saved sequence, then append unseen IDs in
    /// the current sort's order. Dropping on itself or missing either ID returns the current complete order.</summary>
    public static string[] MoveBefore(IEnumerable<string> saved, IEnumerable<string> available,
        string source, string target)
    {
        // Saved IDs come first and duplicates keep their first position.
        var values = saved.Concat(available).Distinct().ToList();
        if (source == target || !values.Contains(source) || !values.Contains(target)) return values.ToArray();
        values.Remove(source);
        // The target's index is looked up after the removal, so [a,b,c] moving c before a gives
        // [c,a,b].
        values.Insert(values.IndexOf(target), source);
        return values.ToArray();
    }
}
