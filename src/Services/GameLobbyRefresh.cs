/*
 * Loads every lobby kind concurrently and reports each result or failure only while current()
 * still returns true. Cancellations are dropped silently, and the returned task completes once
 * every kind has finished.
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
}
