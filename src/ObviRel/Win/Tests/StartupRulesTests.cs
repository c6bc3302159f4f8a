/*
 * Checks two rules of the program's start: the diagnostics queue uploads through the portal only
 * the signed-in member's own reports, drops those the portal accepted, and after a failed upload
 * keeps them and waits before trying again, across a restart; and the window-close preference
 * keeps the choice made and announces only a real change.
 */
using System.Net;
using System.Text;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class StartupRulesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own random folder under the temp path. Dispose deletes it, so
    /// queue files never carry over from one test to another.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "diagnostics-" + Guid.NewGuid().ToString("N"), "pending.json");
    /// <summary>
    /// This is the clock the queue reads. The tests move it forward to pass the retry wait.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    sealed class Portal(HttpStatusCode status) : HttpMessageHandler
    {
        public List<string> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Every request sent here carries a body, which is why Content is read without a null
            // check.
            var body = await request.Content!.ReadAsStringAsync(token);
            Bodies.Add(body);
            // Accepts every report id it was sent.
            var ids = System.Text.RegularExpressions.Regex.Matches(body, "\"id\":\"([0-9a-f-]{36})\"").Select(m => "\"" + m.Groups[1].Value.ToUpperInvariant() + "\"");
            return new HttpResponseMessage(status) { Content = new StringContent("{\"accepted\":[" + string.Join(",", ids) + "]}", Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Each call builds a new queue over the same file, so a later queue sees what an earlier one
    /// saved, as after a restart.
    /// </summary>
    DiagnosticQueue Queue() => new(_path, () => _now);

    [Fact]
    public async Task OnlyTheMembersOwnReportsAreUploadedAndAcceptedOnesLeave()
    {
        var queue = Queue();
        var mine = ClientDiagnostics.OwnerKey(42);
        queue.Enqueue(mine, ClientDiagnostics.Create("portal", new HttpRequestException("down", null, HttpStatusCode.BadGateway)));
        queue.Enqueue(ClientDiagnostics.OwnerKey(7), ClientDiagnostics.Create("emby", new TimeoutException()));
        var portal = new Portal(HttpStatusCode.OK);
        using var client = new PortalClient(new MemorySessionStore("s"), new Uri("https://portal.example"), portal);

        // Only reports queued under owner key 42 are flushed.
        await queue.FlushAsync(mine, reports => client.UploadDiagnosticsAsync(reports));

        Assert.Contains("\"http\":502", Assert.Single(portal.Bodies));
        Assert.DoesNotContain("TimeoutException", portal.Bodies[0]);
        Assert.Equal(1, queue.Count);
        // The other owner's report stays both in this queue and in the file a fresh queue reads.
        Assert.Equal(1, Queue().Count);
    }

    [Fact]
    public async Task AFailedUploadKeepsTheReportsAndBacksOff()
    {
        var mine = ClientDiagnostics.OwnerKey(42);
        Queue().Enqueue(mine, ClientDiagnostics.Create("unhandled", new InvalidOperationException("boom")));
        var failing = new Portal(HttpStatusCode.InternalServerError);
        using var client = new PortalClient(new MemorySessionStore("s"), new Uri("https://portal.example"), failing);

        await Queue().FlushAsync(mine, reports => client.UploadDiagnosticsAsync(reports));
        _now = _now.AddMinutes(9);
        await Queue().FlushAsync(mine, reports => client.UploadDiagnosticsAsync(reports));
        Assert.Single(failing.Bodies);
        Assert.Equal(1, Queue().Count);

        // At 11 minutes the retry goes through, so after one failure the wait lies between 9 and
        // 11 minutes.
        _now = _now.AddMinutes(2);
        var working = new Portal(HttpStatusCode.OK);
        using var second = new PortalClient(new MemorySessionStore("s"), new Uri("https://portal.example"), working);
        await Queue().FlushAsync(mine, reports => second.UploadDiagnosticsAsync(reports));
        Assert.Single(working.Bodies);
        // Once the portal accepts the report, the file holds no reports.
        Assert.Equal(0, Queue().Count);
    }

    [Fact]
    public void WindowCloseChoiceIsKeptAndAnnouncedOnce()
    {
        var before = WindowClosePreferences.Current;
        var changes = 0;
        void Count() => changes++;
        // Changed is static, so the handler is removed in finally to keep other tests from adding
        // to the count.
        WindowClosePreferences.Changed += Count;
        try
        {
            // The value that differs from the current one is picked, so the first assignment is a
            // real change.
            var other = before == WindowCloseBehavior.Tray ? WindowCloseBehavior.Exit : WindowCloseBehavior.Tray;
            WindowClosePreferences.Current = other;
            // Setting the same value again does not raise Changed.
            WindowClosePreferences.Current = other;
            // The undefined value 9 is not kept: Current stays `other` and changes stays 1.
            WindowClosePreferences.Current = (WindowCloseBehavior)9;
            Assert.Equal((other, 1), (WindowClosePreferences.Current, changes));
        }
        finally { WindowClosePreferences.Changed -= Count; }
    }

    public void Dispose()
    {
        if (Directory.Exists(Path.GetDirectoryName(_path))) Directory.Delete(Path.GetDirectoryName(_path)!, true);
    }
}
