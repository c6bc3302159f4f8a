/*
 * Reads, saves or clears a single stored session string.
 */
namespace PelleNor.Services;

public interface ISessionStore
{
    string Read();
    void Save(string value);
    void Clear();
}
