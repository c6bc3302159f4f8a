/*
 * Restores the stored portal session and reads each of six game kinds once, without submitting
 * anything. It then writes a JSON summary to the local application data folder. A failing kind is
 * recorded by its exception type name, and the remaining kinds are still read. Player names are
 * collected per account id across all kinds, and identityConflicts counts the accounts that
 * appeared under more than one name.
 */
using System.IO;
using System.Text.Json;
using PelleNor.Models;
using Microsoft.Win32;

namespace PelleNor.Services;

public static class GameReadOnlyInspection
{
    public static async Task RunAsync()
    {
        using var portal = new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"));
        await portal.RestoreSessionAsync();
        var reports = new List<object>(); var aliases = new Dictionary<string, HashSet<string>>();
        foreach (string kind in new[] { "zhajinhua", "showhand", "tenhalf", "horse", "lucky", "dice" })
        {
            try
            {
                var response = await portal.GameAsync(kind);
                var game = JsonData.Get(response, "game");
                var players = JsonData.Array(game, "players");
                // The dealer is treated as one more player. Non-object entries, such as an absent
                // dealer, are skipped.
                foreach (var player in players.Append(JsonData.Get(game, "dealer")).Where(p => p.ValueKind == JsonValueKind.Object))
                {
                    long account = JsonData.Number(player, "accountId");
                    // Accounts with an id of zero or less are never counted toward name conflicts.
                    if (account <= 0) continue;
                    string key = account.ToString();
                    if (!aliases.TryGetValue(key, out var names)) aliases[key] = names = [];
                    names.Add(GameIdentity.Name(player));
                }
                var tables = GameLobby.Tables(game); var history = JsonData.Array(game, "history");
                // namedPlayers counts the names that differ from "玩家". specialDataPresent checks
                // the "horse" object for horse, "lucky" for lucky and "currentRound" for dice, and
                // is always true for the other kinds.
                reports.Add(new { kind, status = "connected", phase = GameDisplay.Phase(JsonData.Text(game, "phase")), active = JsonData.Flag(game, "active"), playerCount = players.Length, tableCount = tables.Length, joinable = tables.Count(t => JsonData.Text(t, "action") == "join"), namedPlayers = players.Count(p => GameIdentity.Name(p) != "玩家"), dealerPresent = JsonData.Get(game, "dealer").ValueKind == JsonValueKind.Object, historyCount = history.Length, settlementDetails = history.Sum(h => GameSettlement.ReadEntry(h, JsonData.Number(h, "roundId"), kind).Details.Count), specialDataPresent = kind == "horse" ? JsonData.Get(response, "horse").ValueKind == JsonValueKind.Object : kind == "lucky" ? JsonData.Get(response, "lucky").ValueKind == JsonValueKind.Object : kind != "dice" || JsonData.Get(response, "currentRound").ValueKind == JsonValueKind.Object });
            }
            catch (Exception ex) { reports.Add(new { kind, status = "failed", error = ex.GetType().Name }); }
        }
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor"); Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "GameReadOnlyInspection.json"), JsonSerializer.Serialize(new { games = reports, identityConflicts = aliases.Count(pair => pair.Value.Count > 1) }));
    }
}
