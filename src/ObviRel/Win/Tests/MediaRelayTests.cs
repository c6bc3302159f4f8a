/*
 * Checks the loopback relay that mpv plays from: a source is fetched upstream through the relay
 * with the session token, an HLS playlist comes back with every line pointing at the relay, a
 * registered file answers byte ranges, a path without the relay's secret is refused, and a
 * registered file whose opening reads back through the relay (as a remote disc image does) is served.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using PelleNor.Models;
using PelleNor.Services;
using Xunit;

namespace ObviRel.Win.Tests;

public sealed class MediaRelayTests
{
    sealed class Upstream : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(request);
            var path = request.RequestUri!.AbsolutePath;
            HttpResponseMessage reply = path.EndsWith(".m3u8")
                ? new(HttpStatusCode.OK) { Content = new StringContent("#EXTM3U\n#EXT-X-KEY:METHOD=AES-128,URI=\"key.bin\"\nseg1.ts\n", Encoding.UTF8, "application/vnd.apple.mpegurl") }
                : path.EndsWith("/movie.mkv") ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.ASCII.GetBytes("MOVIE-BYTES")) }
                : new(HttpStatusCode.NotFound) { Content = new ByteArrayContent([]) };
            return Task.FromResult(reply);
        }
    }

    static readonly EmbySession Session = new("https://emby.example", "secret-token", "user", "name", "device");

    [Fact]
    public async Task SourceIsRelayedWithTheSessionToken()
    {
        var upstream = new Upstream();
        using var relay = new MediaRelay(Session, new Uri("https://emby.example/Videos/1/movie.mkv"), upstream);
        using var player = new HttpClient();

        Assert.Equal("MOVIE-BYTES", await player.GetStringAsync(relay.Url));
        Assert.Equal("127.0.0.1", relay.Url.Host);
        Assert.Equal("secret-token", Assert.Single(upstream.Requests).Headers.GetValues("X-Emby-Token").Single());
    }

    [Fact]
    public async Task PlaylistLinesPointAtTheRelay()
    {
        using var relay = new MediaRelay(Session, new Uri("https://cdn.example/hls/main.m3u8?api_key=secret-token"), new Upstream());
        using var player = new HttpClient();

        var lines = (await player.GetStringAsync(relay.Url)).Split('\n');

        var segment = new Uri(lines[2]);
        Assert.Equal(relay.Url.Authority, segment.Authority);
        Assert.EndsWith(".ts", segment.AbsolutePath);
        Assert.Matches("URI=\"http://127\\.0\\.0\\.1:\\d+/[0-9a-f]{32}/[0-9a-f]{32}\\.bin\"", lines[1]);
        Assert.Equal(HttpStatusCode.NotFound, (await player.GetAsync(segment)).StatusCode);
    }

    [Fact]
    public async Task RegisteredFileAnswersRangesAndStrangersAreRefused()
    {
        using var relay = new MediaRelay(Session, new Uri("https://emby.example/Videos/1/movie.mkv"), new Upstream());
        var file = relay.RegisterFile(() => new MemoryStream(Encoding.ASCII.GetBytes("0123456789")));
        using var player = new HttpClient();

        using var request = new HttpRequestMessage(HttpMethod.Get, file) { Headers = { Range = new(5, null) } };
        using var partial = await player.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("56789", await partial.Content.ReadAsStringAsync());
        Assert.Equal("bytes 5-9/10", partial.Content.Headers.ContentRange!.ToString());

        var stranger = new UriBuilder(file) { Path = "/not-the-secret/" + file.Segments[^1] }.Uri;
        Assert.Equal(HttpStatusCode.NotFound, (await player.GetAsync(stranger)).StatusCode);
    }

    /// <summary>
    /// Runs every posted callback in turn on one thread of its own, as a window's UI thread does.
    /// </summary>
    sealed class OneThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
        public OneThread() => new Thread(() => { SetSynchronizationContext(this); foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state); }) { IsBackground = true }.Start();
        public override void Post(SendOrPostCallback callback, object? state) => _queue.Add((callback, state));
    }

    [Fact]
    public async Task RegisteredFileThatReadsThroughTheSameRelayIsServed()
    {
        // The relay is started under a single-threaded context, as the watch page starts it on its UI thread.
        var caller = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new OneThread());
        using var relay = new MediaRelay(Session, new Uri("https://emby.example/Videos/1/movie.mkv"), new Upstream());
        SynchronizationContext.SetSynchronizationContext(caller);
        using var nested = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Like RemoteBluray's reader, the stream is opened with a blocking request to the relay.
        var file = relay.RegisterFile(() => nested.Send(new HttpRequestMessage(HttpMethod.Get, relay.Url)).Content.ReadAsStream());
        using var player = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        Assert.Equal("MOVIE-BYTES", await player.GetStringAsync(file));
    }
}
