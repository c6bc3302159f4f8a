/*
 * Reads and saves typed values by string key, reads taking a fallback.
 */
namespace PelleNor.Services;

public interface IRedPacketRequestStore
{
    T Read<T>(string key, T fallback);
    void Save<T>(string key, T value);
}
