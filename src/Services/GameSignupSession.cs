/*
 * Signs the user up for one target round. Ensure runs before and after each await, so a change of
 * account or target, reported through valid(), aborts as a cancellation. Busy rejects a second
 * join while one is running. A join refreshes the round, checks that it matches and is joinable,
 * derives the amount, submits, and then refreshes again to confirm the signup.
 */
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class GameSignupSession(PortalClient portal, long uid, GameSignupNotice target,
    Func<bool> valid, Func<long> now, IRedPacketRequestStore? store = null)
{
    private readonly GameRequestKeys _keys = new();
    private readonly TexasSession _texas = new(portal, uid, store);
    public GameSignupNotice Target { get; } = target;
    public JsonElement Root { get; private set; }
    public bool Busy { get; private set; }

    private void Ensure(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!valid()) throw new OperationCanceledException("账号或目标场次已变化。");
    }

    public async Task RefreshAsync(CancellationToken token)
    {
        Ensure(token);
        // A round id is sent only for zhajinhua and showhand; other kinds request round 0.
        JsonElement response = await portal.GameAsync(Target.GameKind, Target.GameKind is "zhajinhua" or "showhand" ? Target.RoundId : 0, token); Ensure(token); Root = response;
    }

    public async Task JoinAsync(CancellationToken token, long tenhalfAmount = 0)
    {
        if (Busy) throw new InvalidOperationException("正在提交，请稍候。");
        Busy = true;
        try
        {
            Ensure(token);
            if (!Target.SupportsSignup) throw new InvalidOperationException("此卡片入口当前只读，等待服务端场次校验。");
            await RefreshAsync(token); Ensure(token);
            if (!Target.Matches(Root)) throw new InvalidOperationException("本局已结束或暂不可用。");
            if (!Target.CanJoin(Root, now())) throw new InvalidOperationException("本局已报名、已截止或当前不允许报名，请查看最新状态。");
            var state = Target.State(Root);
            // Texas and horse read "amount", and the other kinds read "ante", each falling back to
            // the state's amount and then to Target.Amount. For a dice state of {amount:50} with
            // no ante, the result is 50.
            long amount = JsonData.Number(state, Target.GameKind is "texas" or "horse" ? "amount" : "ante", JsonData.Number(state, "amount", Target.Amount));
            if (Target.GameKind == "tenhalf")
            {
                long cap = JsonData.Number(state, "amount");
                // For tenhalf the caller's stake must lie between 1 and the state's amount; with a
                // cap of 100, a stake of 120 is rejected.
                if (tenhalfAmount <= 0 || tenhalfAmount > cap) throw new InvalidOperationException("报名金额须为正整数，且不得超过本局下注上限。");
                amount = tenhalfAmount;
            }
            if (amount <= 0) throw new InvalidOperationException("服务端未返回有效报名金额，请稍后刷新。");
            // The request key is built from the kind, round and amount. Complete runs only after
            // the submit returned and Ensure passed, so a failed attempt leaves the key
            // uncompleted.
            string key = _keys.For(0, $"signup:{Target.GameKind}:{Target.RoundId}:{amount}");
            JsonElement joined;
            if (Target.GameKind == "texas")
            {
                var (updated, delivered) = await _texas.SubmitAsync("join", amount, Target.RoundId, token, true);
                joined = updated;
                if (!delivered) throw new InvalidOperationException("报名结果待确认，请重试原操作。");
            }
            else joined = await portal.CardActionAsync(Target.GameKind, "join", amount, Target.RoundId, key, token, true);
            Ensure(token); _keys.Complete(key); Root = joined;
            // The join response alone is not trusted: a fresh read must still match the target and
            // show the user as joined.
            await RefreshAsync(token);
            if (!Target.Matches(Root)) throw new InvalidOperationException("目标场次已变化，请返回大厅核对报名结果。");
            if (!Target.Joined(Root)) throw new InvalidOperationException("报名尚未确认，请刷新本局确认结果。");
        }
        finally { Busy = false; }
    }
}
