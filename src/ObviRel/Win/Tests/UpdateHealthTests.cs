/*
 * The hot update's health launch and the avatar state. A plan that WindowsHotUpdate.PrepareAsync
 * stages under HotUpdateLauncher.UpdatesRoot for this install is acknowledged by the updated build:
 * Acknowledge writes the plan's nonce into the health file the applier waits for. A plan outside
 * the updates folder, under another name, for another build, install or health file is left
 * unanswered, so the applier rolls back. An avatar reply without a positive account is no state.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class UpdateHealthTests : IDisposable
{
    const string Origin = "https://updates.example/releases/windows/stable/";
    readonly List<string> _folders = [];

    /// <summary>The build Acknowledge expects: the file version's revision plus one, as ProfileView counts it.</summary>
    static int NextBuild => int.Parse(typeof(HotUpdateLauncher).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version.Split('.')[3]) + 1;

    [Fact]
    public async Task StagedPlanIsAcknowledgedByTheUpdatedBuild()
    {
        var served = new Dictionary<string, byte[]>();
        HotUpdateFile Entry(string path)
        {
            var content = Encoding.UTF8.GetBytes(path + " v2");
            var sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            using var memory = new MemoryStream();
            using (var gzip = new GZipStream(memory, CompressionLevel.Fastest)) gzip.Write(content);
            served[Origin + "files/" + sha + ".gz"] = memory.ToArray();
            return new(path, content.Length, memory.ToArray().Length, sha, Origin + "files/" + sha + ".gz");
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new HotUpdateManifest(1, NextBuild, "1.4.2", [Entry("PelleNor.exe"), Entry("PelleNor.dll")]));
        served[Origin + "PelleNor-Update-" + NextBuild + ".json"] = manifest;
        var release = new WindowsRelease("windows", "x64", "1.4.2", NextBuild, [],
            new("PelleNor-Setup-1.4.2-x64.exe", 1024, new string('a', 64), Origin + "PelleNor-Setup-1.4.2-x64.exe"),
            new(Origin + "PelleNor-Update-" + NextBuild + ".json", manifest.Length, Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant()));

        using var updater = new WindowsHotUpdate(new Server(served));
        var prepared = await updater.PrepareAsync(release, AppContext.BaseDirectory, HotUpdateLauncher.UpdatesRoot, null, default);
        _folders.Add(prepared.Directory);
        HotUpdateLauncher.Acknowledge(prepared.Plan);

        using var plan = JsonDocument.Parse(File.ReadAllText(prepared.Plan));
        Assert.Equal(plan.RootElement.GetProperty("nonce").GetString(), File.ReadAllText(Path.Combine(prepared.Directory, "healthy")));
    }

    [Theory]
    [InlineData("outside")] // not under UpdatesRoot
    [InlineData("sibling")] // a folder whose name only starts like UpdatesRoot
    [InlineData("name")]
    [InlineData("build")]
    [InlineData("health")] // the health file is not the one beside the plan
    [InlineData("install")]
    public void PlanThatDoesNotCheckOutIsLeftUnanswered(string fault)
    {
        var name = "health-test-" + Guid.NewGuid().ToString("N");
        var folder = Directory.CreateDirectory(fault switch
        {
            "outside" => Path.Combine(Path.GetTempPath(), name),
            "sibling" => HotUpdateLauncher.UpdatesRoot + "-" + name,
            _ => Path.Combine(HotUpdateLauncher.UpdatesRoot, name),
        }).FullName;
        _folders.Add(folder);
        var plan = Path.Combine(folder, fault == "name" ? "other.json" : "plan.json");
        var health = Path.Combine(folder, fault == "health" ? "elsewhere" : "healthy");
        File.WriteAllText(plan, JsonSerializer.Serialize(new
        {
            installRoot = fault == "install" ? folder : AppContext.BaseDirectory,
            buildNumber = fault == "build" ? NextBuild + 1 : NextBuild,
            healthFile = health, nonce = "n-1",
        }));

        HotUpdateLauncher.Acknowledge(plan);

        Assert.False(File.Exists(health));
        Assert.False(File.Exists(Path.Combine(folder, "healthy")));
    }

    [Theory]
    [InlineData("{}")]
    [InlineData("{\"avatar\":null}")]
    [InlineData("{\"avatar\":{\"accountId\":0,\"revision\":3,\"source\":\"system\",\"avatarId\":\"bot-1\"}}")]
    public async Task AvatarReplyWithoutAnAccountIsNoState(string reply)
    {
        var answer = new Dictionary<string, byte[]> { ["https://portal.example/api/portal/avatar"] = Encoding.UTF8.GetBytes(reply) };
        using var client = new PortalClient(new MemorySessionStore("session-1"), new Uri("https://portal.example"), new Server(answer));
        Assert.Null(await client.GetAvatarStateAsync());
    }

    public void Dispose()
    {
        foreach (var folder in _folders) if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>Answers the stored bytes by address, and 404 for anything else.</summary>
    sealed class Server(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
