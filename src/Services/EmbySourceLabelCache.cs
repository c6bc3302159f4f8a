/*
 * Keeps the last known source format per server, user, item and source in a JSON file. Each fresh
 * result is merged with the stored one, so fields the server leaves out are filled from earlier
 * results. One static lock serialises all instances.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;
public sealed class EmbySourceLabelCache(string? root = null)
{
    private readonly string _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "source-labels-v1");
    private static readonly object Gate = new();
    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    public EmbySourceFormat Resolve(EmbySession session, string itemId, string sourceId, EmbySourceFormat fresh)
    {
        if (itemId.Length == 0 && sourceId.Length == 0) return fresh; string owner = Path.Combine(_root, Hash(session.ServerUrl.TrimEnd('/').ToLowerInvariant() + "|" + session.UserId)), file = Path.Combine(owner, Hash(itemId + "|" + sourceId) + ".json");
        // The file is rewritten only when the merged value has a label and differs from what was
        // stored. On IO, access or JSON errors the fresh value is returned unmerged.
        lock (Gate) try { EmbySourceFormat? old = File.Exists(file) ? JsonSerializer.Deserialize<EmbySourceFormat>(File.ReadAllText(file)) : null; EmbySourceFormat merged = fresh.FillMissing(old); if (merged.Label.Length > 0 && merged != old) { Directory.CreateDirectory(owner); string temp = file + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(merged)); File.Move(temp, file, true); } return merged; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return fresh; }
    }
}
