/*
 * Turns loosely shaped server JSON for the card and luck games into display text, action lists,
 * lobby rows, layout sizes and wheel rotations. Most helpers read through JsonData with a fallback
 * value, so a missing field degrades to a default instead of failing. Actions, Turn and Tables
 * each check GameSettlement.Closed on the phase first, and Turn and Tables reuse Actions, so one
 * action list drives both the buttons and the turn and join state. GameRequestKeys is the only
 * stateful type: it keeps one key per user and intent until Complete releases it.
 */
using System.Text.Json;

namespace PelleNor.Models;

public sealed record GameChatRoute(string Kind, long Round, bool IsGame)
{
    /// <summary>
    /// A null reply keeps the current game and round, with a negative round clamped to 0. A reply
    /// from a "game" room that names a game kind is routed to that game and its round. Any other
    /// reply, such as a non-game room or a game room with a blank kind, gives a non-game route with
    /// an empty kind and round 0.
    /// </summary>
    public static GameChatRoute ForReply(string currentKind, long currentRound, CommunityChatMessage? reply)
    {
        if (reply is null) return new(currentKind, Math.Max(0, currentRound), true);
        if (reply.RoomType.Equals("game", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(reply.GameKind))
            return new(reply.GameKind, Math.Max(0, reply.RoundId), true);
        return new("", 0, false);
    }
}

public sealed record GameAction(string Key, string Label, long Amount, bool Confirm);

public sealed record GameTable(long Id, string Phase, long Ante, int Players, int Maximum, long Pot)
{
    public string Display => $"#{Id} · {Phase} · 底注 {Ante:N0} · {Players}/{Maximum} 人 · 底池 {Pot:N0}";
}

public static class GameDisplay
{
    public static string ActionLabel(string key) => key switch
    {
        "start" => "开始",
        "join" => "报名",
        "peek" => "看牌",
        "view_hand" => "查看暗牌",
        "call" => "跟注",
        "raise" => "加注",
        "check" => "过牌",
        "bet" => "下注",
        "showhand" => "梭哈",
        "open" or "showdown" => "开牌",
        "fold" => "弃牌",
        "hit" => "要牌",
        "stand" or "stopped" => "停牌",
        "folded" => "已弃牌",
        "bust" => "爆牌",
        "allin" or "all_in" => "全下",
        _ => key,
    };

    /// <summary>
    /// The input is trimmed, lower-cased and has hyphens turned into underscores before matching,
    /// so "Waiting-Start " matches "waiting_start". Blank input counts as waiting. An unknown phase
    /// is returned trimmed but with its original casing.
    /// </summary>
    public static string Phase(string value) => value.Trim().ToLowerInvariant().Replace('-', '_') switch
    {
        "idle" or "waiting" or "waiting_start" or "waiting_for_start" or "" => "等待开局",
        "sign_up" or "signup" or "registration" or "registering" => "报名中",
        "deal" or "dealing" => "发牌中",
        "dealer_draw" or "dealer_drawing" => "庄家抓牌中",
        "player_draw" or "player_drawing" => "玩家要牌中",
        "turn" or "acting" or "player_turn" => "玩家操作中",
        "betting" or "playing" or "active" or "in_progress" => "进行中",
        "showdown" or "comparing" => "比牌中",
        "settling" or "settlement" => "结算中",
        "settled" or "closed" or "finished" or "complete" or "completed" => "已结束",
        "canceled" or "cancelled" => "已取消",
        "paused" => "已暂停",
        _ => value.Trim(),
    };

