/*
 * Computes where the seats of a card table go and builds the seat records shown in them from the
 * server's game JSON. GameSeatLayout turns a game kind and player count into fractional positions,
 * picks a seat width, and clamps each seat center inside the container. GameSeats reads the
 * players array through JsonData, takes the local player's cards from the game's "self" object
 * when it has any, and returns GameSeat records sorted by Order. GameCardFace and GameSeat carry
 * their display colors as hex strings.
 */
using System.Text.Json;

namespace PelleNor.Models;

/// <summary>Seat positions, as fractions of the table, and seat widths for the card-game tables.</summary>
public static class GameSeatLayout
{
    public static (double X, double Y)[] Positions(string kind, int count)
    {
        // Clamping means a negative count yields no seats and more than ten players share ten
        // positions.
        count = Math.Clamp(count, 0, 10);
        if (kind is "zhajinhua" or "showhand") return Aligned(count);
        if (kind == "tenhalf") return Tenhalf(count);
        // Seven or more seats use a fixed ring of ten, cut to the count; seven seats end at (0.36,
        // 0.18).
        if (count >= 7) return new (double X, double Y)[]
            { (0.36, 0.82), (0.64, 0.82), (0.87, 0.82), (0.95, 0.50), (0.87, 0.18),
              (0.64, 0.18), (0.36, 0.18), (0.13, 0.18), (0.05, 0.50), (0.13, 0.82) }.Take(count).ToArray();
        return Enumerable.Range(0, count).Select(i =>
        {
            // Starting at 90 degrees puts seat 0 at bottom center (y = 0.86, lowered to 0.84).
            // With four seats, seat 2 at 270 degrees gets y = 0.14 - 0.035 = 0.105.
            double angle = (90 + 360.0 * i / count) * Math.PI / 180;
            double y = 0.5 + 0.36 * Math.Sin(angle);
            return (0.5 + 0.40 * Math.Cos(angle), y > 0.8 ? y - 0.020
                : y < 0.5 ? y - 0.035 : y);
        }).ToArray();
    }

    static (double X, double Y)[] Aligned(int count)
    {
        // Odd counts put the extra seat on the bottom row. With five, the bottom x values 0.25,
        // 0.5 and 0.75 are ordered 0.5, 0.25, 0.75, and the top row is 0.333 and 0.667. Rounding
        // to 12 digits makes mirrored seats tie, so ThenBy puts the left one first.
        int bottom = (count + 1) / 2, upper = count / 2;
        return Enumerable.Range(0, bottom).Select(i => ((i + 1.0) / (bottom + 1), 0.82))
            .OrderBy(p => Math.Round(Math.Abs(p.Item1 - 0.5), 12)).ThenBy(p => p.Item1)
            .Concat(Enumerable.Range(0, upper).Select(i => ((i + 1.0) / (upper + 1), 0.18))).ToArray();
    }

    /// <summary>
    /// The cap never drops below 64, even when the container is narrower. For a tenhalf table with
    /// eight seats in a 70-wide container, the width is min(76, 64) = 64.
    /// </summary>
    public static double Width(string kind, int count, double container) =>
        Math.Min(kind == "tenhalf" ? (count >= 10 ? 68 : count >= 8 ? 76 : count >= 5 ? 88 : 100)
            : (count >= 9 ? 70 : count >= 7 ? 78 : count >= 5 ? 92 : 100), Math.Max(64, container - 12));

    /// <summary>
    /// Keeps half the width plus 4 free at each edge. Math.Max stops the upper bound falling below
    /// the lower one, which would make Math.Clamp throw. With container 200, width 100 and fraction
    /// 0.95, the center 190 becomes 146.
    /// </summary>
    public static double Center(double container, double width, double fraction) =>
        Math.Clamp(container * fraction, width / 2 + 4, Math.Max(width / 2 + 4, container - width / 2 - 4));

