/*
 * Chooses a profile's display name and remembers site-confirmed names in local preferences, keyed
 * by environment and uid, for reuse.
 */
using PelleNor.Models;

namespace PelleNor.Services;

/// <summary>Chooses the account name to display, preferring a site-confirmed nickname.</summary>
public static class AccountDisplayNames
{
    public static bool IsConfirmedSiteName(PortalProfile profile) => profile.Uid > 0
        && (!string.IsNullOrWhiteSpace(profile.ObvirelNickname) || profile.DisplayNameSource == "obvirel" && !string.IsNullOrWhiteSpace(profile.DisplayName));

    /// <summary>
    /// Falls through in order: a non-positive uid keeps DisplayName, a confirmed name prefers the
    /// nickname, then comes the cached name, then a display name not sourced from telegram, and
    /// otherwise a fallback such as ObviRel 42.
    /// </summary>
    public static string Choose(PortalProfile profile, string? confirmedCache)
        => profile.Uid <= 0 ? profile.DisplayName
            : IsConfirmedSiteName(profile) ? string.IsNullOrWhiteSpace(profile.ObvirelNickname) ? profile.DisplayName : profile.ObvirelNickname!
            : !string.IsNullOrWhiteSpace(confirmedCache) ? confirmedCache!
            : profile.DisplayNameSource != "telegram" && !string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.DisplayName
            : $"ObviRel {profile.Uid}";

    public static PortalProfile Apply(PortalProfile profile, string environment)
    {
        var key = $"identity.site.{environment}.{profile.Uid}";
        var cached = profile.Uid > 0 ? LocalPreferences.Read(key, "") : "";
        var name = Choose(profile, cached);
        // Only confirmed names that changed are saved, and a save error is ignored.
        if (IsConfirmedSiteName(profile) && cached != name) { try { LocalPreferences.Save(key, name); } catch { } }
        return profile with { DisplayName = name };
    }
}
