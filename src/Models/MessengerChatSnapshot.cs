using System.Collections.Generic;

namespace PelleNor.Models;

/// <summary>
/// 聊天室刷新结果。
/// </summary>
public sealed record CommunityChatSnapshot(
    IReadOnlyList<CommunityChatMessage> Messages,
    string SelfNickname,
    long LastMessageId,
    ChatRandomDrop? RandomDrop = null,
    long RefreshedAtMs = 0);

/// <summary>
/// 当前位于冷却中的自动随机红包提示。
/// </summary>
public sealed record ChatRandomDrop(
    string EventKey,
    long Amount,
    long BonusAmount,
    string Message);

/// <summary>
/// 站点用户资料和附件封禁等社区操作的服务结果。
/// </summary>
public sealed record CommunityMutationResult(PortalProfile Profile, string Message);
