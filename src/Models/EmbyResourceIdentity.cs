/*
 * Identifies a playable file by its slash-normalized path, or else by item id.
 */
namespace PelleNor.Models;

public static class EmbyResourceIdentity
{
    public static string Key(EmbyItem item)
        => item.MediaPath.Length > 0
            ? "file|" + item.MediaPath.Replace('\\', '/')
            : "item|" + item.Id;
}
