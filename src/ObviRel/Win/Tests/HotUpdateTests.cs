/*
 * Checks the Windows update path against a fake update server (an HttpMessageHandler that serves
 * bytes by URL and answers 404 otherwise). WindowsHotUpdate.PrepareAsync stages only the installed
 * files whose bytes differ from the manifest and writes plan.json; a manifest whose hash does not
 * match its reference, a manifest that fails Validate, and a payload that decompresses to the wrong
 * size or bytes are all rejected, the last one leaving no staging folder behind. WindowsUpdater
 * rejects a malformed release, compares version before build, reads its manifest over HTTP and
 * refuses a declared body over 64 KiB.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own _root folder and its own
/// _served map, and Dispose removes that test's folder afterwards.
/// </summary>
public sealed class HotUpdateTests : IDisposable
{
    /// <summary>
    /// Every served URL and every release URL in these tests starts with this prefix. The "origin",
    /// "host", "port" and "user" cases alter URLs built from it.
    /// </summary>
    private const string Origin = "https://updates.example/releases/windows/stable/";
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so parallel test instances never share a
    /// temp folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hotupdate-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Entry, Publish and the tests fill this URL-to-bytes map, and FakeServer answers from it.
    /// Keys must be absolute URIs exactly as requested.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = new();

    [Fact]
    public async Task PrepareStagesOnlyTheChangedFile()
    {
        var exe = Entry("PelleNor.exe", "exe v2, unchanged"u8.ToArray());
        var dll = Entry("PelleNor.dll", "dll v2"u8.ToArray());
        var release = Publish(exe, dll);
        var install = Folder("install");
        File.WriteAllText(Path.Combine(install, "PelleNor.exe"), "exe v2, unchanged");
        File.WriteAllText(Path.Combine(install, "PelleNor.dll"), "dll v1"); // same length, other bytes

        using var updater = new WindowsHotUpdate(new FakeServer(_served));
        // The staging folder is created under _root; the fourth argument is passed as null and the
        // cancellation token as default.
        var prepared = await updater.PrepareAsync(release, install, Folder("staging"), null, default);

        Assert.Equal(1, prepared.ChangedFiles);
        // DownloadSize is the gzip length Entry recorded for the dll alone, so the exe's payload
        // must not be counted.
        Assert.Equal(dll.DownloadSize, prepared.DownloadBytes);
        Assert.Equal("dll v2", File.ReadAllText(Path.Combine(prepared.Directory, "payload", "PelleNor.dll")));
        Assert.False(File.Exists(Path.Combine(prepared.Directory, "payload", "PelleNor.exe")));
        Assert.Equal(Path.Combine(prepared.Directory, "plan.json"), prepared.Plan);
        using var plan = JsonDocument.Parse(File.ReadAllText(prepared.Plan));
        // Assert.Single requires exactly one element in the plan's "files" array; that element
        // must name the dll.
        Assert.Equal("PelleNor.dll", Assert.Single(plan.RootElement.GetProperty("files").EnumerateArray()).GetProperty("Path").GetString());
    }

    [Fact]
    public async Task ManifestWithWrongHashIsRejected()
    {
        var release = Publish(Entry("PelleNor.exe", "exe"u8.ToArray()), Entry("PelleNor.dll", "dll"u8.ToArray()));
        // The copy keeps the real manifest URL and size and changes only the expected hash. The
        // `!` holds because Publish always sets HotUpdate.
        var forged = release with { HotUpdate = release.HotUpdate! with { Sha256 = Sha("something else"u8.ToArray()) } };

        using var updater = new WindowsHotUpdate(new FakeServer(_served));
        // Reading the untouched release first shows the served manifest is reachable, so the throw
        // below comes from the hash alone.
        await updater.ReadManifestAsync(release, default);
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ReadManifestAsync(forged, default));
    }

    [Theory]
    [InlineData("origin")]
    [InlineData("duplicate")]
    [InlineData("no exe")]
    [InlineData("nul.txt")]
    [InlineData("a//b")]
    [InlineData("../PelleNor.exe")]
    public void ManifestValidationRejects(string fault)
    {
        var exe = Entry("PelleNor.exe", "exe"u8.ToArray());
        var dll = Entry("PelleNor.dll", "dll"u8.ToArray());
        // Each case changes one thing. "origin" moves the dll's URL from /stable/ to /beta/,
        // "duplicate" adds a path that differs only in case, and "no exe" drops the exe. The
        // remaining inline values become the Path of a third entry that reuses the dll's URL and
        // hash.
        HotUpdateFile[] files = fault switch
        {
            "origin" => [exe, dll with { Url = dll.Url.Replace("/stable/", "/beta/") }],
            "duplicate" => [exe, dll, dll with { Path = "pellenor.DLL" }],
            "no exe" => [dll],
            _ => [exe, dll, dll with { Path = fault }],
        };

        // This control call with the same two clean entries must pass, so the throw below is
        // caused by the injected fault.
        WindowsHotUpdate.Validate(Manifest(exe, dll), Release());
        Assert.Throws<InvalidDataException>(() => WindowsHotUpdate.Validate(Manifest(files), Release()));
    }

    [Theory]
    [InlineData("dll v2 and more")] // decompresses past the declared size
    [InlineData("dll")] // decompresses short of it
    [InlineData("dll XX")] // right size, wrong bytes
    public async Task BadPayloadIsRejectedAndStagingRemoved(string served)
    {
        // The manifest declares "dll v2" (6 bytes plus its hash), but the server sends the gzip of
        // the test string. That string is 15 bytes for "dll v2 and more", 3 bytes for "dll", and 6
        // bytes with a different hash for "dll XX".
        var release = Publish(Entry("PelleNor.exe", "exe"u8.ToArray()), Entry("PelleNor.dll", "dll v2"u8.ToArray(), Encoding.UTF8.GetBytes(served)));
        var install = Folder("install");
        // Only the exe is installed, with matching bytes; the dll is absent, so its bad payload is
        // the one the test expects PrepareAsync to fetch.
        File.WriteAllText(Path.Combine(install, "PelleNor.exe"), "exe");
        var staging = Folder("staging");

        using var updater = new WindowsHotUpdate(new FakeServer(_served));
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.PrepareAsync(release, install, staging, null, default));
        // The staging folder itself stays, but the test requires that nothing PrepareAsync created
        // inside it remains.
        Assert.Empty(Directory.EnumerateFileSystemEntries(staging));
    }

    [Theory]
    [InlineData("platform")]
    [InlineData("architecture")]
    [InlineData("version")]
    [InlineData("build")]
    [InlineData("size")]
    [InlineData("sha")]
    [InlineData("file name")]
    [InlineData("scheme")]
    [InlineData("host")]
    [InlineData("port")]
    [InlineData("user")]
    [InlineData("query")]
    [InlineData("url file")]
    public void UpdaterRejectsBadRelease(string fault)
    {
        var good = Release();
        var a = good.Artifact;
        // Each case changes one field of the good release. For example, "size" is 512 MiB + 1 =
        // 536,870,913 bytes, "sha" is 64 non-hex 'g' characters, "host" only appends ".net", and
        // the default case points the URL at a 1.4.1 file while FileName still names 1.4.2.
        var bad = fault switch
        {
            "platform" => good with { Platform = "linux" },
            "architecture" => good with { Architecture = "arm64" },
            "version" => good with { VersionName = "1.4" },
            "build" => good with { BuildNumber = 0 },
            "size" => good with { Artifact = a with { Size = 512L * 1024 * 1024 + 1 } },
            "sha" => good with { Artifact = a with { Sha256 = new string('g', 64) } },
            "file name" => good with { Artifact = a with { FileName = "PelleNor-Setup-1.4.2-x64.msi", Url = Origin + "PelleNor-Setup-1.4.2-x64.msi" } },
            "scheme" => good with { Artifact = a with { Url = a.Url.Replace("https://", "http://") } },
            "host" => good with { Artifact = a with { Url = a.Url.Replace("updates.example", "updates.example.net") } },
            "port" => good with { Artifact = a with { Url = a.Url.Replace("updates.example", "updates.example:8443") } },
            "user" => good with { Artifact = a with { Url = a.Url.Replace("updates.example", "me@updates.example") } },
            "query" => good with { Artifact = a with { Url = a.Url + "?x=1" } },
            _ => good with { Artifact = a with { Url = Origin + "PelleNor-Setup-1.4.1-x64.exe" } },
        };

        // This control call must pass for the unmodified release, so each throw below comes from
        // the single field that changed.
        WindowsUpdater.Validate(good);
        Assert.Throws<InvalidOperationException>(() => WindowsUpdater.Validate(bad));
    }

    /// <summary>
    /// The columns are the candidate's version and build, the installed version and build, and
    /// whether the candidate counts as newer.
    /// </summary>
    [Theory]
    [InlineData("1.4.2-preview.1", 20, "1.4.2", 18, true)] // same core, higher build
    [InlineData("1.4.2", 18, "1.4.2", 18, false)] // same release
    [InlineData("1.4.3", 1, "1.4.2", 99, true)] // higher version wins over a lower build
    [InlineData("1.4.1", 99, "1.4.2", 1, false)] // lower version loses despite a higher build
    [InlineData("1.10.0", 1, "1.9.0", 1, true)] // numeric, not string, comparison
    public void IsNewerComparesVersionThenBuild(string version, int build, string current, int currentBuild, bool newer)
        => Assert.Equal(newer, WindowsUpdater.IsNewer(Release() with { VersionName = version, BuildNumber = build }, current, currentBuild));

    [Fact]
    public async Task CheckReadsTheReleaseManifest()
    {
        // Nothing is served at the hot-update URL. The test checks only that CheckAsync carries
        // the reference over from the parsed release.
        _served[WindowsUpdater.ManifestUrl] = JsonSerializer.SerializeToUtf8Bytes(Release(new HotUpdateReference(Origin + "PelleNor-Update-20.json", 10, new string('b', 64))));

        using var updater = new WindowsUpdater(new FakeServer(_served));
        var release = await updater.CheckAsync();

        Assert.Equal(("1.4.2", 20), (release.VersionName, release.BuildNumber));
        Assert.Equal(Origin + "PelleNor-Setup-1.4.2-x64.exe", release.Artifact.Url);
        Assert.Equal(Origin + "PelleNor-Update-20.json", release.HotUpdate?.Url);
    }

    [Fact]
    public async Task CheckRejectsOversizedContentLength()
    {
        _served[WindowsUpdater.ManifestUrl] = JsonSerializer.SerializeToUtf8Bytes(Release());

        // The header claims 65,537 bytes, one over 64 KiB, while the real body is far smaller. The
        // rejection therefore rests on the declared Content-Length.
        using var updater = new WindowsUpdater(new FakeServer(_served, declaredLength: 64 * 1024 + 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync());
    }

    public void Dispose()
    {
        // Tests that never call Folder never create _root, hence the existence check; the
        // recursive delete removes every subfolder.
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// CreateDirectory also creates _root when it is missing, does nothing for an existing folder,
    /// and returns the full path.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// This is lowercase hex of SHA-256, always 64 characters, the same form as the placeholder
    /// hashes in Release.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static byte[] Gzip(byte[] bytes)
    {
        using var memory = new MemoryStream();
        // The inner using disposes the GZipStream before ToArray, so the gzip trailer is written.
        // MemoryStream.ToArray still works after the stream is closed.
        using (var gzip = new GZipStream(memory, CompressionLevel.Optimal)) gzip.Write(bytes);
        return memory.ToArray();
    }

    /// <summary>
    /// This is the baseline release: windows/x64, version 1.4.2, build 20, and a 1024-byte
    /// installer under Origin. There is no hot update unless one is passed in.
    /// </summary>
    private static WindowsRelease Release(HotUpdateReference? hot = null)
        => new("windows", "x64", "1.4.2", 20, ["Notes"],
            new WindowsReleaseArtifact("PelleNor-Setup-1.4.2-x64.exe", 1024, new string('a', 64), Origin + "PelleNor-Setup-1.4.2-x64.exe"), hot);

    /// <summary>
    /// The manifest's build 20 and version "1.4.2" match Release(), so a manifest built here fits
    /// the release it is validated against.
    /// </summary>
    private static HotUpdateManifest Manifest(params HotUpdateFile[] files) => new(1, 20, "1.4.2", files);

    /// <summary>Describes an installed file and serves its gzip payload (of other bytes, if given).</summary>
    private HotUpdateFile Entry(string path, byte[] content, byte[]? payload = null)
    {
        // Size and hash describe `content`, but the served gzip is built from `payload` when one
        // is given. Because the URL is keyed by the content hash, entries with the same content
        // share one URL, and the later entry's payload wins.
        var gzip = Gzip(payload ?? content);
        var url = Origin + "files/" + Sha(content) + ".gz";
        _served[url] = gzip;
        return new HotUpdateFile(path, content.Length, gzip.Length, Sha(content), url);
    }

    /// <summary>Serves the manifest of these files and returns a release that references it.</summary>
    private WindowsRelease Publish(params HotUpdateFile[] files)
    {
        // The manifest URL is fixed, so a second Publish in the same test would replace the first.
        // The size and hash are computed over the exact bytes served.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Manifest(files));
        var url = Origin + "PelleNor-Update-20.json";
        _served[url] = bytes;
        return Release(new HotUpdateReference(url, bytes.Length, Sha(bytes)));
    }

    /// <summary>
    /// The handler holds the test's own dictionary rather than a copy, so it serves whatever is in
    /// the map when a request arrives.
    /// </summary>
    private sealed class FakeServer(Dictionary<string, byte[]> files, long? declaredLength = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Lookup is an exact match on AbsoluteUri, so an added query, a changed host or a
            // changed path falls through to 404.
            if (!files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var content = new ByteArrayContent(body);
            // This overrides the Content-Length that ByteArrayContent would otherwise take from
            // the array's length.
            if (declaredLength is { } length) content.Headers.ContentLength = length;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }
}
