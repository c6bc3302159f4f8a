/*
 * The library order as LibraryOrderSync keeps it and the portal stores it: an entry per library id
 * with its visibility, the server copy with its revision, and the local state with the layout,
 * the entries still to upload (null once uploaded) and the edit generation.
 */
using PelleNor.Models;

namespace PelleNor.Services;

public sealed record LibraryOrderEntry(string Id, bool Visible);

/// <summary>
/// Revision 0 means the server holds no layout yet.
/// </summary>
public sealed record LibraryOrderRemote(long Revision, LibraryOrderEntry[] Entries);

public sealed record LibraryOrderState(LibraryLayout Layout, LibraryOrderEntry[]? Pending, long Generation);
