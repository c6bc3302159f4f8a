/*
 * Maps poker game JSON to GameAction and GameSettlement values.
 */
using System.Text.Json;
namespace PelleNor.Models;
public sealed record TexasOperation(string Action,long Amount,long RoundId,string RequestKey);
public static class TexasModels
{
    /// <summary>
    /// Actions with an empty key are dropped.
    /// </summary>
    public static GameAction[] Actions(JsonElement game)=>JsonData.Array(game,"actions").Where(a=>JsonData.Text(a,"key","").Length>0).Select(a=>new GameAction(JsonData.Text(a,"key",""),JsonData.Text(a,"label",""),JsonData.Number(a,"amount"),false)).ToArray();
    /// <summary>
    /// The id falls back to roundId, and each detail is kept as its raw JSON text.
    /// </summary>
    public static GameSettlement History(JsonElement entry)=>new(JsonData.Number(entry,"id",JsonData.Number(entry,"roundId")),JsonData.Text(entry,"title","德州结算"),JsonData.Text(entry,"summary",""),JsonData.Flag(entry,"participated"),JsonData.Array(entry,"details").Select(d=>d.ToString()).ToArray());
}
