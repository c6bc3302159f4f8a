/*
 * Turns the scratch-card JSON response into a snapshot holding nine cells sorted by position. It
 * also counts how much of a card the user has rubbed on a 10×10 grid. Recent prize-drop events are
 * queued so that each id is offered at most once. The queue must be reset with the new owner, and
 * the first batch after a reset only sets the starting point and shows nothing.
 */
using System.IO;
using System.Text.Json;

namespace PelleNor.Models;

public sealed record ScratchCard(long Id, string Status, long ExpiresAt,
    IReadOnlyList<ScratchCell> Cells)
{
    public int Opened => Cells.Count(c => c.Opened);
    /// <summary>
    /// Only opened cells count, and an opened cell with no numeric net adds 0.
    /// </summary>
    public long Net => Cells.Where(c => c.Opened).Sum(c => c.Net ?? 0);
    public bool IsOpen => Status == "open";

    /// <summary>
    /// Times are in milliseconds and the result is rounded up, so 1500 ms left gives 2 and any past
    /// expiry gives 0.
    /// </summary>
    public int SecondsLeft(long now) =>
        (int)Math.Clamp(Math.Ceiling((ExpiresAt - now) / 1000.0), 0, int.MaxValue);
}

public sealed record ScratchSnapshot(long Cost, int IdleSeconds, ScratchCard? Card, string Notice)
{
    public static ScratchSnapshot Parse(JsonElement root)
    {
        var scratch = JsonData.Get(root, "scratch");
        if (scratch.ValueKind != JsonValueKind.Object) throw new InvalidDataException("刮刮卡响应无效，请刷新恢复。");
        var cardJson = JsonData.Get(scratch, "card");
        ScratchCard? card = null;
        if (cardJson.ValueKind == JsonValueKind.Object)
        {
            // Prize and net are kept only for opened cells whose value is numeric, so unopened
            // cells always carry null amounts.
            var cells = JsonData.Array(cardJson, "cells").Where(c => JsonData.Number(c, "position") is >= 1 and <= 9)
                .Select(c => new ScratchCell((int)JsonData.Number(c, "position"), JsonData.Flag(c, "opened"),
                    JsonData.Flag(c, "opened") && JsonData.Get(c, "prize").ValueKind == JsonValueKind.Number
                        ? JsonData.Number(c, "prize") : null,
                    JsonData.Flag(c, "opened") && JsonData.Get(c, "net").ValueKind == JsonValueKind.Number
                        ? JsonData.Number(c, "net") : null))
                .ToArray();
            // Nine cells with distinct positions, all already limited to 1–9, means each position
            // appears exactly once, so after sorting, index i holds position i+1.
            if (cells.Length != 9 || cells.Select(c => c.Position).Distinct().Count() != 9 ||
                JsonData.Number(cardJson, "id") <= 0) throw new InvalidDataException("刮刮卡数据不完整，请刷新恢复。");
            card = new(JsonData.Number(cardJson, "id"), JsonData.Text(cardJson, "status"),
                JsonData.Number(cardJson, "expiresAt"), cells.OrderBy(c => c.Position).ToArray());
        }
        return new(JsonData.Number(scratch, "cost", 100), (int)JsonData.Number(scratch, "idleSeconds", 30),
            card, JsonData.Text(root, "notice"));
    }
}

public sealed class ScratchCoverage
{
    private readonly HashSet<int> _covered = [];

    /// <summary>
    /// x and y are fractions of the card, scaled and clamped to 0–9. A 3×3 block is marked around
    /// that cell and clipped at the edges, so (0.05, 0.05) marks only 4 cells. The set ignores
    /// repeats, and true is returned once 35 of the 100 cells are covered.
    /// </summary>
    public bool Add(double x, double y)
    {
        int centerX = (int)Math.Clamp(x * 10, 0, 9), centerY = (int)Math.Clamp(y * 10, 0, 9);
        for (int yy = Math.Max(0, centerY - 1); yy <= Math.Min(9, centerY + 1); yy++)
            for (int xx = Math.Max(0, centerX - 1); xx <= Math.Min(9, centerX + 1); xx++)
                _covered.Add(yy * 10 + xx);
        return _covered.Count >= 35;
    }

    public void Clear() => _covered.Clear();
}

public sealed record GameDropEvent(long Id, long Amount, long CreatedAt, string Message);

public sealed class GameDropQueue
{
    private readonly Queue<GameDropEvent> _pending = new();
    public long Owner { get; private set; }
    public long Cursor { get; private set; }
    public bool Initialized { get; private set; }

    public void Reset(long owner)
    {
        Owner = owner;
        Cursor = 0;
        Initialized = false;
        _pending.Clear();
    }

    public void Receive(IEnumerable<GameDropEvent> events, long now)
    {
        var ordered = events.OrderBy(e => e.Id).ToArray();
        if (!Initialized)
        {
            // An empty first batch leaves Cursor at 0 but still counts as initialized.
            Cursor = ordered.Select(e => e.Id).DefaultIfEmpty(0).Max();
            Initialized = true;
            return;
        }
        foreach (var item in ordered)
        {
            // Ids at or below Cursor come from overlapping batches and are skipped. Cursor also
            // moves past events that fail the filter below, so they are never looked at again.
            if (item.Id <= Cursor) continue;
            Cursor = item.Id;
            // Only positive amounts created in the last 60 s, or at most 5 s ahead of now, are
            // queued.
            if (item.Amount > 0 && item.CreatedAt > now - 60_000 && item.CreatedAt <= now + 5_000)
                _pending.Enqueue(item);
        }
    }

    public GameDropEvent? Next(long now)
    {
        // Entries that went stale while waiting are dropped here, so a null result can follow a
        // non-empty queue.
        while (_pending.TryDequeue(out var item))
            if (item.CreatedAt > now - 60_000) return item;
        return null;
    }
}
