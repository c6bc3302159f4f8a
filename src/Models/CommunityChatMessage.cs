/*
 * Immutable chat message whose computed properties turn stored fields into the labels and card
 * objects the chat view binds to. Each card flag gates its matching Display property, so the view
 * gets a torrent, lottery or signup payload only when Kind matches and the payload passes its
 * check. Any visible card or media hides the inline meta line.
 */
using System;
using System.Globalization;
using System.Linq;

namespace PelleNor.Models;

/// <summary>
/// 社区聊天消息（大厅/游戏房间），附带种子、抽奖、游戏报名卡片的展示属性。
/// </summary>
public sealed record CommunityChatMessage(
    long Id,
    string Nickname,
    string Text,
    DateTimeOffset CreatedAt,
    bool IsSelf,
    string? AvatarUrl = null,
    string ReplyText = "",
    string RoomType = "lobby",
    string GameKind = "",
    long RoundId = 0,
    string Source = "",
    bool IsAssistant = false,
    string DeliveryStatus = "",
    string Kind = "text",
    TorrentNotice? Torrent = null,
    string ReplyBody = "",
    long ReplyId = 0,
    long LikeCount = 0,
    bool LikedByMe = false,
    LotteryNotice? Lottery = null,
    bool? ReplyIsSelf = null,
    string SenderKey = "",
    string TelegramFirstName = "",
    bool ShowHeader = true,
    bool ShowAvatar = true,
    string? ReplyAvatarUrl = null,
    string TelegramUsername = "",
    GameSignupNotice? GameSignup = null) {

    public LotteryNotice? DisplayLottery => HasLotteryCard ? Lottery : null;

    /// <summary>
    /// A null Lottery makes the lifted comparison false, so no null check is needed.
    /// </summary>
    public bool HasLotteryCard => Kind == "lottery_notice" && Lottery?.Id > 0;

    public bool HasMedia => ChatMedia.Parse(Text) is not null;

    public string ReplyDisplay => ChatMedia.Parse(ReplyBody) is not null ? "回复 · 图片" : ReplyText;

    public string LikeLabel => LikeCount > 0 ? "♥ " + LikeCount.ToString() : "";

    /// <summary>
    /// An explicit status wins; otherwise only own messages get a check mark.
    /// </summary>
    public string DeliveryLabel => DeliveryStatus.Length > 0 ? DeliveryStatus : (IsSelf ? "✓" : "");

    public bool HasTorrentCard => Kind == "torrent_notice" && (Torrent?.IsValid ?? false);

    public TorrentNotice? DisplayTorrent => HasTorrentCard ? Torrent : null;

    /// <summary>
    /// Takes the first text element, so an emoji or combining sequence stays whole instead of being
    /// split.
    /// </summary>
    public string AvatarInitial => string.IsNullOrWhiteSpace(Nickname)
        ? "H"
        : StringInfo.GetNextTextElement(Nickname);

    /// <summary>
    /// Example: self, "A", 09:05, Source "Telegram" gives "我 · A  09:05 · TG"; IsAssistant takes
    /// precedence over TG.
    /// </summary>
    public string ChatHeading =>
        $"{(IsSelf ? "我 · " : "")}{Nickname}  {TimeText}{(IsAssistant ? " · AI" : Source.Equals("telegram", StringComparison.OrdinalIgnoreCase) ? " · TG" : "")}";

    public bool HasGameSignupCard =>
        Kind == "game_signup_notice" && IsAssistant && RoomType == "lobby" && GameSignup is not null;

    public GameSignupNotice? DisplayGameSignup => HasGameSignupCard ? GameSignup : null;

    public bool HasVisualCard => HasMedia || HasTorrentCard || HasLotteryCard || HasGameSignupCard;

    /// <summary>
    /// Blank parts are dropped, so a plain incoming message with no likes yields just "09:05".
    /// </summary>
    public string InlineMeta => string.Join(" ",
        new[] { TimeText, DeliveryLabel, LikeLabel }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public string TextMeta => HasVisualCard ? "" : InlineMeta;

    /// <summary>
    /// Converted to local time, then formatted on a 24-hour clock.
    /// </summary>
    public string TimeText => CreatedAt.ToLocalTime().ToString("HH:mm");
}
