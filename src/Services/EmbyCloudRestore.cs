/*
 * Fetches a cloud config, saves its routes, then connects. Eligibility is checked again after the
 * fetch and after the save, and the method returns true only if connect was reached.
 */
using Models = PelleNor.Models;

namespace PelleNor.Services;

public static class EmbyCloudRestore
{
    public static async Task<bool> RunAsync(Func<bool> eligible, Func<CancellationToken, Task<Models.EmbyCloudConfig?>> fetch,
        Action<Models.EmbyCloudConfig> saveRoutes, Func<Models.EmbyCloudConfig, CancellationToken, Task> connect,
        CancellationToken token = default)
    {
        if (!eligible()) return false;
        var cfg = await fetch(token);
        token.ThrowIfCancellationRequested();
        if (!eligible() || cfg == null) return false;
        saveRoutes(cfg);
        token.ThrowIfCancellationRequested();
        if (!eligible()) return false;
        await connect(cfg, token);
        return true;
    }
}
