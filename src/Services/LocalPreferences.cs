/*
 * Stores device-local preferences as one JSON object of key-to-value entries in a file under
 * LocalApplicationData. Read and Save share a lock, and Save rewrites the whole file after merging
 * in one key.
 */
using System.IO;
using System.Text.Json;

namespace PelleNor.Services;

// Device-local UI state, stored under LocalApplicationData.
public sealed class LocalPreferences
{
    // The tests point it at a temporary folder.
    internal static string PathName { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelleNor", "preferences.json");
    static readonly object Gate = new();

    public static T Read<T>(string key, T fallback)
    {
        lock (Gate)
        {
            try
            {
                var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PathName));
                // A missing key, a null document or a value that deserializes to null all yield
                // the fallback.
                return values != null && values.TryGetValue(key, out var item)
                    ? JsonSerializer.Deserialize<T>(item) ?? fallback : fallback;
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return fallback; }
        }
    }

    public static void Save<T>(string key, T value)
    {
        lock (Gate)
        {
            Dictionary<string, JsonElement> values;
            try
            {
                // A missing or unparsable file starts an empty map, so Save discards a corrupt
                // file rather than failing.
                values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PathName)) ?? [];
            }
            catch (Exception error) when (error is IOException or JsonException) { values = []; }
            values[key] = JsonSerializer.SerializeToElement(value);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            var temp = PathName + ".tmp";
            // Writing a temporary file and then moving it over the target keeps readers from
            // seeing a half-written file.
            File.WriteAllText(temp, JsonSerializer.Serialize(values));
            File.Move(temp, PathName, true);
        }
    }
}
