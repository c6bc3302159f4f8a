using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class MediaRelay : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    /// <summary>
    /// Maps each random key to its upstream URI; together with _routes it lets a repeated source
    /// reuse one local URL.
    /// </summary>
    private readonly ConcurrentDictionary<string, Uri> _targets = new();
    /// <summary>
    /// Reverse map from an upstream absolute URI (token already stripped) to the local URL issued
    /// for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Uri> _routes = new();
    /// <summary>
    /// Keys from RegisterFile map to factories, and ServeFileAsync calls the factory to open a
    /// fresh stream for each request.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<Stream>> _files = new();
    /// <summary>
    /// Embedded as the first path segment of every local URL issued by Register and RegisterFile.
    /// </summary>
    private readonly string _secret = NetworkStreamPath.Token();
    private readonly EmbySession _session;
    private readonly SemaphoreSlim _clients = new(48);
    private readonly int _port;
    private readonly Uri _speedSource;
    public Uri Url { get; }
    public string? LastError { get; private set; }
    public int RequestCount { get; private set; }
    public string? LastRequestSummary { get; private set; }
    public string? RemoteEndpoint { get; private set; }
    public event Action<string>? NetworkError;

    /// <summary>
    /// Reads the first 16 bytes of the first registered target within 20 seconds, so at least one
    /// source must already be registered. Network and timeout failures are returned as the
    /// exception type name instead of being thrown. One ReadAsync call may return fewer than 16
    /// bytes, so the reported count can be smaller.
    /// </summary>
    public async Task<string> ProbeAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            using var reply = await FetchAsync(_targets.Values.First(), false, "bytes=0-15", timeout.Token);
            using var stream = await reply.Content.ReadAsStreamAsync(timeout.Token);
            var buffer = new byte[16];
            var count = await stream.ReadAsync(buffer, timeout.Token);
            return $"HTTP {(int)reply.StatusCode}; bytes={count}";
        }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException) { return error.GetType().Name; }
    }
    /// <summary>
    /// Returns the same local URL for a source seen before. New keys end with the source's
    /// extension, so a path ending in "/seg1.ts" gets a key like "&lt;32 hex digits&gt;.ts", and
    /// the player still sees the media type.
    /// </summary>
    private Uri Register(Uri source)
    {
        if (!(source.Scheme is "http" or "https")) throw new InvalidOperationException("无效的媒体协议。");
        source = StripSessionToken(source);
        if (_routes.TryGetValue(source.AbsoluteUri, out var existing)) return existing;
        // Caps the number of registered targets so a huge or endlessly expanding playlist cannot
        // grow the maps without bound.
        if (_targets.Count >= 10_000) throw new HttpRequestException("播放列表过大。");
        var key = Guid.NewGuid().ToString("N") + Path.GetExtension(source.AbsolutePath);
        _targets[key] = source;
        var local = new Uri($"http://127.0.0.1:{_port}/{_secret}/{key}");
        _routes[source.AbsoluteUri] = local;
        return local;
    }
    public Uri RegisterFile(Func<Stream> open)
    {
        var key = Guid.NewGuid().ToString("N") + ".m2ts";
        _files[key] = open;
        return new Uri($"http://127.0.0.1:{_port}/{_secret}/{key}");
    }
    /// <summary>
    /// Each accepted client is passed to ServeAsync on a worker thread without awaiting it, so the
    /// loop returns to accepting at once, even while a registered file's open() blocks on a request
    /// back through this relay; neither runs on the thread that made the relay. Cancellation,
    /// socket and disposal exceptions, which Dispose triggers, end the loop quietly.
    /// </summary>
    private async Task AcceptAsync()
    {
        try { while (!_shutdown.IsCancellationRequested) { var client = await _listener.AcceptTcpClientAsync(_shutdown.Token).ConfigureAwait(false); _ = Task.Run(() => ServeAsync(client)); } }
        catch (Exception error) when (error is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Derives from IOException, so handlers that catch IOException still catch it.
    /// </summary>
    private sealed class ClientDisconnectedException : IOException;

    /// <summary>
    /// Rethrows any write failure as ClientDisconnectedException, which separates errors writing to
    /// the player from errors reading upstream.
    /// </summary>
    private static async ValueTask WriteClientAsync(NetworkStream socket, ReadOnlyMemory<byte> bytes, CancellationToken token)
    {
        try { await socket.WriteAsync(bytes, token); }
        catch (Exception error) when (error is IOException or SocketException) { throw new ClientDisconnectedException(); }
    }

    /// <summary>
    /// Allows six hops in total. A send failure on the first two hops waits 300 ms and retries, and
    /// that retry uses up a hop. A non-redirect response is returned with only its headers read,
    /// and the caller must dispose it.
    /// </summary>
    private async Task<HttpResponseMessage> FetchAsync(Uri uri, bool head, string range, CancellationToken token)
    {
        for (var hop = 0; hop < 6; hop++)
        {
            HttpResponseMessage response;
            using (var request = new HttpRequestMessage(head ? HttpMethod.Head : HttpMethod.Get, uri) { Version = HttpVersion.Version11, VersionPolicy = HttpVersionPolicy.RequestVersionExact })
            {
                // Only forwards a well-formed bytes range, and never for .m3u8 paths, so playlists
                // are always fetched whole before they are rewritten.
                if (Regex.IsMatch(range, @"^bytes=\d*-\d*(?:,\s*\d*-\d*)*$") && !uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) request.Headers.TryAddWithoutValidation("Range", range);
                var server = new Uri(_session.ServerUrl);
                // The token header goes only to the configured server's exact scheme, host and
                // port, and only when the query has no api_key parameter.
                if (!uri.Query.TrimStart('?').Split('&').Any(part => part.StartsWith("api_key=", StringComparison.OrdinalIgnoreCase)) && uri.Scheme == server.Scheme && uri.Host == server.Host && uri.Port == server.Port) request.Headers.TryAddWithoutValidation("X-Emby-Token", _session.AccessToken);
                try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token); }
                catch (HttpRequestException) when (hop < 2) { await Task.Delay(300, token); continue; }
                if ((int)response.StatusCode is not (301 or 302 or 303 or 307 or 308) || response.Headers.Location is null) return response;
                // Resolves a relative Location against the current URI. Redirect targets on
                // another host then lose the session token before the next hop.
                var next = new Uri(uri, response.Headers.Location);
                response.Dispose();
                if (next.Scheme is not ("http" or "https")) throw new HttpRequestException("媒体重定向协议无效。");
                uri = StripSessionToken(next);
            }
        }
        throw new HttpRequestException("媒体重定向次数过多。");
    }

    /// <summary>
    /// Leaves same-origin URIs untouched. Elsewhere it drops only query parts that equal "api_key="
    /// plus the escaped current token, so "a=1&amp;api_key=&lt;token&gt;" becomes "a=1", while
    /// other api_key values and other parameters are kept.
    /// </summary>
    private Uri StripSessionToken(Uri uri)
    {
        var server = new Uri(_session.ServerUrl);
        if (uri.Scheme == server.Scheme && uri.Host == server.Host && uri.Port == server.Port) return uri;
        var remaining = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Where(part => !part.StartsWith("api_key=" + Uri.EscapeDataString(_session.AccessToken), StringComparison.OrdinalIgnoreCase));
        return new UriBuilder(uri) { Query = string.Join('&', remaining) }.Uri;
    }
    /// <summary>
    /// Tag lines have each URI="..." attribute resolved against the playlist URI and registered.
    /// Other non-blank lines are treated as media URIs. Rewritten lines lose a trailing carriage
    /// return, and blank lines are left as they were.
    /// </summary>
    private string RewriteManifest(string text, Uri source)
    {
        if (_targets.Count > 10_000) throw new HttpRequestException("播放列表过大。");
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.StartsWith('#'))
                lines[i] = Regex.Replace(line, "URI=\"([^\"]+)\"", match => $"URI=\"{Register(new Uri(source, match.Groups[1].Value))}\"");
            else if (!string.IsNullOrWhiteSpace(line))
                lines[i] = Register(new Uri(source, line)).AbsoluteUri;
        }
        return string.Join('\n', lines);
    }

    public void Dispose()
    {
        // Cancelling first lets AcceptAsync see shutdown when Stop makes the pending accept fail.
        // The HttpClient is disposed only when this instance created it.
        _shutdown.Cancel();
        _listener.Stop();
        if (_ownsClient) _http.Dispose();
        _targets.Clear();
        _routes.Clear();
        _files.Clear();
    }

    /// <summary>
    /// Handles a single range only. With a 1000-byte stream, "bytes=-200" serves 800–999,
    /// "bytes=500-" serves 500–999, and "bytes=500-5000" is clamped to 500–999. Multi-range, empty
    /// or out-of-bounds requests get a 416 reply. No Range header gives a 200 with the whole
    /// stream.
    /// </summary>
    private static async Task ServeFileAsync(NetworkStream socket, Func<Stream> open, bool head, string range, CancellationToken token)
    {
        using var file = open();
        long first = 0, last = file.Length - 1;
        bool partial = range.Length > 0;
        if (partial)
        {
            var match = Regex.Match(range, @"^bytes=(\d*)-(\d*)$");
            if (!match.Success || match.Groups[1].Length == 0 && match.Groups[2].Length == 0) { await RejectAsync(socket, file.Length, token); return; }
            if (match.Groups[1].Length == 0)
            {
                if (!long.TryParse(match.Groups[2].Value, out var suffix) || suffix <= 0) { await RejectAsync(socket, file.Length, token); return; }
                first = Math.Max(0, file.Length - suffix);
            }
            else
            {
                if (!long.TryParse(match.Groups[1].Value, out first) || match.Groups[2].Length > 0 && !long.TryParse(match.Groups[2].Value, out last)) { await RejectAsync(socket, file.Length, token); return; }
                last = Math.Min(last, file.Length - 1);
            }
            if (first > last || first >= file.Length) { await RejectAsync(socket, file.Length, token); return; }
        }
        var header = new StringBuilder($"HTTP/1.1 {(partial ? "206 Partial Content" : "200 OK")}\r\nConnection: close\r\nAccept-Ranges: bytes\r\nContent-Type: video/mp2t\r\nContent-Length: {last - first + 1}\r\n");
        if (partial) header.Append($"Content-Range: bytes {first}-{last}/{file.Length}\r\n");
        header.Append("\r\n");
        await WriteClientAsync(socket, Encoding.ASCII.GetBytes(header.ToString()), token);
        // A HEAD request gets the same headers, including Content-Length, but no body.
        if (head) return;
        file.Position = first;
        var buffer = new byte[256 * 1024];
        for (var remaining = last - first + 1; remaining > 0;)
        {
            var count = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token);
            // If the stream ends before the length it reported, this throws instead of sending a
            // response shorter than its Content-Length.
            if (count == 0) throw new EndOfStreamException("原盘主影片数据提前结束。");
            await WriteClientAsync(socket, buffer.AsMemory(0, count), token);
            remaining -= count;
        }
    }

    private static ValueTask RejectAsync(NetworkStream socket, long length, CancellationToken token) => WriteClientAsync(socket, Encoding.ASCII.GetBytes($"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{length}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token);

    /// <summary>
    /// 经过与真实播放相同的 HTTP 请求路径读取一段媒体，测量片源本身的可用吞吐。
    /// 受控分段能在拒绝过大 Range 的线路上继续测试，并避免一次连接长时间停顿时误判片源长度。
    /// </summary>
    public async Task<PlaybackSpeedResult> MeasureSpeedAsync(CancellationToken token = default)
    {
        // The linked source stops on the caller's token, on relay shutdown, or after 10 seconds,
        // whichever comes first.
        using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
        requestTimeout.CancelAfter(TimeSpan.FromSeconds(10));
        var watch = Stopwatch.StartNew();
        const long sampleLength = 32L * 1024 * 1024;
        const int chunkLength = 256 * 1024;
        long total = 0; double firstByte = 0; var interruptions = 0;
        var buffer = new byte[64 * 1024];
        while (total < sampleLength && !requestTimeout.IsCancellationRequested)
        {
            // Requests 256 KiB windows one after another, for example bytes=0-262143 and then
            // bytes=262144-524287, until 32 MiB have been read.
            var requestedEnd = Math.Min(total + chunkLength - 1, sampleLength - 1);
            try
            {
                using var response = await FetchAsync(_speedSource, false, $"bytes={total}-{requestedEnd}", requestTimeout.Token);
                response.EnsureSuccessStatusCode();
                if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From != total) throw new HttpRequestException("测速响应的字节范围不正确。");
                await using var responseStream = await response.Content.ReadAsStreamAsync(requestTimeout.Token);
                // A 200 reply means the range was ignored, so the loop reads that single body up
                // to the full sample length.
                var chunkEnd = response.StatusCode == HttpStatusCode.PartialContent ? requestedEnd + 1 : sampleLength;
                var segment = 0L;
                var remaining = chunkEnd - total;
                while (remaining > 0)
                {
                    var read = await responseStream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), requestTimeout.Token);
                    if (read == 0) break;
                    if (total == 0) firstByte = watch.Elapsed.TotalMilliseconds;
                    total += read; segment += read; remaining -= read;
                }
                // Stops when a response yields no bytes, when the server ignored the range, or
                // when Content-Range shows the whole resource has been read.
                if (segment == 0 || response.StatusCode == HttpStatusCode.OK || (response.Content.Headers.ContentRange?.Length is { } full && total >= full)) break;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && !_shutdown.IsCancellationRequested && total > 0) { break; }
            catch (Exception error) when (error is IOException or HttpRequestException && interruptions < 2) { interruptions++; }
        }
        token.ThrowIfCancellationRequested();
        if (total == 0) throw new HttpRequestException("线路没有返回测速数据。");
        // The elapsed time covers every request, including retries, and firstByte is taken from
        // the first read of the whole sample.
        return new(total, watch.Elapsed.TotalSeconds, firstByte, interruptions);
    }
    /// <summary>
    /// Opens a TCP socket with Nagle's algorithm disabled and records the peer address in
    /// RemoteEndpoint. The returned stream owns the socket, and the socket is disposed if the
    /// connect fails.
    /// </summary>
    private async ValueTask<Stream> ConnectSocketAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try { await socket.ConnectAsync(context.DnsEndPoint, token); RemoteEndpoint = socket.RemoteEndPoint?.ToString() ?? ""; return new NetworkStream(socket, ownsSocket: true); }
        catch { socket.Dispose(); throw; }
    }

}

public sealed record PlaybackSpeedResult(long Bytes, double Seconds, double FirstByteMilliseconds, int Interruptions = 0)
{
    /// <summary>
    /// Megabytes use 1,048,576 bytes while megabits use decimal 1,000,000 bits. So 33,554,432 bytes
    /// in 4 s gives 8.0 MB/s and about 67.1 Mbit/s. Seconds has a floor of 1 ms to avoid dividing
    /// by zero.
    /// </summary>
    public double MegabytesPerSecond => Bytes / 1_048_576.0 / Math.Max(Seconds, 0.001);
    public double MegabitsPerSecond => Bytes * 8.0 / 1_000_000.0 / Math.Max(Seconds, 0.001);
}
