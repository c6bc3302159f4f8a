/*
 * Fetches a small JSON release manifest and rejects any entry that is not a well-formed Windows
 * x64 installer served from the expected HTTPS folder. It then compares the entry's version and
 * build with the running ones, and streams the installer to disk while checking its size and
 * SHA-256. CheckAsync and DownloadAsync both call Validate, so a release passed straight to
 * DownloadAsync is still checked. One HttpClient serves every call until the updater is disposed,
 * and a download replaces the destination only after every check passes.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelleNor.Services;

public sealed record WindowsReleaseArtifact(string FileName, long Size, string Sha256, string Url);
public sealed record WindowsRelease(
    string Platform,
    string Architecture,
    string VersionName,
    int BuildNumber,
    string[] ReleaseNotes,
    WindowsReleaseArtifact Artifact,
    HotUpdateReference? HotUpdate = null);
public sealed class WindowsUpdater : IDisposable
{
    public const string ManifestUrl = "https://updates.example/releases/windows/stable/latest.json";
    readonly HttpClient _http;
    public WindowsUpdater(HttpMessageHandler? handler = null)
    {
        // Automatic redirects are off for the default handler, so a 3xx answer fails
        // EnsureSuccessStatusCode. The client has no timeout of its own because each call sets its
        // own deadline through a linked token.
        _http = new((handler ?? new HttpClientHandler { AllowAutoRedirect = false })) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PelleNor-Updater/1.0");
    }
    /// <summary>
    /// Every condition must hold, and any failure throws the same error. The size limit is 512 MiB.
    /// The URL path must be the stable folder plus FileName, so the link and the file name cannot
    /// differ. For example, "1.4.2-preview.3" passes the version check and "1.4" fails it.
    /// </summary>
    public static void Validate(WindowsRelease release)
    {
        var artifact = release.Artifact ?? throw new InvalidOperationException("版本清单缺少安装包。");
        if (release.Platform != "windows" || release.Architecture != "x64" || release.BuildNumber <= 0 ||
            !Regex.IsMatch(release.VersionName ?? "", @"^\d+\.\d+\.\d+(?:-preview\.\d+)?$") || artifact.Size <= 0 || artifact.Size > 512L * 1024 * 1024 ||
            !Regex.IsMatch(artifact.FileName ?? "", @"^PelleNor-Setup-[A-Za-z0-9.\-]+-x64\.exe$") ||
            !Regex.IsMatch(artifact.Sha256 ?? "", @"^[a-fA-F0-9]{64}$") ||
            !Uri.TryCreate(artifact.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            uri.Host != "updates.example" || uri.Port != 443 || uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/releases/windows/stable/" + artifact.FileName)
            throw new InvalidOperationException("公网版本清单不符合 Windows x64 安装包要求。");
    }
    /// <summary>
    /// Only the text before the first '-' is compared, so a preview suffix is ignored, and an
    /// unparsable version counts as 0.0.0. For example, manifest 1.4.2-preview.1 build 20 against a
    /// running 1.4.2 build 18 gives equal cores, and the higher build makes it newer.
    /// </summary>
    public static bool IsNewer(WindowsRelease release, string currentVersion, int currentBuild)
    {
        static Version Core(string value)
            => Version.TryParse(value.Split('-')[0], out var v) ? v : new Version(0, 0, 0);
        var comparison = Core(release.VersionName).CompareTo(Core(currentVersion));
        return comparison > 0 || comparison == 0 && release.BuildNumber > currentBuild;
    }
    public async Task<WindowsRelease> CheckAsync(CancellationToken token = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // EnsureSuccessStatusCode accepts any 2xx, and this narrows it to 200. A declared length
        // over 64 KiB is rejected before any reading, while a missing Content-Length passes here
        // and is limited by the read loop.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > 64 * 1024)
            throw new InvalidOperationException("版本服务器响应异常。");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The loop enforces the 64 KiB cap even when the header is absent or understates the
            // body.
            if (memory.Length + read > 64 * 1024) throw new InvalidOperationException("版本清单超过大小限制。");
            await memory.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
        }
        // A body consisting of the JSON literal null deserializes to null and is rejected here.
        var release = JsonSerializer.Deserialize<WindowsRelease>(memory.ToArray(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("版本清单为空。");
        Validate(release); return release;
    }
    public async Task DownloadAsync(WindowsRelease release, string destination, IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        Validate(release);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(30));
        // A fresh GUID per call keeps concurrent or leftover downloads apart, and
        // FileMode.CreateNew fails rather than reuse an existing file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var response = await _http.GetAsync(release.Artifact.Url, HttpCompletionOption.ResponseHeadersRead,
                deadline.Token);
            response.EnsureSuccessStatusCode();
            // Content-Length is optional, but when it is present it must equal the manifest size.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength is { } length && length != release.Artifact.Size)
                throw new InvalidOperationException("安装包大小与版本清单不一致。");
            await using var source = await response.Content.ReadAsStreamAsync(deadline.Token);
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    received += read;
                    // Stops as soon as the body exceeds the manifest size, before the extra bytes
                    // are hashed or written.
                    if (received > release.Artifact.Size) throw new InvalidOperationException("安装包超过清单大小。");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                    // Reports a percentage: for example, 52,428,800 of 104,857,600 bytes gives
                    // 50.0.
                    progress?.Report(received * 100.0 / release.Artifact.Size);
                }
                // A short body also fails here. Convert.ToHexString returns uppercase, so the
                // manifest hash is compared ignoring case.
                if (received != release.Artifact.Size || !Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(release.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("安装包 SHA-256 或大小校验失败。");
                await target.FlushAsync(deadline.Token);
            }
            // Runs after the file stream is closed and overwrites any existing destination.
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public void Dispose() => _http.Dispose();
}
