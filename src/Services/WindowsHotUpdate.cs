/*
 * Downloads and stages an incremental update for a release. ReadManifestAsync checks the release
 * and fetches the manifest at an exact size, verifies its hash, parses it, then checks it with
 * Validate. PrepareAsync hashes the installed files against the manifest, keeps only those that
 * differ, and decompresses each one into a fresh staging folder with size and hash checks. It then
 * writes plan.json there. SafeTarget confines every write to its root and refuses reparse points.
 * All downloads go through DownloadBoundedAsync, which enforces the expected byte count.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelleNor.Services;

/// <summary>
/// DownloadBytes is the sum of compressed DownloadSize over the changed files only, and
/// ChangedFiles is how many there were.
/// </summary>
public sealed record PreparedHotUpdate(string Directory, string Plan, long DownloadBytes, int ChangedFiles);

public sealed class WindowsHotUpdate : IDisposable
{
    /// <summary>
    /// Every manifest and payload URL must equal this prefix plus one exact suffix.
    /// </summary>
    private const string Origin = "https://updates.example/releases/windows/stable/";
    private readonly HttpClient _http;

    public WindowsHotUpdate(HttpMessageHandler? handler = null)
    {
        // With redirects off, a 3xx reply fails the OK check in DownloadBoundedAsync. A handler
        // supplied by the caller is used as given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Accepts only relative forward-slash paths whose segments use letters, digits, underscore,
    /// dot and hyphen, with no trailing dot and no reserved device name. For example "bin/app.dll"
    /// passes, while "bin//app.dll" (empty segment) and "nul.txt" both throw.
    /// </summary>
    public static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 || path.Contains('\\') || path.Contains(':') || path.StartsWith('/')
            || path.Split('/').Any(part => part is "" or "." or ".." || !Regex.IsMatch(part, "^[A-Za-z0-9_.\\-]+$") || part.EndsWith('.') || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("更新文件路径无效。");
    }

    private static void ValidateUrl(string url, string suffix)
    {
        // This is plain string equality, so a difference in case or an added query string is
        // rejected.
        if (url != Origin + suffix)
            throw new InvalidDataException("更新文件来源无效。");
    }

    public static void Validate(HotUpdateManifest manifest, WindowsRelease release)
    {
        if (manifest.SchemaVersion != 1 || manifest.BuildNumber != release.BuildNumber || manifest.VersionName != release.VersionName || manifest.Files is not { Length: > 0 and <= 600 })
            throw new InvalidDataException("增量版本信息不一致。");
        // Case-insensitive, so "A.dll" and "a.dll" count as a duplicate.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            ValidatePath(file.Path);
            // Size may be zero for an empty file, but DownloadSize must be positive. Sha256 must
            // be lowercase hex to match what Hash and FileHashAsync return.
            if (!paths.Add(file.Path) || file.Size is < 0 or > 512 * 1024 * 1024 || file.DownloadSize is <= 0 or > 512 * 1024 * 1024 || !Regex.IsMatch(file.Sha256 ?? "", "^[a-f0-9]{64}$"))
                throw new InvalidDataException("增量文件清单无效。");
            // Payload URLs are addressed by content, so the URL is fixed by the file's hash.
            ValidateUrl(file.Url, "files/" + file.Sha256 + ".gz");
            total += file.Size;
        }
        // The total uncompressed size is capped at 1 GiB, and both main program files must be
        // listed.
        if (total > 1024L * 1024 * 1024 || !paths.Contains("PelleNor.exe") || !paths.Contains("PelleNor.dll"))
            throw new InvalidDataException("增量程序文件缺失或超过限制。");
    }

    public async Task<HotUpdateManifest> ReadManifestAsync(WindowsRelease release, CancellationToken token)
    {
        WindowsUpdater.Validate(release);
        var reference = release.HotUpdate ?? throw new InvalidOperationException("该版本不支持增量更新。");
        ValidateUrl(reference.Url, "PelleNor-Update-" + release.BuildNumber + ".json");
        if (reference.Size is <= 0 or > 2097152 || !Regex.IsMatch(reference.Sha256 ?? "", "^[a-f0-9]{64}$"))
            throw new InvalidDataException("增量清单无效。");
        // The bytes are fetched at their exact declared size and hashed before any JSON parsing.
        var bytes = await DownloadBoundedAsync(reference.Url, reference.Size, token);
        if (Hash(bytes) != reference.Sha256)
            throw new InvalidDataException("增量清单校验失败。");
        var manifest = JsonSerializer.Deserialize<HotUpdateManifest>(bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("增量清单为空。");
        Validate(manifest, release);
        return manifest;
    }

    public async Task<PreparedHotUpdate> PrepareAsync(WindowsRelease release, string installRoot, string stagingRoot, IProgress<double>? progress, CancellationToken token)
    {
        var manifest = await ReadManifestAsync(release, token);
        var files = new List<HotUpdateFile>();
        foreach (var file in manifest.Files)
        {
            // A failed SafeTarget check on any installed path aborts the whole preparation.
            var target = SafeTarget(installRoot, file.Path);
            // The cheap length comparison runs first, so files whose length differs are never
            // hashed.
            var current = File.Exists(target) && new FileInfo(target).Length == file.Size && await FileHashAsync(target, token) == file.Sha256;
            if (!current) files.Add(file);
        }
        // Each call gets its own folder, so repeated preparations don't overwrite each other.
        var directory = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            long total = 0, done = 0;
            total = files.Sum(file => file.DownloadSize);
            foreach (var file in files)
            {
                var compressed = await DownloadBoundedAsync(file.Url, file.DownloadSize, token);
                var output = SafeTarget(Path.Combine(directory, "payload"), file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                await using var input = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
                await using (var target = File.Create(output))
                {
                    var buffer = new byte[65536];
                    long written = 0;
                    int read;
                    // The size check comes before each write, so no more than file.Size bytes ever
                    // reach the disk. Output that would grow past that throws at once.
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        written += read;
                        if (written > file.Size) throw new InvalidDataException("更新文件解压超出大小。");
                        await target.WriteAsync(buffer.AsMemory(0, read), token);
                    }
                    // Output that is too short is rejected here as well.
                    if (written != file.Size) throw new InvalidDataException("更新文件大小不一致。");
                }
                // The hash runs after the using block closes the file, so every written byte is
                // included.
                if (await FileHashAsync(output, token) != file.Sha256)
                    throw new InvalidDataException("更新文件校验失败。");
                done += compressed.Length;
                // For example, with changed files of 300 and 700 compressed bytes, the reports are
                // 30 and then 100.
                progress?.Report(total == 0 ? 100 : done * 100.0 / total);
            }
            var planFile = Path.Combine(directory, "plan.json");
            // Records the changed files, the full manifest list, this process's id and a random
            // nonce for the installer step. The health file is only named here and is not created.
            await File.WriteAllTextAsync(planFile, JsonSerializer.Serialize(new
            {
                installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot)), versionName = release.VersionName, buildNumber = release.BuildNumber,
                processId = Environment.ProcessId, files, allFiles = manifest.Files,
                healthFile = Path.Combine(directory, "healthy"), nonce = Guid.NewGuid().ToString("N")
            }), token);
            return new PreparedHotUpdate(directory, planFile, total, files.Count);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial staging folder before the
            // exception is rethrown.
            Directory.Delete(directory, true);
            throw;
        }
    }

    public static string SafeTarget(string root, string relative)
    {
        ValidatePath(relative);
        var full = Path.GetFullPath(root);
        var target = Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar));
        // Walks up from the target's parent while the path still has the root as a prefix, and
        // rejects any existing directory that is a reparse point.
        for (var parent = Path.GetDirectoryName(target); parent != null && parent.StartsWith(full, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
            if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("更新目录不能是链接。");
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("更新目标不能是链接。");
        return target;
    }

    private async Task<byte[]> DownloadBoundedAsync(string url, long size, CancellationToken token)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        // A Content-Length, when present, must match exactly. When it is absent, the loop below
        // enforces the size.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is long length && length != size)
            throw new InvalidDataException("更新下载响应异常。");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();
        var buffer = new byte[65536];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            // The check comes before the write, so the buffer never grows past size.
            if (memory.Length + read > size) throw new InvalidDataException("更新下载超过大小限制。");
            memory.Write(buffer, 0, read);
        }
        // A body that ends early is rejected.
        if (memory.Length != size) throw new InvalidDataException("更新下载不完整。");
        return memory.ToArray();
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static async Task<string> FileHashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
    }
    public void Dispose() => _http.Dispose();
}
