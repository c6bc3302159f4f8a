/*
 * Reads fields from JSON elements without ever throwing, returning a fallback when the field is
 * missing or has the wrong type. Get yields a default element for missing keys or non-objects, so
 * calls can be chained through absent parents.
 */
using System.Text.Json;

namespace PelleNor.Models;

public static class JsonData
{
    public static JsonElement Get(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var found)
            ? found : default;

    public static string Text(this JsonElement value, string key, string fallback = "")
    {
        var found = Get(value, key);
        // Numbers are returned as their raw JSON text.
        return found.ValueKind == JsonValueKind.String ? found.GetString() ?? fallback
            : found.ValueKind == JsonValueKind.Number ? found.ToString() : fallback;
    }

    public static long Number(this JsonElement value, string key, long fallback = 0)
    {
        var found = Get(value, key);
        // A string such as "42" also parses, while fractional values like 3.5 fall to the
        // fallback.
        return found.ValueKind == JsonValueKind.Number && found.TryGetInt64(out var number) ? number
            : long.TryParse(found.ToString(), out number) ? number : fallback;
    }

    public static double Decimal(this JsonElement value, string key, double fallback = 0)
    {
        var found = Get(value, key);
        // NaN and infinities are rejected in favour of the fallback.
        return found.ValueKind == JsonValueKind.Number && found.TryGetDouble(out var number)
            && double.IsFinite(number) ? number : fallback;
    }

    public static bool Flag(this JsonElement value, string key, bool fallback = false)
    {
        var found = Get(value, key);
        return found.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => bool.TryParse(found.ToString(), out var parsed) ? parsed : fallback,
        };
    }

    public static JsonElement[] Array(JsonElement value, string key) => Items(Get(value, key));

    /// <summary>
    /// Anything that is not an array becomes an empty array.
    /// </summary>
    public static JsonElement[] Items(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToArray() : [];
}
