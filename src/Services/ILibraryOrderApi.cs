/*
 * Fetches and saves library ordering remotely; saves carry a revision number.
 */
namespace PelleNor.Services;

public interface ILibraryOrderApi
{
    Task<LibraryOrderRemote> GetLibraryOrderAsync(CancellationToken token);
    Task SaveLibraryOrderAsync(long revision, LibraryOrderEntry[] entries, CancellationToken token);
}
