/*
 * Checks the wallet and avatar jobs of PortalClient against a stand-in portal: each sends its
 * request with the session and reads the reply into the models; a transfer preview for another
 * recipient or amount, an action reply without a profile and an upload that is not a 512×512 PNG
 * are refused; avatar addresses resolve only onto the portal's own origin; ledger times come in
 * local time.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

/// <summary>
/// The ledger test sets the process's local zone, so this class runs alone.
/// </summary>
[CollectionDefinition("local time zone", DisableParallelization = true)]
public sealed class LocalTimeZoneCollection;

/// <summary>
/// This class belongs to the collection whose definition disables parallelization, so it does not
/// run alongside other collections while LedgerTimesAreLocal changes TZ.
/// </summary>
[Collection("local time zone")]
public sealed class PortalWalletTests
{
    /// <summary>
    /// Replies are keyed by method and the path after /api/portal/, such as "GET wallet/ledger". A
    /// route missing from the table gets 404 with a JSON error.
    /// </summary>
    sealed class Portal : HttpMessageHandler
    {
        /// <summary>
        /// There is one reply per route: calling Reply again for a route overwrites it, and the
        /// reply is served on every call.
        /// </summary>
        readonly Dictionary<string, (HttpStatusCode Status, object Body)> _replies = [];
        public List<(string Route, string? Bearer, string Body)> Requests { get; } = [];

        // body is JSON text, or the bytes of a download.
        public Portal Reply(string route, object body, HttpStatusCode status = HttpStatusCode.OK) { _replies[route] = (status, body); return this; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The slice assumes every path starts with /api/portal/, and the query is not part of
            // the route.
            var route = request.Method + " " + request.RequestUri!.AbsolutePath["/api/portal/".Length..];
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            // Only a Bearer-scheme header is recorded; any other scheme records null.
            Requests.Add((route, request.Headers.Authorization?.Scheme == "Bearer" ? request.Headers.Authorization.Parameter : null, body));
            var (status, reply) = _replies.GetValueOrDefault(route, (HttpStatusCode.NotFound, "{\"error\":\"没有这个接口\"}"));
            // A byte[] body goes out as raw content without a JSON content type; any other body is
            // cast to string.
            return new HttpResponseMessage(status)
            { Content = reply is byte[] data ? new ByteArrayContent(data) : new StringContent((string)reply, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// A complete action reply: uid 42, balance 870 and the top-level message.
    /// </summary>
    const string Profile = "{\"profile\":{\"account\":{\"obvirelUid\":42},\"wallet\":{\"balance\":870}},\"message\":\"完成\"}";
    /// <summary>
    /// The avatar after a save, at revision 4 with a relative url.
    /// </summary>
    const string Avatar = "{\"avatar\":{\"accountId\":5,\"revision\":4,\"source\":\"upload\",\"avatarId\":\"\",\"url\":\"/api/portal/avatar/files/5.png\"}}";
    /// <summary>
    /// The state the save calls start from, at revision 3, so requests must carry 3 while the reply
    /// carries 4.
    /// </summary>
    static readonly PortalAvatar State = new(5, 3, "system", "bot-1", "");

    /// <summary>
    /// Every request should carry session-1 as its bearer token.
    /// </summary>
    static PortalClient Client(Portal portal) => new(new MemorySessionStore("session-1"), new Uri("https://portal.example"), portal);

    // The signature and the start of the IHDR chunk, which holds the width and height.
    static byte[] Png(int width, int height) =>
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .."IHDR"u8, 0, 0, (byte)(width >> 8), (byte)width, 0, 0, (byte)(height >> 8), (byte)height, 8, 6, 0, 0, 0];

    [Fact]
    public async Task LedgerRowsAreReadWithTheSession()
    {
        var portal = new Portal().Reply("GET wallet/ledger",
            "{\"items\":[{\"time\":1700000000000,\"amount\":-30,\"balanceAfter\":870,\"description\":\"转赠\"},7]}");
        using var client = Client(portal);

        // The second item is a bare number, 7, and is skipped, leaving one row.
        var row = Assert.Single(await client.GetWalletLedgerAsync());

        // The time is read as Unix milliseconds, and the negative amount is kept.
        Assert.Equal(new WalletLedgerItem(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), -30, 870, "转赠"), row);
        // A GET has no body, so it is recorded as empty.
        Assert.Equal(("GET wallet/ledger", "session-1", ""), Assert.Single(portal.Requests));
    }

    [Fact]
    public async Task LedgerTimesAreLocal()
    {
        // A zone eight hours off UTC (on Linux, TZ names the local zone), so a UTC time cannot pass.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // TZ is set here so that TimeZoneInfo.Local follows it.
        Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
        // Without clearing the cache, TimeZoneInfo.Local could keep the zone it read before TZ
        // changed.
        TimeZoneInfo.ClearCachedData();
        try
        {
            using var client = Client(new Portal().Reply("GET wallet/ledger", "{\"items\":[{\"time\":1700000000000}]}"));
            var row = Assert.Single(await client.GetWalletLedgerAsync());
            // The row's offset must equal the local offset at that instant, here eight hours,
            // which rules out a zero UTC offset.
            Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(row.Time), row.Time.Offset);
        }
        finally
        {
            // Puts back the previous TZ; if TZ was unset, setting null removes the variable again.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    /// <summary>
    /// Each action must post to its route with this exact body; for example,
    /// ExchangeAsync("silver", 50) is expected to send direction "magic".
    /// </summary>
    [Theory]
    [InlineData("checkin", "POST wallet/checkin", "{}")]
    [InlineData("exchange", "POST wallet/exchange", "{\"direction\":\"magic\",\"amount\":50}")]
    [InlineData("confirm", "POST wallet/transfer/confirm", "{\"confirmationToken\":\"tok\",\"recipientUid\":7,\"amount\":30}")]
    public async Task WalletActionsPostTheirFieldsAndReturnTheNewProfile(string job, string route, string body)
    {
        var portal = new Portal().Reply(route, Profile);
        using var client = Client(portal);

        var result = await (job switch
        {
            "checkin" => client.DailyCheckInAsync(),
            "exchange" => client.ExchangeAsync("silver", 50),
            _ => client.ConfirmTransferAsync(new PortalTransferPreview("Bob", 7, 30, 870, "tok")),
        });

        // All three actions read the same reply: the profile from profile.account and
        // profile.wallet, and the message from the top level.
        Assert.Equal((42L, 870L, "完成"), (result.Profile.Uid, result.Profile.Balance, result.Message));
        Assert.Equal((route, "session-1", body), Assert.Single(portal.Requests));
    }

    [Fact]
    public async Task ActionReplyWithoutAProfileIsRefused()
    {
        // The reply has a message but no profile, so it is refused.
        using var client = Client(new Portal().Reply("POST wallet/checkin", "{\"message\":\"完成\"}"));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DailyCheckInAsync());
    }

    [Fact]
    public async Task TransferPreviewIsReadAndOneForAnotherRecipientRefused()
    {
        const string reply = "{\"recipientName\":\"Bob\",\"recipientUid\":7,\"amount\":30,\"balanceAfter\":870,\"confirmationToken\":\"tok\"}";
        var portal = new Portal().Reply("POST wallet/transfer/preview", reply);
        using var client = Client(portal);

        // The recipient is sent as the string "7" and the amount as a number.
        Assert.Equal(new PortalTransferPreview("Bob", 7, 30, 870, "tok"), await client.PreviewTransferAsync("7", 30));
        Assert.Equal("{\"recipientUid\":\"7\",\"amount\":30}", portal.Requests[0].Body);
        // Asking for recipient 8 while the reply names uid 7 raises InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.PreviewTransferAsync("8", 30));
    }

    [Fact]
    public async Task DiagnosticsUploadReturnsTheAcceptedIds()
    {
        // The report is built from an exception with status BadGateway, and its http field is
        // expected to be 502.
        var report = ClientDiagnostics.Create("portal", new HttpRequestException("down", null, HttpStatusCode.BadGateway));
        // The accepted list holds the id in upper case, an empty string and a number; only the
        // upper-case id comes back.
        var portal = new Portal().Reply("POST diagnostics", $"{{\"accepted\":[\"{report.id.ToUpperInvariant()}\",\"\",5]}}");
        using var client = Client(portal);

        Assert.Equal([report.id.ToUpperInvariant()], await client.UploadDiagnosticsAsync([report]));
        var sent = JsonDocument.Parse(portal.Requests[0].Body).RootElement.GetProperty("reports")[0];
        Assert.Equal((report.id, 502), (sent.GetProperty("id").GetString(), sent.GetProperty("http").GetInt32()));
    }

    [Fact]
    public async Task AvatarStateAndLibraryAreRead()
    {
        // Library items: a relative url, a url on another host, and an item without an id.
        var portal = new Portal().Reply("GET avatar", Avatar).Reply("GET avatar/library",
            "{\"items\":[{\"id\":\"bot-1\",\"url\":\"/api/portal/avatar/system/bot-1.png\"},{\"id\":\"bot-2\",\"url\":\"https://elsewhere.example/2.png\"},{\"url\":\"/x.png\"}]}");
        using var client = Client(portal);

        Assert.Equal(new PortalAvatar(5, 4, "upload", "", "/api/portal/avatar/files/5.png"), await client.GetAvatarStateAsync());
        // The relative url is joined onto the portal origin, bot-2's foreign url becomes empty,
        // and the item without an id is left out.
        Assert.Equal([new("bot-1", "https://portal.example/api/portal/avatar/system/bot-1.png"), new PortalAvatarChoice("bot-2", "")],
            await client.GetAvatarLibraryAsync());
        // Both reads send session-1 as the bearer token.
        Assert.All(portal.Requests, request => Assert.Equal("session-1", request.Bearer));
    }

    [Theory]
    [InlineData("system", "{\"avatarId\":\"bot-2\",\"revision\":3,\"requestKey\":\"req-1\"}")]
    [InlineData("upload", "{\"image\":\"PNG\",\"revision\":3,\"requestKey\":\"req-1\"}")]
    public async Task AvatarSavesNameTheRevisionAndRequestKey(string kind, string body)
    {
        // Each kind posts to avatar/system or avatar/upload, and both get the same Avatar reply.
        var portal = new Portal().Reply("POST avatar/" + kind, Avatar);
        using var client = Client(portal);

        var saved = kind == "system"
            ? await client.SelectSystemAvatarAsync(State, "bot-2", "req-1")
            : await client.UploadAvatarCheckedAsync(Png(512, 512), State, "req-1");

        // The result carries the reply's revision 4, not State's revision 3.
        Assert.Equal((5L, 4L), (saved!.AccountId, saved.Revision));
        // The upload body carries the PNG as base64 in image; both kinds send State's revision 3
        // and the given request key.
        Assert.Equal(body.Replace("PNG", Convert.ToBase64String(Png(512, 512))), Assert.Single(portal.Requests).Body);
    }

    [Fact]
    public async Task UploadRefusesAnythingButA512PngBeforeSending()
    {
        var portal = new Portal();
        using var client = Client(portal);
        // A 512×256 PNG is refused before any request is made.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.UploadAvatarCheckedAsync(Png(512, 256), State, "req-1"));
        Assert.Empty(portal.Requests);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AvatarDownloadGivesTheBytesOrNullWhenThereIsNone(bool present)
    {
        // Without a reply for the route, the 404 must yield null instead of an exception.
        var portal = present ? new Portal().Reply("GET avatar/image", Png(512, 512)) : new Portal();
        using var client = Client(portal);
        Assert.Equal(present ? Png(512, 512) : null, await client.DownloadAvatarAsync());
    }

    /// <summary>
    /// Only https addresses on the portal host, with the default port and no user info, resolve,
    /// and host case is normalised. A relative path joins the origin. A scheme-relative address,
    /// http, another port, user info or a blank value gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("/api/portal/avatar/files/5.png", "https://portal.example/api/portal/avatar/files/5.png")]
    [InlineData("https://PORTAL.example/a.png", "https://portal.example/a.png")]
    [InlineData("https://elsewhere.example/a.png", "")]
    [InlineData("//elsewhere.example/a.png", "")]
    [InlineData("http://portal.example/a.png", "")]
    [InlineData("https://portal.example:8443/a.png", "")]
    [InlineData("https://user@portal.example/a.png", "")]
    [InlineData(" ", "")]
    public void AvatarAddressesResolveOnlyOntoThePortalOrigin(string value, string expected)
    {
        using var client = Client(new Portal());
        Assert.Equal(expected, client.ResolveAvatarUrl(value));
    }
}
