/*
 * When a summary or directory check of the combined Emby catalogue is due. A checkpoint records
 * the last accepted refresh, whether an update was left unfinished, the failures in a row and the
 * time before which no retry is made. HybridSyncRecord persists a checkpoint with the snapshot it
 * belongs to, and HybridSyncProtocol says which HTTP failures call for a fresh portal sign-in.
 */
using System.Net;

namespace PelleNor.Services;

public sealed record HybridSyncCheckpoint(DateTimeOffset? LastAccepted, bool Updating, int Failures, DateTimeOffset? RetryAfter)
{
    /// <summary>
    /// An accepted summary is checked again after this long; entering the watch page shortens it.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan EntryInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A pending retry delay wins over everything else. Past it, a check is due when changed is
    /// set, an update was left unfinished, nothing was ever accepted, or (unless onlyChanged) the
    /// interval since the last acceptance has passed.
    /// </summary>
    public bool Due(DateTimeOffset now, bool entry, bool onlyChanged = false, bool changed = false)
    {
        if (RetryAfter is { } retry && now < retry) return false;
        if (changed || Updating || LastAccepted is null) return true;
        return !onlyChanged && now - LastAccepted.Value >= (entry ? EntryInterval : Interval);
    }

    /// <summary>
    /// Each failure in a row doubles the delay before the next retry, from one minute up to an
    /// hour: 1, 2, 4, ... 60 minutes.
    /// </summary>
    public HybridSyncCheckpoint Failed(DateTimeOffset now)
    {
        var failures = Failures + 1;
        var delay = TimeSpan.FromMinutes(Math.Min(60, Math.Pow(2, Math.Min(failures - 1, 6))));
        return this with { Failures = failures, RetryAfter = now + delay };
    }

    public static HybridSyncCheckpoint Accepted(HybridSyncCheckpoint previous, DateTimeOffset now)
        => previous with { LastAccepted = now, Updating = false, Failures = 0, RetryAfter = null };
}

public sealed record HybridSyncRecord(string Version, string ServerKey, string[] RootIds, HybridSyncCheckpoint Summary);

public static class HybridSyncProtocol
{
    /// <summary>
    /// A 401 means the portal session lapsed: the caller signs in again and retries. Other
    /// statuses, 403 among them, are not mended by a new session.
    /// </summary>
    public static bool Relogin(HttpRequestException error) => error.StatusCode == HttpStatusCode.Unauthorized;
}
