/*
 * Groups runs of chat messages from one sender for display. A message continues the run of the
 * one before it when the same sender wrote both in the same room within five minutes and both are
 * plain messages, not cards. Only the first message of a run shows the name header and only the
 * last shows the avatar; the list keeps its order and length.
 */
namespace PelleNor.Models;

public static class ChatGrouping
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    public static CommunityChatMessage[] Apply(IReadOnlyList<CommunityChatMessage> messages)
    {
        var grouped = new CommunityChatMessage[messages.Count];
        for (var i = 0; i < messages.Count; i++)
            grouped[i] = messages[i] with
            {
                ShowHeader = i == 0 || !Continues(messages[i - 1], messages[i]),
                ShowAvatar = i == messages.Count - 1 || !Continues(messages[i], messages[i + 1]),
            };
        return grouped;
    }

    private static bool Continues(CommunityChatMessage first, CommunityChatMessage next) =>
        Sender(first) == Sender(next) && (first.RoomType, first.GameKind, first.RoundId) == (next.RoomType, next.GameKind, next.RoundId)
        && first.Kind == "text" && next.Kind == "text"
        && next.CreatedAt - first.CreatedAt is var gap && gap >= TimeSpan.Zero && gap <= Window;

    /// <summary>
    /// The member's own messages form one sender, sent or still pending; others are told apart by
    /// the portal's sender key, or by nickname without one.
    /// </summary>
    private static string Sender(CommunityChatMessage message) =>
        message.IsSelf ? "self" : message.SenderKey.Length > 0 ? message.SenderKey : "user:" + message.Nickname;
}