    public static IReadOnlyList<GameAction> Actions(JsonElement game)
    {
        // A closed round offers no actions at all, whatever the arrays contain. The phase falls
        // back to phaseLabel when phase is absent.
        if (GameSettlement.Closed(JsonData.Text(game, "phase", JsonData.Text(game, "phaseLabel", "")))) return Array.Empty<GameAction>();
        // Entries from actionMeta come first and take precedence: they carry server labels,
        // amounts and a confirm flag that either confirm or destructive can set. Empty keys and
        // the "status" pseudo-action are dropped.
        var actions = JsonData.Array(game, "actionMeta")
            .Select(item => new GameAction(
                JsonData.Text(item, "key"), JsonData.Text(item, "label", ActionLabel(JsonData.Text(item, "key"))),
                JsonData.Number(item, "amount"), JsonData.Flag(item, "confirm") || JsonData.Flag(item, "destructive")))
            .Where(a => a.Key.Length > 0 && a.Key != "status")
            .ToList();
        // The plain actions array only adds keys that actionMeta did not already supply, so each
        // key appears once.
        foreach (var item in JsonData.Array(game, "actions"))
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                var key = JsonData.Text(item, "key");
                if (key.Length > 0 && !actions.Any(action => action.Key == key))
                    actions.Add(new(key, JsonData.Text(item, "label", ActionLabel(key)), JsonData.Number(item, "amount"), false));
            }
            else if (item.ValueKind == JsonValueKind.String)
            {
                if (item.GetString() is not { } key || key == "status" || actions.Any(action => action.Key == key)) continue;
                // A bare string action has no amount. Only fold asks for confirmation.
                actions.Add(new(key, ActionLabel(key), 0, key == "fold"));
            }
        }
        return actions;
    }

    /// <summary>将成牌格式化为牌面文字；隐藏时显示牌背方块。</summary>
    public static string Cards(JsonElement player, bool hide = false)
    {
        var cards = JsonData.Array(player, "cardViews");
        if (cards.Length == 0) cards = JsonData.Array(player, "cards");
        if (hide)
        {
            // With cards hidden, the number of backs comes from cardCount and falls back to the
            // number of card entries. It is clamped to 0..10, so a count of 15 still shows ten
            // backs.
            var count = (int)Math.Clamp(JsonData.Number(player, "cardCount", cards.Length), 0, 10);
            return string.Join(" ", Enumerable.Repeat("▧", count));
        }
        return string.Join("   ", cards.Select(c =>
        {
            // faceUp is read with a default of true, so a card with no faceUp field is shown face
            // up.
            var faceUp = JsonData.Flag(c, "faceUp", true);
            if (!faceUp) return "▧";
            var rank = JsonData.Text(c, "rank");
            // A server symbol wins. Otherwise the suit name is mapped, and any unrecognised suit
            // is shown as a spade.
            var symbol = JsonData.Text(c, "symbol",
                JsonData.Text(c, "suit") switch
                {
                    "heart" => "♥", "diamond" => "♦", "club" => "♣", _ => "♠",
                });
            return rank + symbol;
        }));
    }
}

public static class GameIdentity
{
    public static string Name(JsonElement player, string fallback = "玩家")
    {
        var account = JsonData.Get(player, "account");
        var user = JsonData.Get(player, "user");
        // The candidates are checked in this fixed order and the first non-blank one is used,
        // trimmed. Reordering the list changes which name players see.
        foreach (var text in new[]
        {
            JsonData.Text(player, "obvirelName"), JsonData.Text(player, "siteName"),
            JsonData.Text(account, "displayName"), JsonData.Text(player, "displayName"),
            JsonData.Text(player, "name"), JsonData.Text(player, "nickname"),
            JsonData.Text(player, "username"), JsonData.Text(user, "displayName"),
            JsonData.Text(player, "ownerName"), JsonData.Text(player, "first_name"),
            JsonData.Text(player, "label"),
        })
        {
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        }
        return fallback;
    }

    /// <summary>
    /// A dealer counts as joined even without the joined flag.
    /// </summary>
    public static bool Joined(JsonElement self) =>
        JsonData.Flag(self, "joined") || JsonData.Flag(self, "isSelf") || JsonData.Flag(self, "dealer");

