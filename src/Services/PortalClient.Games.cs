/*
 * The games area of the portal: reading a game's state and its lobby, the card, horse, lucky-wheel
 * and dice actions, the server-side automations, leaderboards, the random game drops, and the chat
 * rooms of the games (one per game kind, round 0, and one per table round). Reads are GETs under
 * games/; actions are POSTs carrying the caller's request key as "requestKey", so a repeated
 * submit is recognised by the portal. Game replies are passed on as the JSON objects the views
 * render; a reply that is not an object is rejected. Chat replies are read into
 * CommunityChatSnapshot. RunGameActionAsync runs a game action under its own deadline.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

/// <summary>
/// Which side of a game the lobby list shows: the official activity (settled rounds and the
/// leaderboards built from them) or the operating state (open tables and their active counts).
/// </summary>
public enum GameActivities
{
    Official,
    Op,
}

public sealed partial class PortalClient
{
    /// <summary>
    /// The deadline RunGameActionAsync gives one game action, below the HTTP client's own 30 s.
    /// </summary>
    private static readonly TimeSpan GameActionTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The state of one game; round names a table of the card games, 0 the game itself.
    /// </summary>
    public async Task<JsonElement> GameAsync(string kind, long round = 0, CancellationToken token = default) =>
        GameReply(await GetAsync(GamePath(kind) + (round > 0 ? "?round=" + round : ""), token));

    public async Task<JsonElement> ListGamesAsync(string kind, GameActivities activities, CancellationToken token) =>
        GameReply(await GetAsync($"games/lobby?kind={Uri.EscapeDataString(kind)}&activities={(activities == GameActivities.Official ? "official" : "op")}", token));

    /// <summary>
    /// exactRound asks the portal to refuse rather than seat the member at another table when the
    /// named round can no longer be joined, as a sign-up from a lobby notice needs.
    /// </summary>
    public async Task<JsonElement> CardActionAsync(string kind, string action, long amount, long round, string key, CancellationToken token, bool exactRound = false) =>
        GameReply(await PostAsync(GamePath(kind) + "/action", new { action, amount, round, requestKey = key, exactRound }, token));

    /// <summary>
    /// value carries what the action needs: a name for adopt and rename, a feed or item key
    /// otherwise; race marks the actions that enter a race, with amount as the entry.
    /// </summary>
    public async Task<JsonElement> HorseActionAsync(string action, string value, bool race, long amount, string key, CancellationToken token) =>
        GameReply(await PostAsync("games/horse/action", new { action, value, race, amount, requestKey = key }, token));

    public async Task<JsonElement> LuckySpinAsync(int count, string key, CancellationToken token) =>
        GameReply(await PostAsync("games/lucky/spin", new { count, requestKey = key }, token));

    /// <summary>
    /// One forum dice bet, placed by the portal with the member's site cookie.
    /// </summary>
    public async Task<JsonElement> DiceBetAsync(string type, long amount, string key, CancellationToken token) =>
        GameReply(await PostAsync("games/dice/bet", new { type, amount, requestKey = key }, token));

    /// <summary>
    /// After a bet whose reply carries manualRetry the member posts it on the forum by hand; this
    /// asks the portal to verify that bet (same type, amount and key), retry carrying the reply's
    /// forceRetry.
    /// </summary>
    public async Task<JsonElement> DiceBetVerifyAsync(string type, long amount, bool retry, string key, CancellationToken token) =>
        GameReply(await PostAsync($"games/dice/bet?verify=1&retry={(retry ? 1 : 0)}", new { type, amount, requestKey = key }, token));

    /// <summary>
    /// action is "start", "pause", "resume" or "stop"; bets, rounds (0 runs on until stopped) and
    /// pauseOn (the outcomes after which the automation pauses) matter only for "start".
    /// </summary>
    public async Task<JsonElement> DiceAutomationAsync(string action, IEnumerable<(string Type, long Amount)> bets, int rounds, IEnumerable<string> pauses, CancellationToken token) =>
        GameReply(await PostAsync("games/dice/automation", new
        {
            action,
            bets = bets.Select(bet => new { type = bet.Type, amount = bet.Amount }).ToArray(),
            rounds,
            pauseOn = pauses.ToArray(),
        }, token));

    /// <summary>
    /// start picks the automatic opening of tables (ante minimum) over the automatic sign-up
    /// (stakes from minimum to maximum); the portal runs it for rounds rounds.
    /// </summary>
    public Task<JsonElement> GameAutomationAsync(string kind, bool start, bool enabled, long minimum, long maximum, int rounds, string key, CancellationToken token) =>
        PostGameAutomationAsync(kind, start, enabled, minimum, maximum, rounds, key, token);

    /// <summary>
    /// The same setting from the game page's automation card, which leaves upper at 0 for
    /// the automatic opening.
    /// </summary>
    public Task<JsonElement> AutomaticGameActionAsync(string kind, bool start, bool enabled, long lower, long upper, long total, string key, CancellationToken token) =>
        PostGameAutomationAsync(kind, start, enabled, lower, upper, total, key, token);

    private async Task<JsonElement> PostGameAutomationAsync(string kind, bool start, bool enabled, long minimum, long maximum, long rounds, string key, CancellationToken token) =>
        GameReply(await PostAsync(GamePath(kind) + "/automation", new
        {
            mode = start ? "start" : "signup",
            enabled,
            minAmount = minimum,
            // An automatic opening has one ante, so both bounds are that ante.
            maxAmount = start ? minimum : maximum,
            rounds,
            requestKey = key,
        }, token));

    /// <summary>
    /// Runs one game action with a token that ends after GameActionTimeout. A deadline reached,
    /// here or in the HTTP client, reaches the caller as a TimeoutException with a readable message
    /// rather than as a cancellation, which the views would show as "request cancelled".
    /// </summary>
    public async Task RunGameActionAsync(Func<CancellationToken, Task> action)
    {
        using var deadline = new CancellationTokenSource(GameActionTimeout);
        try { await action(deadline.Token); }
        catch (OperationCanceledException error) when (deadline.IsCancellationRequested || error.InnerException is TimeoutException)
        {
            throw GameTimeout(error);
        }
    }

    /// <summary>
    /// As RunGameActionAsync, for an action with a result; a result that arrives after the session changed
    /// belongs to the earlier account and is dropped as a cancellation.
    /// </summary>
    public async Task<T> RunGameActionAsync<T>(Func<CancellationToken, Task<T>> action)
    {
        var session = SessionIdentity;
        T result;
        using (var deadline = new CancellationTokenSource(GameActionTimeout))
        {
            try { result = await action(deadline.Token); }
            catch (OperationCanceledException error) when (deadline.IsCancellationRequested || error.InnerException is TimeoutException)
            {
                throw GameTimeout(error);
            }
        }
        if (SessionIdentity != session) throw new OperationCanceledException("社区账号已变化，已放弃上一账号的游戏结果。");
        return result;
    }

    private static TimeoutException GameTimeout(Exception error) =>
        new("游戏服务响应超时，请稍后刷新查看结果。", error);

    /// <summary>
    /// The full leaderboards of one game kind, in the shape LeaderboardsAsync gives for all kinds
    /// ({leaderboards:{kind:{today,total}}}) but with up to limit rows per board.
    /// </summary>
    public async Task<JsonElement> GameLeaderboardPageAsync(string kind, int limit = 100, CancellationToken token = default) =>
        GameReply(await GetAsync($"games/leaderboards/{Uri.EscapeDataString(kind)}?limit={limit}", token));

    public async Task<JsonElement> LeaderboardsAsync(CancellationToken token) =>
        GameReply(await GetAsync("games/leaderboards", token));

    public async Task<JsonElement> TexasLeaderboardsAsync(CancellationToken token) =>
        GameReply(await GetAsync("games/texas/leaderboards", token));

    /// <summary>
    /// The random drops won by playing, after the id after; without one the portal returns the
    /// latest drops, from which the caller takes its starting cursor. Reply:
    /// {drops:[{id, amount, createdAtMs, message}], minimumPollMs}; entries without a positive id
    /// are skipped. Interval, the wait before the next poll, is minimumPollMs (2500 when absent)
    /// held to 2–10 s.
    /// </summary>
    public async Task<(IReadOnlyList<GameDropEvent> Drops, TimeSpan Interval)> GameDropsAsync(long? after, CancellationToken token)
    {
        var reply = GameReply(await GetAsync("games/drops" + (after is long cursor ? "?after=" + cursor : ""), token));
        var drops = JsonData.Get(reply, "drops");
        if (drops.ValueKind != JsonValueKind.Array) throw new InvalidDataException("游戏掉落回复无效。");
        return (drops.EnumerateArray()
            .Where(drop => drop.Number("id") > 0)
            .Select(drop => new GameDropEvent(drop.Number("id"), drop.Number("amount"), drop.Number("createdAtMs"), drop.Text("message")))
            .ToArray(), TimeSpan.FromMilliseconds(Math.Clamp(reply.Number("minimumPollMs", 2500), 2000, 10000)));
    }

    /// <summary>
    /// Tells the portal which drop the member is shown, by its id; null when none is (the first
    /// read for a member, or the read after the shown drop expired).
    /// </summary>
    public async Task ConfirmGameDropAsync(long? eventId, CancellationToken token) =>
        await PostAsync("games/drops/confirm", new { eventId }, token);

    /// <summary>
    /// The room's recent messages from the start, as the chat dialog shows them.
    /// </summary>
    public Task<CommunityChatSnapshot> GameChatSnapshotAsync(string kind, long round, CancellationToken token) =>
        GetGameChatAsync(kind, round, 0, token, latestEvents: false);

    /// <summary>
    /// The room's messages after the id after; latestEvents asks only for what is newer than the
    /// cursor, while a full read returns the room's recent window again.
    /// </summary>
    public async Task<CommunityChatSnapshot> GetGameChatAsync(string kind, long round, long after, CancellationToken token, bool latestEvents) =>
        ReadGameChat(await GetAsync($"games/chat?kind={Uri.EscapeDataString(kind)}&round={round}&after={after}" + (latestEvents ? "&latestEvents=1" : ""), token), after);

    /// <summary>
    /// replyId 0 sends a plain message; the reply is the room after the send.
    /// </summary>
    public async Task<CommunityChatSnapshot> SendGameChatAsync(string kind, long round, string text, long replyId, string requestKey, CancellationToken token) =>
        ReadGameChat(await PostAsync("games/chat", new { kind, round, text, replyId, requestKey }, token), 0);

    /// <summary>
    /// A table emote; the reply is the game state with the emote in its cloud lines.
    /// </summary>
    public async Task<JsonElement> SendGameEmoteAsync(string emoteKey, long round, CancellationToken token) =>
        GameReply(await PostAsync("games/emote", new { emote = emoteKey, round }, token));

    /// <summary>
    /// A subscribed room's messages also reach the member outside the game page (lobby chat,
    /// Telegram).
    /// </summary>
    public async Task SetGameChatSubscriptionAsync(string kind, long round, bool subscribed, CancellationToken token = default) =>
        await PostAsync("games/chat/subscription", new { kind, round, subscribed }, token);

    private static string GamePath(string kind) =>
        "games/" + (kind.Trim() is { Length: > 0 } name ? Uri.EscapeDataString(name) : throw new ArgumentException("游戏类型不能为空。", nameof(kind)));

    private static JsonElement GameReply(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object ? reply : throw new InvalidDataException("游戏服务返回了无效数据。");

    /// <summary>
    /// A room reply has the lobby chat's form (ReadChatSnapshot) and must hold a messages array;
    /// messages come in id order, and lastMessageId never goes below after.
    /// </summary>
    private CommunityChatSnapshot ReadGameChat(JsonElement reply, long after)
    {
        if (JsonData.Get(GameReply(reply), "messages").ValueKind != JsonValueKind.Array) throw new InvalidDataException("游戏聊天回复无效。");
        var snapshot = ReadChatSnapshot(reply);
        return snapshot with { Messages = snapshot.Messages.OrderBy(message => message.Id).ToArray(), LastMessageId = Math.Max(after, snapshot.LastMessageId) };
    }
}
