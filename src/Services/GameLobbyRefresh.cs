/*
 * Loads every lobby kind concurrently and reports each result or failure only while current()
 * still returns true. Cancellations are dropped silently, and the returned task completes once
 * every kind has finished. Cycle picks the kinds one lobby poll fetches.
 */
using System.Text.Json;

namespace PelleNor.Services;

public static class GameLobbyRefresh
{
    public static Task RunAsync(IEnumerable<string> kinds, Func<string, Task<JsonElement>> load,
        Func<bool> current, Action<string, JsonElement> ready, Action<string, Exception> failed)
        => Task.WhenAll(kinds.Select(async kind =>
        {
            try
            {
                JsonElement view = await load(kind);
                if (current()) ready(kind, view);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (current()) failed(kind, ex);
            }
        }));

    /// <summary>
    /// The kinds one lobby poll fetches. A deep cycle, due once more than a minute has passed since
    /// the last one (last then becomes now), fetches every kind; the quick cycles in between fetch
    /// the first three kinds and texas, the table games.
    /// </summary>
    public static (string[] Kinds, bool Deep) Cycle(IReadOnlyList<string> kinds, ref DateTime last, DateTime now)
    {
        if (now - last <= TimeSpan.FromSeconds(60)) return ([.. kinds.Take(3).Append("texas")], false);
        last = now;
        return ([.. kinds], true);
    }
}
