/*
 * Small helpers shared across the app's services. Json reads stored JSON text, such as a row of a
 * local table, into a view whose fields can be looked up by name without ever throwing.
 */
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public static class AppService
{
    /// <summary>
    /// Text that is not valid JSON gives an empty view, so one corrupt row is skipped rather than
    /// failing the whole read.
    /// </summary>
    public static JsonFields Json(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return new(document.RootElement.Clone());
        }
        catch (JsonException) { return new(default); }
    }
}

/// <summary>
/// A missing field, or any field of a root that is not an object, reads as an Undefined element.
/// </summary>
public readonly record struct JsonFields(JsonElement Root)
{
    public JsonElement this[string key] => JsonData.Get(Root, key);
}
