/*
 * Reward claim result: amount, daily-limit flag and day.
 */
namespace PelleNor.Services;
public sealed record WatchDropClaim(bool Claimed, long Amount, bool DailyLimitReached, string Day);
