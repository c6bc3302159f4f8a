/*
 * Builds a settlement summary for a finished round from a game-state JSON snapshot, and validates
 * lobby signup notices to decide whether to offer joining. Read refuses a round that is still in
 * play, either as its table or as the active game. It then prefers the round's history entry, and
 * otherwise uses the game object itself when that already carries a settlement. ReadEntry turns
 * either source into a title, a summary and detail lines. For notices, State picks the table-game
 * or horse-match subtree, and Matches, Joined and Expired are combined in CanJoin.
 */
using System.Text.Json;

namespace PelleNor.Models;

/// <summary>Complete round outcome. Normal rooms are retained in their live history; a lobby
/// count-in may be the freshly transitioned state carrying its completed settlement.</summary>
public sealed record GameSettlement(long Round, string Title, string Summary, bool Participated, IReadOnlyList<string> Details)
{
    /// <summary>
    /// Phases are trimmed and lowercased before the lookup, so " Settled " counts as closed; an
    /// empty phase never does.
    /// </summary>
    public static bool Closed(string phase) => new[] { "已结束", "结算中", "已取消", "closed", "settled",
        "settlement", "settling", "finished", "complete", "completed", "cancelled", "canceled" }.Contains(phase.Trim().ToLowerInvariant());

    public static GameSettlement? Read(JsonElement game, long round, string kind = "")
    {
        // A missing table leaves a default element with Undefined kind, so the open-table check
        // below only applies when a table for this round exists.
        if (round <= 0) return null; var table = JsonData.Array(game, "tables").FirstOrDefault(t => JsonData.Number(t, "roundId") == round);
        // phaseLabel is consulted only when phase is absent.
        if (table.ValueKind == JsonValueKind.Object && !Closed(JsonData.Text(table, "phase", JsonData.Text(table, "phaseLabel", "")))) return null;
        // A live game on the same round blocks the summary even if a history entry already exists.
        if (JsonData.Number(game, "roundId") == round && JsonData.Flag(game, "active") && !Closed(JsonData.Text(game, "phase", JsonData.Text(game, "phaseLabel", "")))) return null;
        var entry = JsonData.Array(game, "history").FirstOrDefault(h => JsonData.Number(h, "roundId") == round);
        if (entry.ValueKind == JsonValueKind.Object) return ReadEntry(entry, round, kind);
        // This fallback reads only phase, not phaseLabel, and it also needs a settlement object
        // present.
        return JsonData.Number(game, "roundId") == round && Closed(JsonData.Text(game, "phase", ""))
            && JsonData.Get(game, "settlement").ValueKind == JsonValueKind.Object ? ReadEntry(game, round, kind) : null;
    }

    public static GameSettlement ReadEntry(JsonElement history, long round, string kind = "")
    {
        // Lookups on missing objects return default elements, so self and settlement may be empty
        // without throwing.
        var settlement = JsonData.Get(history, "settlement"); var self = JsonData.Get(settlement, "self");
        var players = JsonData.Array(history, "players");
        // When history players carry no numeric delta, settlement results replace them; settlement
        // players are the last resort.
        if (players.Length == 0 || !players.Any(p => JsonData.Get(p, "delta").ValueKind == JsonValueKind.Number))
        {
            var results = JsonData.Array(settlement, "results"); if (results.Length > 0) players = results;
        }
        if (players.Length == 0) players = JsonData.Array(settlement, "players");
        // Any one sign of the user counts: a self-flagged player, a settlement self object, or a
        // numeric selfDelta.
        bool participated = players.Any(p => JsonData.Flag(p, "isSelf")) || self.ValueKind == JsonValueKind.Object || JsonData.Get(history, "selfDelta").ValueKind == JsonValueKind.Number;
        var dealer = JsonData.Text(settlement, "dealerDisplayName", JsonData.Text(history, "dealer", "庄家"));
        string winner = JsonData.Text(history, "winner", kind == "tenhalf" ? dealer : JsonData.Text(history, "dealer", "本局结算"));
        // The user's delta is taken from selfDelta first, then settlement self delta, then the
        // self-flagged player's delta, and is 0 when none exists.
        long mine = JsonData.Number(history, "selfDelta", JsonData.Number(self, "delta", JsonData.Number(
            players.FirstOrDefault(p => JsonData.Flag(p, "isSelf")), "delta")));
        string summary = participated ? $"我的净结算 {Signed(mine)} 银元" : "未参与本局 · 观战结算";
        var details = new List<string> { $"牌局编号：#{round}" };
        if (kind == "tenhalf")
        {
            details.Add($"庄家：{dealer}");
            details.Add($"庄家点数：{(TenhalfPoints.DealerHistory(history) is { Length: > 0 } points ? points : "暂无数据")}");
            details.Add($"庄家净结算：{Signed(JsonData.Number(settlement, "dealerDelta"))} 银元");
        }
        else details.AddRange([$"赢家：{winner}", $"奖池：{JsonData.Number(history, "pot"):N0} 银元",
            $"赢家返还：{JsonData.Number(history, "winnerReturn"):N0} 银元"]);
        // The rake falls back to rakeTotal, then to commission plus treasury; for example,
        // commission 30 and treasury 20 give 50.
        details.Add($"抽水：{JsonData.Number(history, "rake", JsonData.Number(settlement, "rakeTotal", JsonData.Number(history, "commission") + JsonData.Number(history, "treasury"))):N0} 银元");
        if (players.Length > 0) details.Add(kind == "tenhalf" ? "闲家明细" : "玩家明细");
        foreach (var player in players)
        {
            // The hand text prefers handType, then handLabel, then a total (numbers are rendered
            // as text).
            var hand = JsonData.Text(player, "handType", JsonData.Text(player, "handLabel", JsonData.Text(player, "total", "")));
            var cards = GameDisplay.Cards(player);
            // When no explicit result text exists, isWinner picks one of two fixed labels.
            string result = JsonData.Text(player, "resultText", JsonData.Text(player, "result", JsonData.Flag(player, "isWinner") ? "获胜" : "已结算"));
            // Each player row becomes one detail line joined with " · ", with optional parts added
            // only when non-empty.
            var row = new List<string> { GameIdentity.Name(player, "玩家") + (JsonData.Flag(player, "isSelf") ? " · 我" : ""), result };
            if (cards.Length > 0) row.Add($"牌面 {cards}");
            if (hand.Length > 0) row.Add(hand);
            if (kind == "showhand") row.Add($"累计投入 {JsonData.Number(player, "contribution"):N0}");
            row.Add($"净结算 {Signed(JsonData.Number(player, "delta"))} 银元");
            details.Add(string.Join(" · ", row));
        }
        // Ten-half titles use a fixed label, while other kinds show the winner.
        return new GameSettlement(round, $"#{round} · {(kind == "tenhalf" ? "十点半结算" : winner)}", summary, participated, details);
    }