    public static bool Turn(JsonElement game)
    {
        if (GameSettlement.Closed(JsonData.Text(game, "phase", JsonData.Text(game, "phaseLabel", "")))) return false;
        var self = JsonData.Get(game, "self");
        // An explicit isTurn flag wins. Otherwise the player is treated as on turn only when
        // joined and hit or stand is currently offered.
        if (JsonData.Flag(self, "isTurn")) return true;
        return Joined(self) && GameDisplay.Actions(game).Any(action =>
            action.Key is "hit" or "stand");
    }

    /// <summary>生成 "庄家 · 轮到你" 之类的自己的状态文本。</summary>
    public static string SelfState(JsonElement game, string kind = "tenhalf")
    {
        var self = JsonData.Get(game, "self");
        // The dealer check comes first. A joined non-dealer is labelled differently for tenhalf
        // than for other kinds, and anyone else is a spectator.
        var role = JsonData.Flag(self, "dealer") ? "庄家" : Joined(self) ? (kind == "tenhalf" ? "闲家" : "已报名") : "观战";
        return Turn(game) ? role + " · 轮到你" : role;
    }
}

public static class GameLobby
{
    public static JsonElement[] Tables(JsonElement game)
    {
        var tables = JsonData.Array(game, "tables");
        if (tables.Length > 0)
            return tables
                .Where(t => !GameSettlement.Closed(JsonData.Text(t, "phase", JsonData.Text(t, "phaseLabel", ""))))
                .Select(t =>
                {
                // Each table is copied into a mutable JsonNode so that an action field can be
                // added or overwritten without changing the original element.
                var node = System.Text.Json.Nodes.JsonNode.Parse(t.GetRawText())!.AsObject();
                // canJoin takes priority over joined. Failing both, the server's own action is
                // kept, and only when that is absent does canSpectate choose between spectate and
                // select.
                node["action"] = JsonData.Flag(t, "canJoin") ? "join" : JsonData.Flag(t, "joined") ? "joined"
                    : JsonData.Text(t, "action", JsonData.Flag(t, "canSpectate") ? "spectate" : "select");
                return System.Text.Json.JsonSerializer.SerializeToElement(node);
            })
                .ToArray();
        // 将当前局归一化为与服务端桌子相同的字段，避免界面再为每个扁平字段分散解析。
        var round = JsonData.Number(game, "roundId");
        // Without server tables, only an active round with a positive id becomes a single
        // synthetic table. Otherwise the lobby is empty.
        if (!JsonData.Flag(game, "active") || round <= 0) return Array.Empty<JsonElement>();
        var joined = GameIdentity.Joined(JsonData.Get(game, "self"));
        var canJoin = GameDisplay.Actions(game).Any(a => a.Key == "join");
        return [JsonSerializer.SerializeToElement(new
        {
            roundId = round,
            phase = JsonData.Text(game, "phase"),
            phaseLabel = JsonData.Text(game, "phaseLabel", JsonData.Text(game, "phase")),
            amount = JsonData.Number(game, "amount", JsonData.Number(game, "ante")),
            ante = JsonData.Number(game, "ante", JsonData.Number(game, "amount")),
            playerCount = JsonData.Array(game, "players").Length,
            maxPlayers = JsonData.Number(JsonData.Get(game, "limits"), "maxPlayers", JsonData.Number(game, "maxPlayers", 10)),
            pot = JsonData.Number(game, "pot"),
            action = joined ? "joined" : canJoin ? "join" : "view",
        })];
    }

    public static bool CanCreate(string kind, JsonElement game) =>
        game.ValueKind == JsonValueKind.Object && JsonData.Get(game, "canStart").ValueKind != JsonValueKind.False &&
        !((kind == "tenhalf" || kind == "texas") && JsonData.Flag(game, "active"));

    public static string TenhalfStartMessage(JsonElement game)
    {
        if (JsonData.Flag(game, "active")) return "当前已有一局十点半，请报名或观战。";
        var message = JsonData.Text(JsonData.Get(game, "startLimit"), "message");
        if (message.Length > 0) return message;
        // An empty string means a new round can be started.
        return CanCreate("tenhalf", game) ? "" : "当前不满足开局条件，请刷新后重试。";
    }

