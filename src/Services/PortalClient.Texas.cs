/*
 * The portal endpoints that TexasSession and ScratchSession need beyond the games area: one period
 * of the Texas leaderboard ({board:[...]}) and the scratch-card actions (start, reveal a cell, reveal
 * all, abandon), which answer with the scratch state as games/scratch does. Texas table actions go
 * through CardActionAsync under the kind "texas".
 */
using System.Text.Json;

namespace PelleNor.Services;

public sealed partial class PortalClient
{
    /// <summary>
    /// period is "today" or "all".
    /// </summary>
    public async Task<JsonElement> TexasBoardAsync(string period, CancellationToken token) =>
        GameReply(await GetAsync("games/texas/leaderboards?period=" + Uri.EscapeDataString(period), token));

    /// <summary>
    /// position names the cell (1–9) for "reveal" and is 0 otherwise.
    /// </summary>
    public async Task<JsonElement> ScratchActionAsync(string action, int position, string key, CancellationToken token) =>
        GameReply(await PostAsync("games/scratch/action", new { action, position, requestKey = key }, token));
}
