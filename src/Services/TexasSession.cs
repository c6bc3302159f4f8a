/*
 * One account's Texas hold'em actions. A submitted action is stored as a TexasOperation with its
 * request key before it is sent and cleared once the portal answers, so an action whose reply was
 * lost is resent under the same key (also after a restart) and never placed twice. While one waits,
 * only the same action and amount may be sent. A refusal from the portal clears it; an unknown
 * outcome returns the table read again with Ok false. The table's operations and the ones of a
 * signup for an exact round are kept apart. The session also reads the leaderboard, keeping the
 * last rows of each period to show when a read fails.
 */
using System.Net.Http;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

/// <summary>
/// Ok is false when the outcome is unknown; Snapshot is then the table as read afterwards.
/// </summary>
public sealed record TexasSubmission(JsonElement Snapshot, bool Ok);

/// <summary>
/// Fallback holds the last rows the period showed in this session; Error is empty after a read.
/// </summary>
public sealed record TexasBoard(JsonElement Board, JsonElement Fallback, string Error);

public sealed class TexasSession(PortalClient portal, long uid, IRedPacketRequestStore? store)
{
    private readonly IRedPacketRequestStore _store = store ?? new LocalRedPacketRequestStore();
    private readonly Dictionary<string, JsonElement> _boards = [];

    private string Storage(bool exactRound) => $"texas.{portal.SecretaryHost}.{uid}.{(exactRound ? "signup" : "table")}";

    /// <summary>
    /// The operation still waiting for the portal's answer, of the table or (exactRound) of a signup.
    /// </summary>
    public TexasOperation? Pending(bool exactRound) => _store.Read<TexasOperation?>(Storage(exactRound), null);

    public async Task<TexasSubmission> SubmitAsync(string action, long amount, long round, CancellationToken token, bool exactRound = false)
    {
        var storage = Storage(exactRound);
        var pending = Pending(exactRound);
        if (pending is not null && (pending.Action != action || pending.Amount != amount))
            throw new InvalidOperationException("上一次德州操作结果待确认，请先确认原操作。");
        // A resend keeps the round and key of the first attempt.
        var operation = pending ?? new TexasOperation(action, amount, round, $"windows_{Guid.NewGuid():N}");
        _store.Save(storage, operation);
        try
        {
            var state = await portal.CardActionAsync("texas", action, amount, operation.RoundId, operation.RequestKey, token, exactRound);
            _store.Save<TexasOperation?>(storage, null);
            return new(state, true);
        }
        catch (HttpRequestException error) when ((int?)error.StatusCode is < 500 and not 408 and not 429)
        {
            _store.Save<TexasOperation?>(storage, null);
            throw;
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            return new(await portal.GameAsync("texas", operation.RoundId, token), false);
        }
    }

    public async Task<TexasBoard> BoardAsync(string period, CancellationToken token)
    {
        _boards.TryGetValue(period, out var fallback);
        try
        {
            var board = JsonData.Get(await portal.TexasBoardAsync(period, token), "board");
            if (board.ValueKind == JsonValueKind.Array && board.GetArrayLength() > 0) _boards[period] = board;
            return new(board, fallback, "");
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            return new(default, fallback, error.Message);
        }
    }
}
