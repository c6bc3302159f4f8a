/*
 * Turns a game's raw action list into what the table shows: which buttons appear and in what
 * order, their captions, the amount submitted and a fill colour. Ordered and Fill share Group,
 * which folds view_hand into peek and open into showdown, so both spellings sort and colour alike.
 */
using System.Text.Json;

namespace PelleNor.Models;

public static class GameActionPresentation
{
    static string Group(string key) => key switch
    {
        "view_hand" => "peek",
        "open" => "showdown",
        _ => key
    };

    /// <summary>
    /// Outside a table, or for tenhalf, actions come back unchanged. Otherwise start and join are
    /// removed and only the first action per group is kept. The rest follow the preferred list, and
    /// unknown keys sort after it at 99.
    /// </summary>
    public static IReadOnlyList<GameAction> Ordered(JsonElement game, string kind, bool inTable)
    {
        var all = GameDisplay.Actions(game);
        if (!inTable || kind == "tenhalf") return all;
        var preferred = kind == "zhajinhua"
            ? new[] { "peek", "fold", "call", "raise", "showdown" }
            : new[] { "peek", "fold", "check", "bet", "call", "raise", "showhand", "showdown" };
        return all
            .Where(a => a.Key is not ("start" or "join"))
            .GroupBy(a => Group(a.Key))
            .Select(g => g.First())
            .OrderBy(a => { int i = Array.IndexOf(preferred, Group(a.Key)); return i < 0 ? 99 : i; })
            .ToArray();
    }

    /// <summary>
    /// Arms are tried top to bottom, so foldConfirm overrides the tenhalf caption. Amounts of zero
    /// or less fall back to the plain caption or to the action's own Label.
    /// </summary>
    public static string Label(GameAction action, string kind, bool foldConfirm = false) =>
        action.Key switch
        {
            "peek" or "view_hand" => "查看手牌",
            "fold" when foldConfirm => "确认弃牌",
            "fold" when kind == "tenhalf" => "认输",
            "call" => action.Amount > 0 ? $"跟注 {action.Amount:N0}" : "跟注",
            "raise" => action.Amount > 0 ? $"加注 {action.Amount:N0}" : "加注",
            "bet" when kind == "showhand" => action.Amount > 0 ? $"下注 {action.Amount:N0}" : action.Label,
            "allin" or "showhand" or "all_in" when kind == "showhand" => action.Amount > 0 ? $"{action.Label} {action.Amount:N0}" : action.Label,
            "open" or "showdown" => "发起比牌",
            _ => action.Label
        };

    /// <summary>
    /// Negative amounts are sent as zero.
    /// </summary>
    public static long SubmittedAmount(GameAction action) => Math.Max(0, action.Amount);

    public static string Fill(string key) => Group(key) switch
    {
        "fold" => "#FF8291",
        "call" => "#F5C96D",
        "raise" or "showdown" or "showhand" => "#75DDBB",
        _ => "#42CFE2"
    };
}
