/*
 * Turns a server JSON reply into an immutable account profile. Every field is read leniently, so a
 * missing or mistyped value becomes a default instead of an exception; only a missing or
 * non-positive UID is rejected. FromResponse steps from an optional profile wrapper to its
 * account, wallet, check-in and todayInfo objects and passes each one to small readers that accept
 * numbers either as JSON numbers or as strings. PortalTodayInfo parses today's figures the same
 * way and gives display texts that show a dash until the data is present.
 */
using System.IO;
using System.Text.Json;

namespace PelleNor.Models;

public sealed record PortalProfile(
    string DisplayName,
    long Uid,
    long Balance,
    decimal? Magic,
    bool CheckedInToday = false,
    long CheckInAmount = 0,
    PortalTodayInfo? Today = null,
    bool TelegramLinked = false,
    long AccountId = 0,
    string DisplayNameSource = "",
    string ObvirelNickname = "",
    PortalInventory? Inventory = null)
{
    /// <summary>
    /// Groups thousands and keeps up to 28 fraction digits, dropping trailing zeros. For example,
    /// 1234.50 shows as "1,234.5" under an en-US culture, and a null value shows as a dash.
    /// </summary>
    public string MagicText => Magic?.ToString("#,0.############################", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    public PortalInventory InventoryInfo => Inventory ?? new PortalInventory(null, null);
    public PortalTodayInfo TodayInfo => Today ?? new PortalTodayInfo();
    public string TelegramStatus => TelegramLinked ? "Telegram 已关联" : "Telegram 未关联";

    public static PortalProfile FromResponse(JsonElement root)
    {
        // Accepts both a reply wrapped in "profile" and a bare profile. The account likewise falls
        // back to the profile object itself.
        var profile = TryGet(root, "profile", out var profileElement) ? profileElement : root;
        var account = TryGet(profile, "account", out var accountElement) ? accountElement : profile;
        // When wallet or dailyCheckin is missing, these become default JsonElements whose
        // ValueKind is Undefined. TryGet rejects them, so balance reads 0, magic reads null and
        // check-in reads false.
        var wallet = TryGet(profile, "wallet", out var walletElement) ? walletElement : default;
        var checkIn = TryGet(profile, "dailyCheckin", out var checkInElement) ? checkInElement : default;
        var uid = ReadInt64(account, "obvirelUid");
        // A missing, unparsable, zero or negative UID all read as 0 or less, and each one aborts
        // the parse.
        if (uid <= 0)
        {
            throw new InvalidDataException("服务器返回的社区账号资料缺少 UID。");
        }
        var displayName = CanonicalName(account, uid);
        return new(
            displayName,
            uid,
            ReadInt64(wallet, "balance"),
            ReadMagic(wallet),
            ReadBoolean(checkIn, "checkedIn"),
            ReadInt64(checkIn, "amount"),
            PortalTodayInfo.Parse(TryGet(profile, "todayInfo", out var todayInfo) ? todayInfo : default),
            ReadBoolean(account, "telegramLinked"),
            ReadInt64(account, "id"),
            ReadString(account, "displayNameSource", ""),
            ReadString(account, "obvirelNickname", ""),
            PortalInventory.Parse(profile));
    }

    private static string CanonicalName(JsonElement account, long uid)
    {
        var nickname = ReadString(account, "obvirelNickname", "");
        var displayName = ReadString(account, "displayName", "");
        var source = ReadString(account, "displayNameSource", "");
        // FromResponse has already rejected non-positive UIDs, so this branch is the one it
        // reaches.
        if (uid > 0)
        {
            if (!string.IsNullOrWhiteSpace(nickname))
            {
                return nickname;
            }
            // Without a nickname, a Telegram-sourced or blank display name is replaced. For
            // example, uid 42 gives "ObviRel 42".
            return source == "telegram" ? $"ObviRel {uid}" : string.IsNullOrWhiteSpace(displayName) ? $"ObviRel {uid}" : displayName;
        }
        return ReadString(account, "telegramUsername", "") is { Length: > 0 } username ? username : displayName;
    }

    private static bool TryGet(JsonElement source, string name, out JsonElement value)
    {
        // Checking the kind first lets callers chain lookups through absent or non-object
        // elements, where TryGetProperty would throw.
        if (source.ValueKind == JsonValueKind.Object)
        {
            return source.TryGetProperty(name, out value);
        }
        value = default;
        return false;
    }

    private static string ReadString(JsonElement source, string name, string fallback)
        => TryGet(source, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    private static long ReadInt64(JsonElement source, string name)
        => TryReadInt64(source, name) ?? 0;

    /// <summary>
    /// Only JSON true, or a string that bool.TryParse reads as true (case-insensitively), gives
    /// true. The number 1 gives false.
    /// </summary>
    private static bool ReadBoolean(JsonElement source, string name)
        => TryGet(source, name, out var value) && (value.ValueKind == JsonValueKind.True ||
            (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed));

    private static decimal? ReadMagic(JsonElement wallet)
    {
        if (!TryGet(wallet, "magic", out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            // A number too large or too precise for decimal yields null rather than throwing.
            return value.TryGetDecimal(out var number) ? number : null;
        }
        // Strings use invariant culture and allow exponents, so "1.5e3" gives 1500 under any UI
        // culture.
        return value.ValueKind == JsonValueKind.String &&
               decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static long? TryReadInt64(JsonElement source, string name)
    {
        if (!TryGet(source, name, out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
        {
            return number;
        }
        // Strings are parsed without stripping commas, so "1,234" falls through to null and then
        // to 0 in ReadInt64.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number)
            ? number
            : null;
    }
}

public sealed record PortalTodayInfo
{
    public bool Available { get; init; }
    public long Income { get; init; }
    public long Expense { get; init; }
    public long Net { get; init; }
    public string RemainingDrops { get; init; } = "—";
    public long FreeSpins { get; init; }
    /// <summary>
    /// 10 and 2000 are the values kept when the server omits these keys, including when todayInfo
    /// is absent altogether.
    /// </summary>
    public long FreeSpinLimit { get; init; } = 10;
    public long RandomDropTotal { get; init; }
    public long RandomDropThreshold { get; init; } = 2000;
    public string MedalDurations { get; init; } = "—";

    public string SyncStatus => Available ? "● 已同步" : "待同步";
    public string IncomeText => Available ? Income.ToString("N0") : "—";
    public string ExpenseText => Available ? Expense.ToString("N0") : "—";
    public string NetText => Available ? Net.ToString("N0") : "—";
    public string FreeSpinsText => Available ? $"{FreeSpins} 次" : "—";
    public string DropDetail => Available
        ? $"累计 {RandomDropTotal:N0} / {RandomDropThreshold:N0} · 上限 {FreeSpinLimit} 次"
        : "账户数据待同步";

    public static PortalTodayInfo Parse(JsonElement value)
        => new()
        {
            Available = value.ValueKind == JsonValueKind.Object,
            Income = Number(value, "income"),
            Expense = Number(value, "expense"),
            Net = Number(value, "net"),
            RemainingDrops = Text(value, "remainingDrops"),
            FreeSpins = Number(value, "freeSpins"),
            FreeSpinLimit = Number(value, "freeSpinLimit", 10),
            RandomDropTotal = Number(value, "randomDropTotal"),
            RandomDropThreshold = Number(value, "randomDropThreshold", 2000),
            MedalDurations = Text(value, "medalDurations"),
        };

    private static long Number(JsonElement value, string key, long fallback = 0)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var property)) return fallback;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var parsed)) return parsed;
        // Commas are removed before parsing, so "1,234" gives 1234. A fractional JSON number such
        // as 1.5 fails TryGetInt64 and gets the fallback.
        return property.ValueKind == JsonValueKind.String && long.TryParse(property.GetString()?.Replace(",", ""), out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Non-string values, including numbers, show as a dash rather than being converted.
    /// </summary>
    private static string Text(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? "—"
            : "—";
}

public sealed record RedPacketClaim(string Label, long Amount);
