/*
 * The local store of personal item state (favourite, played, resume position) that
 * EmbyHybridCatalog merges into shared catalogue details. It is one SQLite file per Windows user;
 * its UserData table holds one row per media user (CustomDataKey) and item (ItemId), whose Data is
 * the item JSON carrying a UserData object. A session names the schema its rows live in.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace PelleNor.Services;

public sealed partial class EmbyService
{
    private static readonly string PersonalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviRel", "emby-personal.sqlite");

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
}
