/*
 * The local store of personal item state (favourite, played, resume position) that
 * EmbyHybridCatalog merges into shared catalogue details. It is one SQLite file per Windows user;
 * its UserData table holds one row per media user (CustomDataKey) and item (ItemId), whose Data is
 * the item JSON carrying a UserData object. A session names the schema its rows live in.
 * GetHybridUserDataAsync keeps every state it reads from the server here.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class EmbyService
{
    /// <summary>The store's file; the tests point it at a temporary folder.</summary>
    internal static string PersonalPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "emby-personal.sqlite");

    /// <summary>
    /// Opens the store, creating the file and the UserData table when missing; the caller disposes
    /// the connection. Commands wait at most 2 seconds for a lock.
    /// </summary>
    public SqliteConnection Connection()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PersonalPath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = PersonalPath, DefaultTimeout = 2 }.ToString());
        connection.Open();
        try
        {
            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE IF NOT EXISTS UserData(CustomDataKey TEXT NOT NULL, ItemId TEXT NOT NULL, Data TEXT NOT NULL, PRIMARY KEY(CustomDataKey, ItemId))";
            create.ExecuteNonQuery();
        }
        catch { connection.Dispose(); throw; }
        return connection;
    }

    /// <summary>
    /// Replaces the stored rows of these items for the session's user with the state just read.
    /// </summary>
    private void SavePersonalState(EmbySession session, IReadOnlyDictionary<string, JsonElement> state)
    {
        if (state.Count == 0) return;
        using var connection = Connection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO \"" + session.Schema.Replace("\"", "\"\"") + "\".UserData(CustomDataKey, ItemId, Data) VALUES (@k, @id, @data)";
        command.Parameters.AddWithValue("@k", session.UserId);
        var id = command.Parameters.Add("@id", SqliteType.Text);
        var data = command.Parameters.Add("@data", SqliteType.Text);
        foreach (var (itemId, userData) in state)
        {
            id.Value = itemId;
            // The row names its item inside UserData, where HydratePersonalAsync looks for it.
            var row = JsonNode.Parse(userData.GetRawText())!.AsObject();
            row["ItemId"] = itemId;
            data.Value = new JsonObject { ["UserData"] = row }.ToJsonString();
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
}
