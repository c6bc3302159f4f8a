/*
 * Builds the member's avatar record from portal JSON, and defines a plain id and URL pair for
 * avatar choices.
 */
using System.Text.Json;

namespace PelleNor.Models;

public sealed record PortalAvatar(long AccountId, long Revision, string Source, string AvatarId, string Url)
{
    public static PortalAvatar? Parse(JsonElement root)
    {
        var avatar = JsonData.Get(root, "avatar");
        // A missing avatar object or a non-positive accountId yields null instead of a partial
        // record.
        if (avatar.ValueKind != JsonValueKind.Object || JsonData.Number(avatar, "accountId") <= 0) return null;
        return new(
            JsonData.Number(avatar, "accountId"),
            JsonData.Number(avatar, "revision"),
            JsonData.Text(avatar, "source"),
            JsonData.Text(avatar, "avatarId"),
            JsonData.Text(avatar, "url"));
    }
}

public sealed record PortalAvatarChoice(string Id, string Url);
