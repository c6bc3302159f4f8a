/*
 * Checks that LotteryGroup offers a Telegram URI for HTTPS links on the two accepted hosts, and
 * withholds it from a plain-HTTP link on another host whose path only imitates one.
 */
using PelleNor.Models;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class LotteryGroupTests
{
    [Theory]
    [InlineData("https://t.me/example")]
    [InlineData("https://telegram.me/example")]
    public void TelegramLinkIsDerived(string link)
    {
        var group = new LotteryGroup("Example", link);
        var uri = group.TelegramUri;

        Assert.Equal("HTTPS", uri?.Scheme.ToUpperInvariant());
        Assert.Equal(link, uri?.AbsoluteUri.TrimEnd('/'));
    }

    [Fact]
    public void UnrelatedHttpLinkIsNotOfferedAsTelegram()
    {
        var group = new LotteryGroup("Example", "http://example.com/t/me/fake");
        Assert.Null(group.TelegramUri);
    }
}
