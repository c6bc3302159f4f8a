/*
 * Checks a prize-draw setup form held as a JsonElement and throws InvalidOperationException
 * carrying a Chinese user message at the first rule it breaks. Validate checks the top-level
 * fields, then each prize tier, then the nested conditions object, using small helpers that read
 * text through JsonData.Text and either return a parsed value or call Fail. All times are Unix
 * milliseconds, with now supplied by the caller. Later checks reuse values computed earlier, such
 * as publishAt feeding the default deadline and target being compared with minimum.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace PelleNor.Models;
public static class LotteryFormValidation
{
    public static void Validate(JsonElement s, bool admin, long now)
    {
        Required(s, "title", 60, "抽奖标题"); Optional(s, "description", 800, "简介");
        var prizes = JsonData.Array(s, "prizes"); if (prizes.Length is < 1 or > 10) Fail("请设置 1–10 档奖品。");
        // total adds up counts across all tiers. codes is shared by every tier, so a code repeated
        // in two different code tiers also fails.
        long total = 0; var codes = new HashSet<string>();
        foreach (var p in prizes)
        {
            var type = JsonData.Text(p, "type", ""); if (type != "silver" && type != "physical" && type != "code") Fail("奖品类型无效。");
            Required(p, "name", 80, "奖品名称"); var count = Integer(p, "count", 1, 50, "奖品数量"); total += count;
            if (type == "silver") Integer(p, "amount", 1, 100000000, "每份银元"); else Required(p, "instructions", 300, "领取说明");
            if (type == "code")
            {
                // One code per line, trimmed, with blank lines dropped, so "A\n\nB " gives two
                // codes, and that must equal count.
                var lines = JsonData.Text(p, "codes", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (lines.Length != count || lines.Any(x => x.Length > 500)) Fail("兑换码每行一份，数量须与奖品数量一致，每份最多 500 字。");
                foreach (var code in lines) if (!codes.Add(code)) Fail("同场抽奖的兑换码不能重复。");
            }
        }
        if (total > 50) Fail("奖品总数最多 50 份。");
        // NFKC normalization folds a full-width slash to '/', so a keyword starting with either
        // form is rejected.
        Optional(s, "keyword", 40, "参与关键词"); if (JsonData.Text(s, "keyword", "").Normalize(NormalizationForm.FormKC).TrimStart().StartsWith('/')) Fail("关键词不能以 / 开头。");
        var mode = JsonData.Text(s, "mode", ""); if (mode != "manual" && mode != "conditions") Fail("请选择开奖方式。");
        // Without scheduling, publishAt is now. The window allows one minute in the past and
        // 7776000000 ms (90 days) ahead.
        var publishAt = JsonData.Flag(s, "schedule", false) ? Date(JsonData.Text(s, "publishAt", ""), "发布时间") : now; if (publishAt < now - 60000 || publishAt > now + 7776000000) Fail("发布时间需在未来 90 天内。");
        // target stays 0, meaning no head-count condition, unless the mode is conditions and
        // byCount is set.
        var target = mode != "manual" && JsonData.Flag(s, "byCount", false) ? Integer(s, "target", 2, 10000, "参与人数") : 0;
        // Without byTime, the deadline defaults to 604800000 ms (7 days) after publishAt.
        var deadline = JsonData.Flag(s, "byTime", false) ? Date(JsonData.Text(s, "deadline", ""), "截止时间") : publishAt + 604800000;
        if (mode != "manual" && target == 0 && !JsonData.Flag(s, "byTime", false)) Fail("条件开奖至少启用人数或时间条件。");
        // The signup span runs from 60000 ms (1 minute) to 2592000000 ms (30 days).
        if (deadline - publishAt < 60000 || deadline - publishAt > 2592000000) Fail("报名时间至少 1 分钟，最长 30 天。");
        var minimum = Integer(s, "minimum", 1, 10000, "最低有效人数"); if (target > 0 && target < minimum) Fail("达标人数不能低于最低有效人数。");
        Integer(s, "claimDays", 1, 90, "领取天数"); if (JsonData.Text(s, "funding", "") == "treasury" && !admin) Fail("仅管理员可使用国库资金。");
        var cs = JsonData.Get(s, "conditions");
        // A blank activeDays reads as 0, and messages is only required when activeDays is above 0.
        if (Integer(cs, "activeDays", 0, 365, "活跃天数") > 0) Integer(cs, "messages", 1, 365, "有效发言条数");
        Integer(cs, "memberDays", 0, 365, "入群天数");
        // Entries may be separated by commas, full-width commas or any whitespace.
        var ids = Regex.Split(JsonData.Text(cs, "allow", ""), @"[,\s，]+").Where(x => x.Length > 0).ToArray();
        if (ids.Length > 200 || ids.Any(x => !Regex.IsMatch(x, @"^(telegram|obvirel):[1-9]\d*$"))) Fail("名单使用 telegram:编号 或 obvirel:编号，最多 200 个。");
    }
    /// <summary>
    /// A blank value returns 0 only when min is 0, which makes such fields optional. For example,
    /// memberDays "" gives 0, while "abc" or "-1" fails.
    /// </summary>
    static long Integer(JsonElement s, string key, long min, long max, string label) { if (JsonData.Text(s, key, "").Length == 0 && min == 0) return 0; if (!long.TryParse(JsonData.Text(s, key, ""), out var v) || v < min || v > max) Fail($"{label}须为 {min}–{max} 的整数。"); return v; }
    static void Required(JsonElement s, string key, int max, string label) { Optional(s, key, max, label); if (JsonData.Text(s, key, "").Trim().Length == 0) Fail(label + "不能为空。"); }
    static void Optional(JsonElement s, string key, int max, string label) { if (JsonData.Text(s, key, "").Trim().Length > max) Fail($"{label}最多 {max} 字。"); }
    /// <summary>
    /// The form time is read as UTC+8, so "T08:00" becomes 00:00 UTC of the same day before
    /// conversion to milliseconds.
    /// </summary>
    static long Date(string text, string label) { if (!DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) throw new InvalidOperationException(label + "格式为 YYYY-MM-DDTHH:mm（北京时间）。"); return new DateTimeOffset(d, TimeSpan.FromHours(8)).ToUnixTimeMilliseconds(); }
    static void Fail(string reason) => throw new InvalidOperationException(reason);
}
