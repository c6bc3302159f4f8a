/*
 * Checks that a chat message is media only when its whole text is a marker that ChatMedia writes,
 * and that the 240-character rule counts a marker once and an emoji as one character.
 */
using PelleNor.Models;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class ChatMediaTests
{
    [Fact]
    public void MarkerReadsBackAsTheSameMedia()
    {
        var media = new ChatMedia("cat_01", "sticker");
        Assert.Equal(media, ChatMedia.Parse(media.Marker));
        Assert.Equal(media, ChatMedia.Parse(" " + media.Marker + "\n"));
    }

    [Theory]
    [InlineData("hello")]
    [InlineData("see [media:sticker:cat] here")]
    [InlineData("[media:video:cat]")]
    [InlineData("[media:gif:]")]
    [InlineData("[media:gif:a/b]")]
    [InlineData(null)]
    public void OtherTextIsNotMedia(string? text) => Assert.Null(ChatMedia.Parse(text));

    [Theory]
    [InlineData("[media:image:abc]", 1)]
    [InlineData("ab😀", 3)]
    [InlineData("👍🏽", 1)]
    [InlineData("", 0)]
    public void CharacterCountFollowsTheChatRule(string text, int count) =>
        Assert.Equal(count, ChatMedia.CharacterCount(text));
}
