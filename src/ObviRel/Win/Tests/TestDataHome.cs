/*
 * Points the files the code under test keeps under the per-user data folder at a temporary folder
 * before any test runs: the player settings, the local preferences and the personal Emby store
 * directly, and everything else under LocalApplicationData through XDG_DATA_HOME, which that folder
 * follows on Linux. No test touches the user's own folders; the folder goes when the run ends.
 */
using System.IO;
using System.Runtime.CompilerServices;
using PelleNor.Models;
using PelleNor.Services;

namespace ObviRel.Win.Tests;

static class TestDataHome
{
    [ModuleInitializer]
    internal static void Use()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pellenor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        PlayerPreferences.FilePath = Path.Combine(folder, "PelleNor", "player.json");
        LocalPreferences.PathName = Path.Combine(folder, "PelleNor", "preferences.json");
        EmbyService.PersonalPath = Path.Combine(folder, "ObviRel", "emby-personal.sqlite");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
    }
}
