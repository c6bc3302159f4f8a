/*
 * Reads the life-simulation JSON to decide whether a vote or a drop is live. It also picks a
 * portrait and stage from age, a mood line from attributes, and a fallback settlement text.
 * Numeric fields are read as text and parsed, so values that are missing or can't be parsed fall
 * back to defaults.
 */
using System.Globalization;
using System.Text.Json;

namespace PelleNor.Models;

public sealed record SecretaryOperation(
    string Kind,
    string ActivityId,
    string SessionId,
    string ChoiceId,
    string RequestKey);

public static class SecretaryActivity
{
    public static readonly IReadOnlyDictionary<string, string> AttributeNames =
        new Dictionary<string, string>
        {
            ["ambition"] = "抱负",
            ["career"] = "事业",
            ["courage"] = "勇气",
            ["curiosity"] = "好奇心",
            ["family"] = "家庭",
            ["happiness"] = "幸福",
            ["health"] = "健康",
            ["intelligence"] = "智慧",
            ["kindness"] = "善良",
            ["luck"] = "运气",
            ["maturity"] = "成熟",
            ["pressure"] = "压力",
            ["relationship"] = "感情",
            ["reputation"] = "声望",
            ["resilience"] = "韧性",
            ["risk"] = "风险",
            ["stability"] = "稳定",
            ["wealth"] = "财富"
        };

    /// <summary>
    /// Falls back from previousSettlement.body to result, then to a fixed placeholder when both are
    /// blank.
    /// </summary>
    public static string PreviousSettlementBody(JsonElement life)
    {
        var body = JsonData.Text(JsonData.Get(life, "previousSettlement"), "body");
        if (string.IsNullOrWhiteSpace(body)) body = JsonData.Text(life, "result");
        return string.IsNullOrWhiteSpace(body) ? "暂无已公布结算" : body;
    }

    public static bool Exists(JsonElement value) => value.ValueKind == JsonValueKind.Object;

    public static bool ActiveDrop(JsonElement drop, long now) =>
        Exists(drop) &&
        JsonData.Text(drop, "status") == "active" &&
        JsonData.Number(drop, "remainingCount") > 0 &&
        JsonData.Number(drop, "expiresAtMs") > now;

    /// <summary>
    /// The ids must match so that a vote never targets a different life or session. A myVote that
    /// is present and not null means the user already voted, which blocks voting again.
    /// </summary>
    public static bool CanVote(JsonElement life, JsonElement current, long now) =>
        Exists(life) && Exists(current) &&
        JsonData.Text(life, "lifeId") == JsonData.Text(current, "lifeId") &&
        JsonData.Text(life, "sessionId") == JsonData.Text(current, "sessionId") &&
        JsonData.Flag(current, "canVote") &&
        JsonData.Text(current, "status") == "voting" &&
        JsonData.Number(current, "expiresAtMs") > now &&
        (JsonData.Get(current, "myVote").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null);

    /// <summary>
    /// An age that is missing or can't be parsed reads as 0, which gives index 0. For example, age
    /// 29 gives 2 and age 65 gives 5.
    /// </summary>
    public static int PortraitIndex(JsonElement life)
    {
        var age = Numeric(life, "age");
        return age < 12 ? 0 : age < 18 ? 1 : age < 30 ? 2 : age < 50 ? 3 : age < 65 ? 4 : 5;
    }

    public static string Stage(JsonElement life) =>
        new[] { "童年", "少年", "青年", "成年", "中年", "晚年" }[PortraitIndex(life)];

    public static string Mood(JsonElement life)
    {
        var attributes = JsonData.Get(life, "attributes");
        // A missing health value counts as 100, so it never triggers this branch, and low health
        // wins over high pressure.
        if (Numeric(attributes, "health", 100) < 45) return "疲惫中，仍在寻找生活的平衡";
        if (Numeric(attributes, "pressure") > 100) return "压力重重，仍然选择向前";
        return "带着过往，走向下一段人生";
    }

    private static double Numeric(JsonElement value, string key, double fallback = 0)
    {
        var raw = JsonData.Text(value, key);
        // Parsing uses the invariant culture, and NaN or infinity are turned into the fallback.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !double.IsFinite(parsed))
            return fallback;
        return parsed;
    }
}
