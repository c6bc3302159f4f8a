/*
 * Keeps locally saved play times and lets them override the server's last-played date.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelleNor.Models;

public sealed record EmbyResumeDate(string Id, long Position, long PlayedAt);

public static class EmbyResumeDates
{
    /// <summary>
    /// Prefers the primary server URL and hashes it with the user id, giving one hex key per server
    /// and user.
    /// </summary>
    public static string Scope(EmbySession session)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (session.PrimaryServerUrl ?? session.ServerUrl).Trim('/') + "|" + session.UserId)));

    /// <summary>
    /// The upper bound keeps seconds × 10,000,000 within long; 12.3456 s gives 123,456,000 ticks,
    /// which truncates to 12,345 ms.
    /// </summary>
    public static long Milliseconds(double seconds)
        => double.IsFinite(seconds) && seconds is > 0 and < 922_337_203_685.4775d
            ? (long)(seconds * 10_000_000) / 10_000 : 0;

    /// <summary>
    /// Strings without an offset are read as UTC, and failed or empty input gives 0.
    /// </summary>
    public static long Date(string value)
        => DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var result) ? result.ToUnixTimeMilliseconds() : 0;

    /// <summary>
    /// The saved time is used only while the resume position still matches it exactly and it is
    /// later than the server's date.
    /// </summary>
    public static EmbyItem Apply(EmbyItem item, IReadOnlyDictionary<string, EmbyResumeDate> dates)
        => dates.TryGetValue(item.Id, out var saved)
            && saved.Position == (item.ResumePositionMilliseconds ?? Milliseconds(item.ResumeSeconds))
            && saved.PlayedAt > Math.Max(0, Date(item.LastPlayedDate))
            ? item with { LastPlayedDate = DateTimeOffset.FromUnixTimeMilliseconds(saved.PlayedAt).ToString("O") }
            : item;
}
