/*
 * Defines the JSON-mapped records the server exchanges for chat gift packets and scratch-card
 * cells, plus a parser for the packet command. Chat text is checked with IsCommand, then Parse
 * turns it into a RedPacketCommand carrying the caller's request key.
 */
using System;
using System.Text.Json.Serialization;

namespace PelleNor.Models;

/// <summary>
/// 聊天室红包视图。
/// </summary>
public sealed record ChatRedPacket(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("creator")] string Creator,
    [property: JsonPropertyName("totalAmount")] long TotalAmount,
    [property: JsonPropertyName("remainingAmount")] long RemainingAmount,
    [property: JsonPropertyName("totalCount")] int TotalCount,
    [property: JsonPropertyName("remainingCount")] int RemainingCount,
    [property: JsonPropertyName("expiresAtMs")] long ExpiresAtMs,
    [property: JsonPropertyName("protectedUntilMs")] long ProtectedUntilMs,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("canClaim")] bool CanClaim,
    [property: JsonPropertyName("disabledReason")] string DisabledReason,
    [property: JsonPropertyName("myAmount")] long? MyAmount,
    [property: JsonPropertyName("claims")] RedPacketClaim[] Claims)
{
    /// <summary>
    /// Requires an active packet, at least one share left and an expiry strictly after now, so
    /// ExpiresAtMs 1000 with now 1000 is hidden; ProtectedUntilMs and CanClaim play no part.
    /// </summary>
    public bool Visible(long now) => Active && RemainingCount > 0 && ExpiresAtMs > now;
}

/// <summary>
/// 红包接口的响应。
/// </summary>
public sealed record RedPacketResponse(
    [property: JsonPropertyName("packets")] ChatRedPacket[] Packets,
    [property: JsonPropertyName("packet")] ChatRedPacket? Packet,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("amount")] long? Amount,
    [property: JsonPropertyName("serverTimeMs")] long? ServerTimeMs);

/// <summary>
/// 只做纯命令识别，不触碰账户、持久化、消息或媒体资源。
/// </summary>
public sealed record RedPacketCommand(string Text, long Amount, int Count, string Title, string RequestKey)
{
    /// <summary>
    /// After trimming, "/red" must be followed by whitespace or the end, case-insensitively: "/RED
    /// 5" and a bare "/red" pass, "/redx" fails, and Parse still throws on a bare "/red".
    /// </summary>
    public static bool IsCommand(string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(
            text.Trim(), @"^/red(?:\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// "/red 1000 5 恭喜发财" yields amount 1000, count 5 and title "恭喜发财"; the title group may span
    /// lines.
    /// </summary>
    public static RedPacketCommand Parse(string text, string key)
    {
        // 金额上限为 2^53-1。
        var match = System.Text.RegularExpressions.Regex.Match(
            text.Trim(), @"^/red\s+([0-9]+)\s+([0-9]+)(?:\s+([\s\S]*))?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // No match, a zero amount, an amount above the cap or one overflowing long, and a zero or
        // overflowing count all end in the same usage exception.
        if (!match.Success
            || !long.TryParse(match.Groups[1].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var amount)
            || amount <= 0 || amount > 9_007_199_254_740_991L
            || !int.TryParse(match.Groups[2].Value, out var count) || count <= 0)
            throw new InvalidOperationException("用法：/red 金额 数量 [标题]，例如 /red 1000 5 恭喜发财");
        // An omitted title gives an empty string, because an unmatched group's Value is empty.
        return new RedPacketCommand(text.Trim(), amount, count,
            match.Groups[3].Value.Trim(), key);
    }
}

/// <summary>
/// 刮刮卡格子状态。
/// </summary>
public sealed record ScratchCell(
    [property: JsonPropertyName("position")] int Position,
    [property: JsonPropertyName("opened")] bool Opened,
    [property: JsonPropertyName("prize")] long? Prize,
    [property: JsonPropertyName("net")] long? Net);