    /// <summary>
    /// The game kind and round of a lobby table entry.
    /// </summary>
    public static string Kind(JsonElement table) => JsonData.Text(table, "kind");
    public static long Round(JsonElement table) => JsonData.Number(table, "roundId");

    /// <summary>
    /// A copy of a lobby table entry that carries kind, which Tables' entries leave out (the kind
    /// is the card's), so Kind reads it back where the entry travels alone.
    /// </summary>
    public static JsonElement Entry(string kind, JsonElement table)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(table.GetRawText())!.AsObject();
        node["kind"] = kind;
        return JsonSerializer.SerializeToElement(node);
    }

    public static long AnteStep(string kind, JsonElement limits) =>
        Math.Max(1, JsonData.Number(limits, "anteStep", kind == "tenhalf" ? 1 : 100));
}

public static class GameLobbyLayout
{
    public const double MinimumCardWidth = 400;
    public const double Gap = 18;
    public const double Hysteresis = 24;

    public static int Columns(double width, int previous, int count)
    {
        // A count of zero still yields one column, so the grid never divides by zero.
        if (count <= 0) return 1;
        width = double.IsFinite(width) ? Math.Max(1, width) : MinimumCardWidth;
        // Example with width 1200: (1200+18)/(400+18) truncates to 2. The result is capped at 3
        // and at the number of cards.
        var raw = Math.Clamp((int)((width + Gap) / (MinimumCardWidth + Gap)), 1, Math.Min(3, count));
        // Shrinking takes effect at once. Growing needs the full width of the new column count
        // plus Hysteresis.
        if (previous <= 0 || raw < previous) return raw;
        // Example with previous 2: width 1250 gives raw 3, but 3*418-18+24 = 1260 is more than
        // 1250, so the grid stays at 2 columns. Width 1300 passes the check and becomes 3 columns.
        return raw > previous && width >= raw * (MinimumCardWidth + Gap) - Gap + Hysteresis
            ? raw
            : Math.Clamp(previous, 1, Math.Min(3, count));
    }

    public static double CardWidth(double width, int columns) =>
        Math.Max(1, (Math.Max(1, width) - Gap * (Math.Max(1, columns) - 1)) / Math.Max(1, columns));
}

public static class GameLuckyAnimation
{
    public const double SettleSeconds = 2.45;
    public const double WaitingSpeed = 540; // 约每秒 1.5 圈。

    /// <summary>
    /// The double add-and-mod folds a negative remainder into 0..360, so -90 becomes 270.
    /// </summary>
    public static double Normalize(double value) => ((value % 360) + 360) % 360;

    /// <summary>计算第 index(0 起）扇形停在顶部指针下方所需的总旋转量。</summary>
    public static double? TargetRotation(double current, int index, int count)
    {
        if (count <= 0 || index < 0 || index >= count) return null;
        if (!double.IsFinite(current)) current = 0;
        const double revolutions = 5;
        // Sector index sits at -360*index/count degrees, so turning by that much brings it under
        // the pointer.
        var centerAngle = -360d * index / count;
        // Example: current 100, index 1, count 4. The target angle -90 normalises to 270, and
        // 270-100 = 170, so the result is 100+1800+170 = 2070, which ends at 270 degrees, the same
        // as -90.
        return current + revolutions * 360 + Normalize(Normalize(centerAngle) - Normalize(current));
    }

    /// <summary>连续轮盘在当前进度顺势减速停到目标；时间随距离自适应。</summary>
    public static double? SmoothTargetRotation(double current, int index, int count)
    {
        if (count <= 0 || index < 0 || index >= count) return null;
        if (!double.IsFinite(current)) current = 0;
        // 540*2.45/2 = 661.5 degrees. This is the shortest run that still takes SettleSeconds when
        // decelerating from WaitingSpeed.
        const double minimum = WaitingSpeed * SettleSeconds / 2;
        var delta = 360 + Normalize(Normalize(-360d * index / count) - Normalize(current));
        while (delta < minimum) delta += 360;
        return current + delta;
    }

