/*
 * Positional records describe a synced catalogue directory: works and chunks linked through id
 * arrays, a manifest grouping both, raw records with aliases, and a public detail.
 */
namespace PelleNor.Models;

public sealed record EmbyDirectoryWork(string Id, string Digest, string[] ItemIds, int Bytes);

public sealed record EmbyDirectoryChunk(string Id, string Sha256, int Bytes, int RawBytes, string[] WorkIds);

public sealed record EmbyDirectoryManifest(string ServerKey, string Version, string Revision, EmbyDirectoryWork[] Works, EmbyDirectoryChunk[] Chunks, long ResourceCount);

public sealed record EmbyDirectoryRecord(string Id, string Digest, byte[] Body, string[] Aliases);

/// <summary>
/// Stale defaults to false, so a detail built without it counts as current.
/// </summary>
public sealed record EmbyPublicDetail(EmbyCatalog Catalog, string Work, string ContentVersion, bool Stale = false)
{
    /// <summary>
    /// The form EmbyHybridCatalog builds: a detail read for the current summary version, or not.
    /// </summary>
    public EmbyPublicDetail(EmbyCatalog catalog, bool current) : this(catalog, "", "", !current) { }
}
