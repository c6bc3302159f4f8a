/*
 * The serving half of MediaRelay: a loopback HTTP/1.1 endpoint that mpv plays from. The
 * constructor binds 127.0.0.1 on a free port and registers the source; each connection is one
 * GET or HEAD for /SECRET/KEY, answered from a registered file or fetched upstream, with HLS
 * playlists rewritten so every segment also goes through the relay. NetworkStreamPath makes the
 * secret that keeps other local programs from using the relay.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class MediaRelay
{
    /// <summary>
    /// With an HttpClient given (EmbyService shares its own) the relay uses it and leaves it to
    /// its owner; otherwise it builds one over handler, or over its own sockets, and disposes it.
    /// </summary>
    public MediaRelay(EmbySession session, Uri source, HttpMessageHandler? handler = null, HttpClient? http = null)
    {
        _session = session;
        _ownsClient = http is null;
        _http = http ?? new HttpClient(handler ?? new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false, ConnectCallback = ConnectSocketAsync }) { Timeout = Timeout.InfiniteTimeSpan };
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _speedSource = source;
        Url = Register(source);
        _ = AcceptAsync();
    }

    /// <summary>
    /// Answers one request and closes the connection. At most 48 clients are served at once; a
    /// player that goes away mid-body ends the exchange quietly, while an upstream failure is kept
    /// in LastError and raised through NetworkError.
    /// </summary>
    private async void ServeAsync(TcpClient client)
    {
        using var connection = client;
        var token = _shutdown.Token;
        var entered = false;
        try
        {
            await _clients.WaitAsync(token);
            entered = true;
            connection.NoDelay = true;
            var socket = connection.GetStream();
            using var headerTime = CancellationTokenSource.CreateLinkedTokenSource(token);
            headerTime.CancelAfter(TimeSpan.FromSeconds(15));
            var lines = await ReadHeadAsync(socket, headerTime.Token);
            var parts = lines.Length > 0 ? lines[0].Split(' ') : [];
            var range = lines.Skip(1).Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2 && pair[0].Trim().Equals("Range", StringComparison.OrdinalIgnoreCase)).Select(pair => pair[1].Trim()).FirstOrDefault() ?? "";
            RequestCount++;
            if (parts.Length != 3 || parts[0] is not ("GET" or "HEAD")) { await StatusAsync(socket, "405 Method Not Allowed", token); return; }
            var head = parts[0] == "HEAD";
            var path = parts[1].Split('?', 2)[0].Trim('/').Split('/');
            var key = path.Length == 2 && path[0] == _secret ? path[1] : "";
            LastRequestSummary = $"{parts[0]} {key} {range}".TrimEnd();
            if (_files.TryGetValue(key, out var open)) { await ServeFileAsync(socket, open, head, range, token); return; }
            if (!_targets.TryGetValue(key, out var target)) { await StatusAsync(socket, "404 Not Found", token); return; }
            using var response = await FetchAsync(target, head, range, token);
            LastRequestSummary += $" -> {(int)response.StatusCode}";
            var headers = response.Content.Headers;
            var manifest = target.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
                || headers.ContentType?.MediaType?.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) == true;
            if (manifest && response.IsSuccessStatusCode)
            {
                var text = RewriteManifest(await response.Content.ReadAsStringAsync(token), response.RequestMessage?.RequestUri ?? target);
                var body = Encoding.UTF8.GetBytes(text);
                await WriteClientAsync(socket, Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/vnd.apple.mpegurl\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), token);
                if (!head) await WriteClientAsync(socket, body, token);
                return;
            }
            var header = new StringBuilder($"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\nConnection: close\r\nAccept-Ranges: bytes\r\n");
            if (headers.ContentType is { } type) header.Append($"Content-Type: {type}\r\n");
            if (headers.ContentLength is { } length) header.Append($"Content-Length: {length}\r\n");
            if (headers.ContentRange is { } contentRange) header.Append($"Content-Range: {contentRange}\r\n");
            await WriteClientAsync(socket, Encoding.ASCII.GetBytes(header.Append("\r\n").ToString()), token);
            if (head) return;
            await using var upstream = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[256 * 1024];
            int read;
            while ((read = await upstream.ReadAsync(buffer, token)) > 0)
                await WriteClientAsync(socket, buffer.AsMemory(0, read), token);
        }
        catch (ClientDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception error) when (error is HttpRequestException or IOException or SocketException or InvalidOperationException or UriFormatException)
        {
            LastError = error.Message;
            NetworkError?.Invoke(error.Message);
        }
        finally { if (entered) _clients.Release(); }
    }

    /// <summary>
    /// Reads the request line and headers up to the blank line, at most 16 KiB.
    /// </summary>
    private static async Task<string[]> ReadHeadAsync(NetworkStream socket, CancellationToken token)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 16 * 1024)
        {
            if (await socket.ReadAsync(one, token) == 0) break;
            bytes.Add(one[0]);
            if (bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n') break;
        }
        return Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    }

    private static ValueTask StatusAsync(NetworkStream socket, string status, CancellationToken token) =>
        WriteClientAsync(socket, Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token);
}

public static class NetworkStreamPath
{
    /// <summary>
    /// 32 random lowercase hex digits, new for every relay.
    /// </summary>
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
