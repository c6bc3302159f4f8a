/*
 * The incremental-update documents that WindowsUpdater and WindowsHotUpdate read: the reference a
 * release carries to its manifest, the manifest, and one file of it. WindowsHotUpdate.Validate
 * checks every field before anything is downloaded or written.
 */
namespace PelleNor.Services;

/// <summary>
/// Where a release's manifest lies, with its exact byte size and lowercase SHA-256.
/// </summary>
public sealed record HotUpdateReference(string Url, long Size, string Sha256);

public sealed record HotUpdateManifest(int SchemaVersion, int BuildNumber, string VersionName, HotUpdateFile[] Files);

/// <summary>
/// Path is relative to the install root with forward slashes; Size and Sha256 describe the
/// installed file, DownloadSize the gzip payload at Url.
/// </summary>
public sealed record HotUpdateFile(string Path, long Size, long DownloadSize, string Sha256, string Url);