    /// <summary>
    /// Zero prints as "+0" and negatives use a typographic minus; going through decimal keeps
    /// Math.Abs from overflowing on long.MinValue. For example, -1500 gives "−1,500" under a
    /// culture that groups with commas.
    /// </summary>
    static string Signed(long value) => value < 0 ? $"−{Math.Abs((decimal)value):N0}" : $"+{value:N0}";
}

/// <summary>Lobby assistant game signup notice. It is UI-only confirmation;
/// the joined room/history state remains the source of truth for signup actions and settlement.</summary>
public sealed record GameSignupNotice(string GameKind, long RoundId, long DeadlineAtMs, long Amount)
{
    /// <summary>
    /// Parse rejects any game kind outside this list.
    /// </summary>
    public static readonly string[] Kinds = ["zhajinhua", "showhand", "tenhalf", "texas", "horse"];

    public static GameSignupNotice? Parse(JsonElement row)
    {
        // Only a JSON number that fits Int64 and is above zero is kept; strings, fractions and
        // non-positive values give 0, unlike JsonData.Number.
        static long Positive(JsonElement element, string key)
            => JsonData.Get(element, key).ValueKind == JsonValueKind.Number && JsonData.Get(element, key).TryGetInt64(out long value) && value > 0 ? value : 0;

        // isAssistant must be the JSON literal true, and the row must come from a lobby room.
        if (JsonData.Text(row, "kind") != "game_signup_notice"
            || JsonData.Get(row, "isAssistant").ValueKind != JsonValueKind.True
            || JsonData.Text(row, "roomType") != "lobby") return null;
        var notice = JsonData.Get(row, "gameSignup");
        var kind = JsonData.Text(notice, "gameKind");
        long round = Positive(notice, "roundId"), deadline = Positive(notice, "deadlineAtMs");
        // A zero amount is still accepted, but round and deadline are required.
        return !Kinds.Contains(kind) || round <= 0 || deadline <= 0
            ? null : new GameSignupNotice(kind, round, deadline, Positive(notice, "amount"));
    }

    /// <summary>
    /// Parse admits only the listed kinds, so the default arm is reached only for horse.
    /// </summary>
    public string Title => GameKind switch
    {
        "zhajinhua" => "炸金花",
        "showhand" => "梭哈",
        "tenhalf" => "十点半",
        "texas" => "德州扑克",
        _ => "玩家养马赛",
    };

    public string AmountLabel => GameKind switch { "texas" => "买入", "horse" => "报名额", _ => "底注" };

    /// <summary>
    /// The deadline is in milliseconds on the caller's clock, and reaching it exactly already
    /// counts as expired.
    /// </summary>
    public bool Expired(long now) => now >= DeadlineAtMs;

    /// <summary>
    /// Horse notices read the competitions match under horse, while every other kind reads the game
    /// object.
    /// </summary>
    public JsonElement State(JsonElement root) => GameKind == "horse"
        ? JsonData.Get(JsonData.Get(JsonData.Get(root, "horse"), "competitions"), "match") : JsonData.Get(root, "game");

    public bool Matches(JsonElement root)
    {
        var state = State(root);
        // The state must be on the notice's round and still active.
        return JsonData.Number(state, "roundId") == RoundId && JsonData.Flag(state, "active");
    }

    public bool Joined(JsonElement root)
    {
        var state = State(root);
        // Either an explicit joined flag or the self entry as judged by GameIdentity.Joined marks
        // the user as joined.
        return JsonData.Flag(state, "joined") || GameIdentity.Joined(JsonData.Get(state, "self"));
    }

    /// <summary>Table games are joined through their join action from this banner; horse is joined from its
    /// dedicated competition view.</summary>
    public bool SupportsSignup => GameKind is "zhajinhua" or "showhand" or "texas" or "tenhalf";

    /// <summary>
    /// Horse never passes because SupportsSignup excludes it, and the state must also offer an
    /// action keyed "join".
    /// </summary>
    public bool CanJoin(JsonElement root, long now)
    {
        var state = State(root);
        return SupportsSignup && Matches(root) && !Expired(now) && !Joined(root)
            && GameDisplay.Actions(state).Any(a => a.Key == "join");
    }
}
