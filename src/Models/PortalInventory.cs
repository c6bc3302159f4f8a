/*
 * Reads invite and rename card counts from a profile's inventory and formats them as labels, where
 * a dash means unknown.
 */
using System.Globalization;
using System.Text.Json;

namespace PelleNor.Models;

public sealed record PortalInventory(long? InviteCards = null, long? RenameCards = null)
{
    public string InviteLabel => Label(InviteCards);
    public string RenameLabel => Label(RenameCards);
    /// <summary>
    /// N0 follows the current culture, so 1234 shows as 1,234 under en-US.
    /// </summary>
    private static string Label(long? count) => count is null ? "—" : $"{count.Value:N0} 张";

    public static PortalInventory Parse(JsonElement profile)
    {
        if (profile.ValueKind != JsonValueKind.Object ||
            !profile.TryGetProperty("inventory", out var inventory))
        {
            return new();
        }
        return new(Read(inventory, "inviteCards"), Read(inventory, "renameCards"));
    }

    private static long? Read(JsonElement source, string key)
    {
        if (source.ValueKind != JsonValueKind.Object ||
            !source.TryGetProperty(key, out var value)) return null;
        // A number must fit a long and be non-negative, so 1.5 or -2 gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= 0)
            return number;
        // NumberStyles.None accepts digits only, so "12" gives 12, while " 12", "-3" or "1,000"
        // give null.
        if (value.ValueKind == JsonValueKind.String &&
            long.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
            number >= 0)
        {
            return number;
        }
        return null;
    }
}
