/*
 * Checks how the lobby and game chats group a member's consecutive messages: one name header at
 * the start of a run and one avatar at its end, with a new run after another sender, another
 * room, a pause over five minutes, or a card.
 */
using PelleNor.Models;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class ChatGroupingTests
{
    static readonly DateTimeOffset Start = new(2026, 12, 1, 20, 0, 0, TimeSpan.Zero);

    static CommunityChatMessage Message(long id, string sender, int minute, string room = "lobby", string kind = "text") =>
        new(id, sender, "hi", Start.AddMinutes(minute), false, RoomType: room, Kind: kind, SenderKey: sender);

    [Fact]
    public void RunsShowOneHeaderAndOneAvatar()
    {
        var grouped = ChatGrouping.Apply([
            Message(1, "ann", 0), Message(2, "ann", 1), Message(3, "ann", 5),
            Message(4, "bob", 5),
            Message(5, "ann", 6), Message(6, "ann", 12),
            Message(7, "ann", 12, room: "game"),
            Message(8, "ann", 12, room: "game", kind: "lottery_notice"),
        ]);

        Assert.Equal([true, false, false, true, true, true, true, true], grouped.Select(m => m.ShowHeader));
        Assert.Equal([false, false, true, true, true, true, true, true], grouped.Select(m => m.ShowAvatar));
        Assert.Equal([1L, 2, 3, 4, 5, 6, 7, 8], grouped.Select(m => m.Id));
    }
}