    /// <summary>以待机速度 WaitingSpeed 匀减速至停止、恰好到达目标所需的时间。</summary>
    public static double SettleDuration(double current, double target) =>
        2 * (target - current) / WaitingSpeed;

    public static JsonElement Stop(JsonElement result)
    {
        var animation = JsonData.Get(result, "animation");
        var featured = JsonData.Get(animation, "featured");
        var stops = JsonData.Array(animation, "stops");
        // 批量结算由最近一轮承载动画，但当前用户结果要锁定自己的购买/免费项，不能按 stops[0] 抽样。
        if (JsonData.Text(animation, "mode").Equals("batch", StringComparison.OrdinalIgnoreCase) &&
            featured.ValueKind == JsonValueKind.Object) return featured;
        // In batch mode the featured stop is used whenever it is an object. Otherwise the last
        // stop is used, or featured when there are no stops.
        return stops.Length == 0 ? featured : stops[^1];
    }

    public static string StopKey(JsonElement result) => JsonData.Text(Stop(result), "key");
}

public static partial class GameMenuOrder
{
    /// <summary>
    /// This is the fixed menu order of game kinds.
    /// </summary>
    public static readonly string[] Default =
        ["zhajinhua", "showhand", "tenhalf", "texas", "horse", "lucky", "dice", "scratch"];

    public static string[] Home(IEnumerable<string>? saved) => Normalize(saved);

    /// <summary>
    /// Keeps the saved kinds that Default knows, in their saved order and once each, then appends
    /// the kinds the saved list lacks in Default order; null or empty gives Default.
    /// </summary>
    public static string[] Normalize(IEnumerable<string>? saved) =>
        [.. (saved ?? []).Where(Default.Contains).Concat(Default).Distinct()];
}

/// <summary>复用待处理请求号，避免批量重复触发时重复扣费/写账本。</summary>
public sealed class GameRequestKeys
{
    readonly Dictionary<string, string> _pending = [];

    public string For(long uid, string intent)
    {
        // Keys are scoped to the user and the intent, so different users or intents never share a
        // key.
        var identity = $"{uid}:{intent}";
        if (!_pending.TryGetValue(identity, out var key))
            _pending[identity] = key = $"windows_{Guid.NewGuid():N}";
        return key;
    }

    public void Complete(string key)
    {
        // Every identity mapped to this key is released, so the next For call for that intent
        // makes a new key. An unknown key removes nothing.
        foreach (var pair in _pending.Where(pair => pair.Value == key).Select(pair => pair.Key).ToArray())
            _pending.Remove(pair);
    }
}

/// <summary>
/// The forum dice's rule, one for the bet dialog and the dice page: the outcomes 小/大/豹子/顺子 go
/// to the portal by their codes (bets and pauseOn alike), a bet is at least 30 魔力, and an
/// automation runs at most 1000 rounds (0 runs until stopped).
/// </summary>
public static class GameDice
{
    /// <summary>
    /// The amount typed for one bet; anything but an integer of at least 30 is refused.
    /// </summary>
    public static long Amount(string text) =>
        long.TryParse(text.Trim(), out var amount) && amount >= 30 ? amount : throw new InvalidOperationException("每次投注必须是至少 30 的整数魔力。");

    /// <summary>
    /// The rounds typed for an automation, 0 to 1000.
    /// </summary>
    public static int Rounds(string text) =>
        int.TryParse(text.Trim(), out var rounds) && rounds is >= 0 and <= 1000 ? rounds : throw new InvalidOperationException("轮数必须是 0–1000 的整数（0 表示持续运行）。");

    /// <summary>
    /// Anything not listed, including 小, becomes small.
    /// </summary>
    public static string Code(string kind) => kind switch { "大" => "big", "豹子" => "triple", "顺子" => "straight", _ => "small" };
}