    /// <summary>
    /// The count is already clamped, so the default arm only serves ten seats.
    /// </summary>
    static (double X, double Y)[] Tenhalf(int count) => count switch
    {
        0 => Array.Empty<(double, double)>(),
        1 => [(0.50, 0.82)],
        2 => [(0.30, 0.82), (0.70, 0.82)],
        3 => [(0.08, 0.61), (0.50, 0.82), (0.92, 0.61)],
        4 => [(0.08, 0.61), (0.92, 0.61), (0.30, 0.82), (0.70, 0.82)],
        5 => [(0.08, 0.38), (0.92, 0.38), (0.08, 0.61), (0.92, 0.61), (0.50, 0.82)],
        6 => [(0.30, 0.82), (0.70, 0.82), (0.92, 0.61), (0.75, 0.18), (0.25, 0.18), (0.08, 0.61)],
        7 => [(0.22, 0.82), (0.50, 0.82), (0.78, 0.82), (0.92, 0.61), (0.75, 0.18), (0.25, 0.18), (0.08, 0.61)],
        8 => [(0.22, 0.82), (0.50, 0.82), (0.78, 0.82), (0.92, 0.61), (0.86, 0.18), (0.62, 0.18), (0.14, 0.18), (0.08, 0.61)],
        9 => [(0.14, 0.82), (0.38, 0.82), (0.62, 0.82), (0.86, 0.82), (0.92, 0.61), (0.86, 0.18), (0.62, 0.18), (0.14, 0.18), (0.08, 0.61)],
        _ => [(0.10, 0.82), (0.30, 0.82), (0.70, 0.82), (0.90, 0.82), (0.92, 0.61), (0.90, 0.18), (0.70, 0.18), (0.30, 0.18), (0.10, 0.18), (0.08, 0.61)],
    };
}

/// A server card face. Hearts and diamonds are drawn red.
public sealed record GameCardFace(string Label, bool Hidden)
{
    public string Background => Hidden ? "#173C53" : "#EDF8FB";
    public string Foreground => Hidden ? "#75D8E9"
        : Label.Contains('♥') || Label.Contains('♦') ? "#C14454" : "#10283C";
}

/// Player state for the game tables.
public sealed record GameSeat(string Name, string State, bool Current,
    IReadOnlyList<GameCardFace> Cards)
{
    public string Border => Current ? "#75D8E9" : "#23465B";
    public string Points { get; init; } = "";
    public bool Self { get; init; }
    public bool Folded { get; init; }
    public int Order { get; init; }
    public bool Seen { get; init; }
    public string PeekLabel => Seen ? "已看牌" : "未看牌";
    public string Avatar { get; init; } = "";
}

/// Builds the seats of a game table from the server payload, ordered by seat.
public static class GameSeats
{
    const int MaximumCards = 10;

    /// Cards for one seat, truncated to what the client can show. A hidden hand shows one card
    /// back per counted card.
    public static IReadOnlyList<GameCardFace> Cards(JsonElement player, bool hidden)
    {
        var views = JsonData.Array(player, "cardViews");
        // Falls back to "cards" only when "cardViews" is missing or empty.
        if (views.Length == 0) views = JsonData.Array(player, "cards");
        // A hidden hand ignores card contents. Its size is cardCount, or the number of listed
        // cards, clamped to 0..10.
        if (hidden)
            return Enumerable.Repeat(new GameCardFace("H", true), (int)Math.Clamp(
                JsonData.Number(player, "cardCount", views.Length), 0, MaximumCards)).ToArray();
        return views.Take(MaximumCards).Select(c =>
        {
            // A card entry marked face down becomes a back even inside a visible hand.
            if (!JsonData.Flag(c, "faceUp", true)) return new GameCardFace("H", true);
            // An explicit symbol wins; any other or missing suit is drawn as a spade.
            var symbol = JsonData.Text(c, "symbol",
                JsonData.Text(c, "suit", "") switch
                {
                    "heart" => "♥", "diamond" => "♦", "club" => "♣", _ => "♠",
                });
            return new GameCardFace(JsonData.Text(c, "rank", "") + symbol, false);
        }).ToArray();
    }

