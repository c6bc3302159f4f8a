/*
 * Plans thirteen drop times inside a 180-minute watch window and fixes them at construction. Tick
 * then hands them out one at a time as played time builds up. Position turns a drop index into a
 * fractional screen point.
 */
using System;

namespace PelleNor.Models;

public sealed class WatchSilverDropClock
{
    public long[] Schedule { get; }
    public const long WindowMilliseconds = 180 * 60 * 1000L;
    public const long VisibleMilliseconds = 60 * 1000L;
    public long Watched { get; private set; }
    public int NextIndex { get; private set; }
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public WatchSilverDropClock(Func<long, long, long>? random = null)
    {
        random ??= (min, max) => Random.Shared.NextInt64(min, max + 1);
        Schedule = new long[13];
        long candidate = random(8 * 60 * 1000L, 15 * 60 * 1000L);
        for (var index = 0; index < Schedule.Length; index++)
        {
            var remaining = (13 - index - 1) * 7 * 60 * 1000L;
            var latest = WindowMilliseconds - 2 * VisibleMilliseconds - remaining;
            var earliest = index == 0 ? 8 * 60 * 1000L : Schedule[index - 1] + 7 * 60 * 1000L;
            // Clamping keeps drops at least 7 minutes apart and early enough that the rest still
            // fit, so the last one lands by minute 178. earliest never passes latest, because
            // both grow by 7 minutes per index.
            Schedule[index] = Math.Clamp(candidate, earliest, latest);
            candidate = Schedule[index] + 14 * 60 * 1000L + random(-4 * 60 * 1000L, 4 * 60 * 1000L);
        }
    }
    public int? Tick(long elapsed, bool playing, bool dropVisible)
    {
        // Each call credits at most 1.5 s, so a stall or a seek can't skip past several drops at
        // once. At most one index is released per call, and none while a drop is showing.
        if (playing) Watched = Math.Min(WindowMilliseconds, Watched + Math.Clamp(elapsed, 0, 1500));
        if (!playing || dropVisible || NextIndex >= Schedule.Length || Watched < Schedule[NextIndex]) return null;
        return NextIndex++;
    }
    public static (double X, double Y) Position(int index)
    {
        ulong hashA = (ulong)(index * 7919 + 31);
        // For index 0, hashA is 31 and (31 × 1103515245 + 12345) % 10000 = 4940, so x = 0.16 +
        // 0.494 × 0.68 ≈ 0.496. x always stays within 0.16–0.84 and y within 0.24–0.58.
        double x = 0.16 + ((hashA * 1103515245UL + 12345UL) % 10000) / 10000.0 * 0.68;
        double y = 0.24 + ((hashA * 2654435761UL + 97UL) % 10000) / 10000.0 * 0.34;
        return (x, y);
    }
}
