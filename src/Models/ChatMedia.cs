/*
 * A sticker, GIF or uploaded picture sent in the lobby chat. A message carries one as its whole
 * text in the marker form [media:TYPE:ID]; Parse reads that form back and rejects anything else,
 * so plain text never turns into media. CharacterCount is the length rule the chat's 240 limit
 * uses: a marker counts as one character, other text by its text elements, so an emoji built of
 * several UTF-16 units counts once.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelleNor.Models;

public sealed partial record ChatMedia(string Id, string Type)
{
    public string Marker => $"[media:{Type}:{Id}]";

    public static ChatMedia? Parse(string? text)
    {
        var match = text is null ? null : MarkerPattern().Match(text.Trim());
        return match is { Success: true } ? new(match.Groups["id"].Value, match.Groups["type"].Value) : null;
    }

    public static int CharacterCount(string? text) =>
        string.IsNullOrEmpty(text) ? 0 : Parse(text) is not null ? 1 : new StringInfo(text).LengthInTextElements;

    [GeneratedRegex(@"^\[media:(?<type>sticker|gif|image):(?<id>[A-Za-z0-9_.\-]{1,128})\]$")]
    private static partial Regex MarkerPattern();
}