    /// <summary>
    /// For tenhalf the dealer is filtered out before Select, so the index behind fallback names and
    /// order counts only the other players.
    /// </summary>
    public static IReadOnlyList<GameSeat> Players(JsonElement game, bool tenhalf = false, string kind = "", string selfName = "")
    {
        var self = JsonData.Get(game, "self");
        return JsonData.Array(game, "players")
            .Where(p => !tenhalf || !JsonData.Flag(p, "dealer", false))
            .Select((p, index) =>
            {
                var me = JsonData.Flag(p, "isSelf", false);
                // The local player's cards come from "self" only when it lists some; otherwise
                // they come from the player's own entry.
                var source = me && (JsonData.Array(self, "cardViews").Length > 0
                    || JsonData.Array(self, "cards").Length > 0) ? self : p;
                var count = JsonData.Number(p, "cardCount", me ? JsonData.Number(self, "cardCount", 0) : 0);
                // Texas shows at most two cards, hidden for everyone but the local player. Other
                // kinds hide the hand by default for others unless handHidden says otherwise.
                var cards = kind == "texas" ? Cards(source, !me).Take(2).ToArray()
                    : kind == "showhand" ? ShowhandCards(source, count)
                    : Cards(source, JsonData.Flag(source, "handHidden", !me));
                // A seat that has no card entries but a positive count still shows that many
                // backs, at most ten.
                if (cards.Count == 0 && count > 0) cards = Enumerable.Repeat(new GameCardFace("H", true),
                    (int)Math.Clamp(count, 0, MaximumCards)).ToArray();
                // The turn is also set for the local player when GameIdentity.Turn holds for the
                // game. A seat is marked Folded when it folded, is not alive, or its action text
                // contains a fold word. OrderBy is stable, so seats with equal Order keep payload
                // order.
                return new GameSeat((me && selfName.Length > 0) ? selfName : GameIdentity.Name(p, $"玩家{index + 1}"),
                    kind == "texas" ? $"筹码 {JsonData.Number(p, "bet", 0):N0} · {JsonData.Text(p, "total", "")} · {JsonData.Text(p, "status", "")}"
                    : $"投入 {JsonData.Number(p, "bet", JsonData.Number(p, "betAmount", JsonData.Number(p, "contribution", JsonData.Number(p, "streetBet", 0)))):N0} · {GameDisplay.ActionLabel(JsonData.Text(p, "lastAction", JsonData.Text(p, "status", JsonData.Text(p, "handTypeLabel", ""))))}",
                    JsonData.Flag(p, "isTurn", false) || JsonData.Flag(p, "isCurrent", false)
                        || (me && GameIdentity.Turn(game)),
                    cards) { Seen = kind == "showhand" ? JsonData.Flag(p, "holeCardViewed", me && JsonData.Flag(self, "holeCardViewed", false)) : JsonData.Flag(p, "seen", me && JsonData.Flag(self, "seen", false)),
                    Points = tenhalf ? PointState(game, p) : "", Self = me,
                    Folded = JsonData.Flag(p, "folded", false)
                        || !JsonData.Flag(p, "alive", true)
                        || JsonData.Text(p, "lastAction", JsonData.Text(p, "status", "")).Contains("fold", StringComparison.OrdinalIgnoreCase)
                        || JsonData.Text(p, "lastAction", JsonData.Text(p, "status", "")).Contains("弃牌"),
                    Order = (int)JsonData.Number(p, "seatIndex", JsonData.Number(p, "order", index)),
                    Avatar = JsonData.Text(JsonData.Get(p, "avatar"), "src", JsonData.Text(JsonData.Get(p, "avatar"), "url", JsonData.Text(p, "avatarUrl", JsonData.Text(p, "avatar_url", JsonData.Text(p, "avatar", "")))))};
            }).OrderBy(p => p.Order).ToArray();
    }

    /// Card backs for the cards not yet shown, then the visible faces, at most five in all.
    static IReadOnlyList<GameCardFace> ShowhandCards(JsonElement source, long count)
    {
        var cards = Cards(source, false);
        // With a count of 5 and 3 visible cards, two backs come first. A count below the visible
        // number adds none.
        int hidden = (int)Math.Clamp(count - cards.Count, 0, 5);
        return Enumerable.Repeat(new GameCardFace("H", true), hidden).Concat(cards).Take(5).ToArray();
    }

    /// The caller's own calculation when there is one, otherwise the seat's published score.
    static string PointState(JsonElement game, JsonElement player)
    {
        // Only the local seat tries the calculation from "self"; an empty result falls back to the
        // player's published value.
        var local = JsonData.Flag(player, "isSelf", false)
            ? TenhalfPoints.Read(JsonData.Get(game, "self"), false) : "";
        return local.Length > 0 ? local : TenhalfPoints.Read(player, true);
    }
}
