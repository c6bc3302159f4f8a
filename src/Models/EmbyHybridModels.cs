/*
 * Immutable records for a cached combined library view's scope and contents, a signed-in session
 * and a library entry.
 */
using System.Linq;
using System.Text.Json;

namespace PelleNor.Models;

public sealed record EmbyHybridScope(string ServerKey, string[] RootIds, bool Unrestricted)
{
    /// <summary>
    /// True only when unrestricted, on the same server, and both root lists hold the same IDs in
    /// any order with duplicates counted: ["b","a"] matches ["a","b"] but not ["a"].
    /// </summary>
    public bool Permits(string server, string[] roots)
        => Unrestricted && ServerKey == server && RootIds.Order().SequenceEqual(roots.Order());
}
public sealed record EmbyHybridSnapshot(JsonElement Data, string Version, string ServerKey, string[] RootIds, EmbyLibrary[] Libraries, EmbyItem[] Items, double UpdatedAt);
public sealed record EmbySession(string ServerUrl, string AccessToken, string UserId, string UserName, string DeviceId, string? PrimaryServerUrl = null)
{
    public string SourceAccountId { get; init; } = "obvirel"; public string SourceLabel { get; init; } = "";
    /// <summary>
    /// External when an outside player opens the files the server's items point to, so details ask
    /// the site for symlink targets instead of server streams.
    /// </summary>
    public PlaybackSource Playback { get; init; } = PlaybackSource.Server;
    /// <summary>
    /// The SQLite schema of EmbyService.Connection() that holds this session's UserData rows.
    /// </summary>
    public string Schema { get; init; } = "main";
}
public enum PlaybackSource { Server, External }
public sealed record EmbyLibrary(string Id, string Name, string CollectionType);
