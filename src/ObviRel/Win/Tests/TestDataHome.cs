/*
 * Points the per-user data folder (LocalApplicationData, which follows XDG_DATA_HOME on Linux)
 * at a temporary folder before any test runs, so the settings files and local stores the code
 * under test writes there never touch the user's own folders; the folder goes when the run ends.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace ObviRel.Win.Tests;

static class TestDataHome
{
    [ModuleInitializer]
    internal static void Use()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pellenor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
    }
}
