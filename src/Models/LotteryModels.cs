/*
 * Records used by the draw client. LotteryItem keeps a cloned JsonElement and recomputes every
 * property from it on each read. Parse methods return null when the id is missing or not positive.
 */
using System.Text.Json;
namespace PelleNor.Models;
public sealed record LotteryNotice(long Id, string PosterUrl) { public static LotteryNotice? Parse(JsonElement value) { return JsonData.Number(value, "id") <= 0 ? null : new(JsonData.Number(value, "id"), JsonData.Text(value, "posterUrl")); } }
public sealed record ChatCommand(string Command, string Description);
public sealed record LotteryItem(JsonElement Data)
{
    /// <summary>
    /// Clone keeps Data usable after the source JsonDocument is disposed.
    /// </summary>
    public static LotteryItem? Parse(JsonElement value) { return JsonData.Number(value, "id") <= 0 ? null : new(value.Clone()); }
    public long Id => JsonData.Number(Data, "id");
    public string Title => JsonData.Text(Data, "title");
    public string Status => JsonData.Text(Data, "status");
    public string StatusLabel => Status switch { "scheduled" => "待发布", "published" => "报名中", "closing" => "开奖中", "settled" => "已开奖", "cancelled" => "已取消", _ => Status };
    public bool Ended => Status is "settled" or "cancelled";
    /// <summary>
    /// A blank keyword falls back to "抽奖#" plus the id.
    /// </summary>
    public string Keyword => JsonData.Text(Data, "keyword").Trim() is { Length: > 0 } value ? value : $"抽奖#{Id}";
    public bool HasBenefit => JsonData.Flag(Data, "hasBenefit");
    public JsonElement Benefit => JsonData.Get(Data, "benefit");
    /// <summary>
    /// When HasBenefit is true, the caller's own winner entries go here and are left out of
    /// OfficialWinners. Otherwise every winner counts as official.
    /// </summary>
    public JsonElement[] MyBenefits => HasBenefit ? JsonData.Array(Data, "winners").Where(w => JsonData.Flag(w, "isSelf")).ToArray() : Array.Empty<JsonElement>();
    public JsonElement[] OfficialWinners => JsonData.Array(Data, "winners").Where(w => !HasBenefit || !JsonData.Flag(w, "isSelf")).ToArray();
    public LotteryGroup[] Groups => JsonData.Array(JsonData.Get(Data, "conditions"), "groups").Select(g => new LotteryGroup(JsonData.Text(g, "name"), JsonData.Text(g, "link"))).ToArray();
    /// <summary>
    /// For example, a published draw with 12 entrants that the user has not joined reads "报名中 · 12
    /// 人 · 未报名".
    /// </summary>
    public string Summary => $"{StatusLabel} · {JsonData.Number(Data, "participantCount")} 人{(JsonData.Flag(Data, "joined") ? " · 已报名" : Status == "published" ? " · 未报名" : "")}{(JsonData.Flag(Data, "isWinner") ? " · 已中奖" : "")}{(HasBenefit ? " · 有福利" : "")}";
    /// <summary>
    /// Each tier becomes "name ×count", joined with " · ".
    /// </summary>
    public string PrizeSummary => string.Join(" · ", JsonData.Array(Data, "prizes").Select(p => $"{JsonData.Text(p, "name")} ×{JsonData.Number(p, "count")}"));
}
public sealed record LotteryPage(LotteryItem[] Items, long NextCursor, long ServerTime, JsonElement Receipt);
public sealed record LotteryPending(long Id, string Action, string Key, string Fingerprint = "");
