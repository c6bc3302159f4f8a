/*
 * Checks when a background check of the watch catalogue is due: a failure's retry delay holds
 * every check back and grows with each failure, a change or an unfinished run makes a check due at
 * once, and otherwise the interval since the last success decides, shorter on entering the page.
 */
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class SyncScheduleTests
{
    /// <summary>
    /// A fixed clock keeps every offset in the cases exact.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(null, false, false, false, false, true)]
    [InlineData(-3, false, false, false, false, false)]
    [InlineData(-6, true, false, false, false, true)]
    [InlineData(-40, false, false, false, false, true)]
    [InlineData(-40, false, true, false, false, false)]
    [InlineData(-40, false, true, true, false, true)]
    [InlineData(-1, false, false, false, true, true)]
    public void SummaryCheckpointDecidesWhenACheckIsDue(int? acceptedMinutesAgo, bool entry, bool onlyChanged, bool changed, bool updating, bool due)
    {
        // Reading the cases: never accepted means due. Accepted 3 minutes ago is not due, but 6
        // minutes ago on entry and 40 minutes ago without entry are. With onlyChanged set, 40
        // minutes is due only if something changed. An unfinished run is due even 1 minute after
        // acceptance.
        var checkpoint = new HybridSyncCheckpoint(acceptedMinutesAgo is { } ago ? Now.AddMinutes(ago) : null, updating, 0, null);
        Assert.Equal(due, checkpoint.Due(Now, entry, onlyChanged, changed));
    }

    [Fact]
    public void FailuresHoldChecksBackUntilAnAcceptance()
    {
        var failed = new HybridSyncCheckpoint(null, false, 0, null).Failed(Now).Failed(Now);
        Assert.False(failed.Due(Now.AddMinutes(1), true, changed: true));
        Assert.True(failed.Due(Now.AddMinutes(2), true));
        // Ten more failures, twelve in all, bring the wait to exactly one hour.
        Assert.Equal(Now.AddHours(1), Enumerable.Range(0, 10).Aggregate(failed, (c, _) => c.Failed(Now)).RetryAfter);

        var accepted = HybridSyncCheckpoint.Accepted(failed, Now);
        // Acceptance clears the failures and the retry time, and right after it a check is not due
        // even on entry.
        Assert.Equal((0, (DateTimeOffset?)null, false), (accepted.Failures, accepted.RetryAfter, accepted.Due(Now, true)));
    }

    [Fact]
    public void WatchRefreshFollowsTheSameRules()
    {
        var fresh = new WatchRefreshState(Now.AddMinutes(-5), "sig", Now.AddHours(-1), 0, null, false);
        // A refresh 5 minutes ago is not due unless the third argument is true or Pending is set.
        Assert.False(WatchRefreshPolicy.Due(fresh, Now, false));
        Assert.True(WatchRefreshPolicy.Due(fresh, Now, true));
        Assert.True(WatchRefreshPolicy.Due(fresh with { Pending = true }, Now, false));
        Assert.False(WatchRefreshPolicy.FullDue(fresh, Now));
        // A full refresh is due 6 hours later but not now.
        Assert.True(WatchRefreshPolicy.FullDue(fresh, Now.AddHours(6)));

        var failed = WatchRefreshPolicy.Failed(WatchRefreshPolicy.Failed(fresh with { Pending = true }, Now), Now);
        // Two failures give a 2-minute retry, the same as the checkpoint's.
        Assert.Equal(Now.AddMinutes(2), failed.RetryAfter);
        Assert.False(WatchRefreshPolicy.Due(failed, Now.AddMinutes(1), true));

        Assert.NotEqual(WatchRefreshPolicy.Identity("https://a.example", "u", 1), WatchRefreshPolicy.Identity("https://a.example", "u", 2));
        // The identity ignores host case and a trailing slash but not the last number.
        Assert.Equal(WatchRefreshPolicy.Identity("https://A.example/", "u", 1), WatchRefreshPolicy.Identity("https://a.example", "u", 1));
    }
}
