/*
 * The lobby chat on the portal: reading and sending messages, likes, the command list, uploaded
 * pictures and the sticker catalog, gift-money packets and the secretary activity that lives in
 * the chat. Chat replies are read leniently into CommunityChatSnapshot by ReadChatSnapshot, which
 * the game rooms can share; a message row without a positive id is dropped. Uploaded pictures
 * come back as the [media:image:ID] marker that ChatMedia writes, and an id that can't form a
 * valid marker is rejected rather than sent into the chat. Red-packet replies carry the
 * [JsonPropertyName] shape of RedPacketResponse and are deserialized as they are.
 */
using System.IO;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient : ISecretaryService
{
    /// <summary>
    /// Messages after the cursor (0 asks for the recent window). latestEvents asks only for what
    /// is new since the cursor, as the polling ticks do, instead of refreshing known messages too.
    /// </summary>
    public async Task<CommunityChatSnapshot> GetChatAsync(long after, CancellationToken token = default, bool latestEvents = false) =>
        ReadChatSnapshot(await GetAsync($"chat?after={Math.Max(0, after)}" + (latestEvents ? "&latest=1" : ""), token));

    /// <summary>
    /// Sends one message to the room the route names; the room type, game kind and round go as
    /// given so the server's copy matches the local one the outbox reconciles against. A retry
    /// with the same requestKey is answered with the already stored message instead of a second.
    /// </summary>
    public async Task<CommunityChatSnapshot> SendChatAsync(string text, GameChatRoute route, long replyId, string requestKey, CancellationToken token = default) =>
        ReadChatSnapshot(await PostAsync("chat/messages", new
        {
            text,
            roomType = route.IsGame ? "game" : "lobby",
            gameKind = route.Kind,
            roundId = Math.Max(0, route.Round),
            replyId = Math.Max(0, replyId),
            requestKey
        }, token));

    public async Task<ChatReaction> LikeChatAsync(long messageId, bool like, CancellationToken token = default)
    {
        var reply = await PostAsync($"chat/messages/{messageId}/like", new { liked = like }, token);
        return new ChatReaction(Math.Max(0, reply.Number("likeCount")), reply.Flag("likedByMe", like));
    }

    public async Task<ChatCommand[]> ChatCommandsAsync(CancellationToken token = default) =>
        JsonData.Array(await GetAsync("chat/commands", token), "commands")
            .Select(row => new ChatCommand(row.Text("command").Trim(), row.Text("description")))
            .Where(command => command.Command.StartsWith('/'))
            .ToArray();

    /// <summary>
    /// Uploads a PNG and returns the marker to send as the message text.
    /// </summary>
    public async Task<string> UploadChatImageAsync(byte[] data, CancellationToken token = default)
    {
        var reply = await UploadAsync("chat/images", data, "image.png", "image/png", token);
        var media = ChatMedia.Parse(new ChatMedia(reply.Text("id"), "image").Marker);
        return media?.Marker ?? throw new InvalidDataException("社区没有返回有效的图片编号。");
    }

    /// <summary>
    /// The stickers and GIFs the picker offers; entries that would not make a valid marker are
    /// left out.
    /// </summary>
    public async Task<ChatMedia[]> ChatMediaCatalogAsync(CancellationToken token = default) =>
        JsonData.Array(await GetAsync("chat/media", token), "items")
            .Select(row => ChatMedia.Parse(new ChatMedia(row.Text("id"), row.Text("type")).Marker))
            .OfType<ChatMedia>()
            .ToArray();

    public Task<byte[]> DownloadChatMediaAsync(ChatMedia media, CancellationToken token = default) =>
        BytesAsync($"chat/media/{Uri.EscapeDataString(media.Type)}/{Uri.EscapeDataString(media.Id)}", token);

    /// <summary>
    /// id 0 lists the packets of the chat; another id reads that packet into Packet.
    /// </summary>
    public async Task<RedPacketResponse> RedPacketsAsync(long id, CancellationToken token = default) =>
        ReadRedPacket(await GetAsync(id == 0 ? "chat/red-packets" : $"chat/red-packets/{id}", token));

    public async Task<RedPacketResponse> CreateRedPacketAsync(RedPacketCommand command, CancellationToken token = default) =>
        ReadRedPacket(await PostAsync("chat/red-packets", new
        {
            command.Text,
            command.Amount,
            command.Count,
            command.Title,
            command.RequestKey
        }, token));

    public async Task<RedPacketResponse> ClaimRedPacketAsync(long id, string requestKey, CancellationToken token = default) =>
        ReadRedPacket(await PostAsync($"chat/red-packets/{id}/claim", new { requestKey }, token));

    /// <summary>
    /// The current activity state; with a revision the portal may answer only what changed since.
    /// </summary>
    public Task<JsonElement> SecretarySnapshotAsync(long? revision, CancellationToken token) =>
        GetAsync("secretary" + (revision is { } known ? $"?revision={known}" : ""), token);

    public Task<JsonElement> SecretarySubmitAsync(SecretaryOperation operation, CancellationToken token) =>
        PostAsync("secretary/operations", new
        {
            operation.Kind,
            operation.ActivityId,
            operation.SessionId,
            operation.ChoiceId,
            operation.RequestKey
        }, token);

    public Task<JsonElement> SecretaryArchiveAsync(string lifeId, CancellationToken token) =>
        GetAsync("secretary/archive/" + Uri.EscapeDataString(lifeId), token);

    private static RedPacketResponse ReadRedPacket(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object
            ? reply.Deserialize<RedPacketResponse>(JsonOptions) ?? throw new InvalidDataException("红包回复无效。")
            : throw new InvalidDataException("红包回复无效。");

    /// <summary>
    /// Reads {messages[], selfNickname, lastMessageId, randomDrop, serverTimeMs}. lastMessageId
    /// falls back to the highest message id in the reply.
    /// </summary>
    private CommunityChatSnapshot ReadChatSnapshot(JsonElement reply)
    {
        var messages = JsonData.Array(reply, "messages").Select(ReadChatMessage).OfType<CommunityChatMessage>().ToArray();
        var drop = JsonData.Get(reply, "randomDrop");
        return new CommunityChatSnapshot(
            messages,
            reply.Text("selfNickname"),
            reply.Number("lastMessageId", messages.Select(m => m.Id).DefaultIfEmpty(0).Max()),
            drop.Text("eventKey") is { Length: > 0 } key
                ? new ChatRandomDrop(key, drop.Number("amount"), drop.Number("bonusAmount"), drop.Text("message"))
                : null,
            reply.Number("serverTimeMs"));
    }

    /// <summary>
    /// A row is a message's fields in camelCase; the replied-to message comes as a nested "reply"
    /// object {id, nickname, text, isSelf, avatarUrl}, whose isSelf stays null when absent so the
    /// view model falls back to its own record of sent ids. Both avatarUrl values are resolved on
    /// the portal's origin (OnOrigin, as ResolveAvatarUrl does); any other address gives null.
    /// </summary>
    private CommunityChatMessage? ReadChatMessage(JsonElement row)
    {
        var id = row.Number("id");
        if (id <= 0) return null;
        var reply = JsonData.Get(row, "reply");
        var replyText = reply.Text("text");
        var replyName = reply.Text("nickname");
        var replySelf = JsonData.Get(reply, "isSelf").ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => (bool?)false,
            _ => null
        };
        // Clamped to the range DateTimeOffset can hold, so a wild timestamp can't throw.
        var created = DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(row.Number("createdAtMs"), 0, 253_402_300_799_999));
        return new CommunityChatMessage(
            id,
            row.Text("nickname"),
            row.Text("text"),
            created,
            row.Flag("isSelf"),
            AvatarUrl: OnOrigin(row.Text("avatarUrl")),
            ReplyText: replyName.Length > 0 && replyText.Length > 0 ? replyName + "：" + replyText : replyText,
            RoomType: row.Text("roomType", "lobby"),
            GameKind: row.Text("gameKind"),
            RoundId: Math.Max(0, row.Number("roundId")),
            Source: row.Text("source"),
            IsAssistant: row.Flag("isAssistant"),
            Kind: row.Text("kind", "text"),
            Torrent: TorrentNotice.Parse(JsonData.Get(row, "torrent")),
            ReplyBody: replyText,
            ReplyId: Math.Max(0, reply.Number("id")),
            LikeCount: Math.Max(0, row.Number("likeCount")),
            LikedByMe: row.Flag("likedByMe"),
            Lottery: LotteryNotice.Parse(JsonData.Get(row, "lottery")),
            ReplyIsSelf: replySelf,
            SenderKey: row.Text("senderKey"),
            TelegramFirstName: row.Text("telegramFirstName"),
            ReplyAvatarUrl: OnOrigin(reply.Text("avatarUrl")),
            TelegramUsername: row.Text("telegramUsername"),
            GameSignup: GameSignupNotice.Parse(row));
    }
}
