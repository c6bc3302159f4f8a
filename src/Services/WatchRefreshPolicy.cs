/*
 * The schedule of the watch page's background refresh, kept per server, user and profile. A
 * light check compares the server's refresh signature; a full directory sync runs when it changed,
 * when a run was left pending, or when the last full sync is old. Failures push the next try back.
 */
namespace PelleNor.Services;

/// <summary>
/// LastCheck and FullSync are the last successful check and full sync; RetryAfter, set by a
/// failure, holds every check back until it passes; Pending marks a run that never finished.
/// </summary>
public sealed record WatchRefreshState(DateTimeOffset? LastCheck, string Signature, DateTimeOffset? FullSync,
    int Failures, DateTimeOffset? RetryAfter, bool Pending);

public static class WatchRefreshPolicy
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Entering the watch page checks sooner than the periodic timer does.
    /// </summary>
    public static readonly TimeSpan EntryInterval = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan FullInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// A short hash of the normalized server, the user and the profile uid, safe as a file or key
    /// name: two accounts never share a schedule or a cache folder.
    /// </summary>
    public static string Identity(string serverUrl, string userId, long uid) =>
        EmbyCatalogStore.Hash($"{serverUrl.TrimEnd('/').ToLowerInvariant()}|{userId}|{uid}")[..32];

    public static bool Due(WatchRefreshState state, DateTimeOffset now, bool entry)
    {
        if (state.RetryAfter is { } retry && now < retry) return false;
        return state.Pending || state.LastCheck is not { } last || now - last >= (entry ? EntryInterval : CheckInterval);
    }

    public static bool FullDue(WatchRefreshState state, DateTimeOffset now) =>
        state.FullSync is not { } full || now - full >= FullInterval;

    /// <summary>
    /// The delay doubles with each failure in a row, from one minute up to thirty.
    /// </summary>
    public static WatchRefreshState Failed(WatchRefreshState state, DateTimeOffset now)
    {
        var failures = state.Failures + 1;
        return state with { Failures = failures, RetryAfter = now + TimeSpan.FromMinutes(Math.Min(30, Math.Pow(2, Math.Min(failures - 1, 5)))) };
    }
}
