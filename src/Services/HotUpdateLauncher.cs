/*
 * Coordinates self-updates. A named mutex tied to the install path shows whether an updater holds
 * this install. Launch copies the updater script into the staged update folder and starts
 * PowerShell on its plan. Acknowledge, run later, writes the plan's nonce into its health file,
 * but only when the plan path, build number, health path and install root all check out.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelleNor.Services;

public static class HotUpdateLauncher
{
    public static string UpdatesRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "Updates");

    public static bool IsApplyingUpdate()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The path is made full, stripped of its trailing separator and upper-cased, so different
        // spellings of one install map to the same mutex name.
        string installedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)).ToUpperInvariant();
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installedRoot)));
        try
        {
            using var update = Mutex.OpenExisting(@"Local\PelleNorUpdate-" + key);
            bool ownsLock = false;
            try
            {
                // A zero timeout never blocks. Getting the mutex means no updater holds it, so the
                // answer is false and the mutex is released in finally.
                ownsLock = update.WaitOne(0);
                return !ownsLock;
            }
            catch (AbandonedMutexException)
            {
                ownsLock = true; // The mutex is abandoned only when its updater is gone.
                return false;
            }
            finally
            {
                if (ownsLock) update.ReleaseMutex();
            }
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
    }

    public static void Launch(PreparedHotUpdate update)
    {
        string executor = Path.Combine(update.Directory, "Apply-Update.ps1");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Update", "Apply-Update.ps1"), executor, true);
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = update.Directory
        };
        // Each argument is a separate list entry, so paths containing spaces need no manual
        // quoting.
        foreach (string argument in (ReadOnlySpan<string>)["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", executor, "-Plan", update.Plan])
            start.ArgumentList.Add(argument);
        // The process is not awaited; only a failure to start throws.
        if (Process.Start(start) is not { } process)
            throw new InvalidOperationException("无法启动更新器。");
    }

    public static void Acknowledge(string plan)
    {
        string fullPlan = Path.GetFullPath(plan);
        // The plan must be a file named plan.json somewhere under UpdatesRoot; anything else
        // returns silently.
        if (!fullPlan.StartsWith(Path.GetFullPath(UpdatesRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(fullPlan) != "plan.json")
            return;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(fullPlan));
        int build = int.Parse(typeof(HotUpdateLauncher).Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false).Cast<AssemblyFileVersionAttribute>().Single().Version.Split('.')[3]) + 1;
        if (document.RootElement.GetProperty("buildNumber").GetInt32() != build) return;
        string? healthy = document.RootElement.GetProperty("healthFile").GetString();
        // The health file must be the file named "healthy" beside the plan.
        if (Path.GetFullPath(healthy!) != Path.Combine(Path.GetDirectoryName(fullPlan)!, "healthy")) return;
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(document.RootElement.GetProperty("installRoot").GetString()!)), Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase))
            return;
        // The nonce is written only after every check above has passed.
        File.WriteAllText(healthy!, document.RootElement.GetProperty("nonce").GetString());
    }
}
