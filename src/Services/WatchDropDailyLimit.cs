/*
 * Remembers, per member, the portal day on which the watch drops hit their daily limit, so the
 * player stops dropping coins for that member until the portal's next day begins. Days are the
 * portal's calendar days (Beijing time, yyyy-MM-dd), the form WatchDropClaim.Day arrives in.
 */
namespace PelleNor.Services;

public sealed class WatchDropDailyLimit(Func<DateTimeOffset>? clock, TimeSpan? offset)
{
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly TimeSpan _offset = offset ?? TimeSpan.FromHours(8);
    private readonly Dictionary<long, string> _reached = [];

    public string Today => _clock().ToOffset(_offset).ToString("yyyy-MM-dd");

    public bool IsReached(long uid) => _reached.TryGetValue(uid, out var day) && day == Today;

    /// <summary>
    /// An empty day from the portal stands for today.
    /// </summary>
    public void MarkReached(long uid, string day) => _reached[uid] = day.Length > 0 ? day : Today;
}
