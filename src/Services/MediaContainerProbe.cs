/*
 * Classifies a video container from its leading bytes. ReadAsync downloads at most the first 1024
 * bytes of a URL and passes them to Identify, which tests signatures in a fixed order and returns
 * Unknown when none match.
 */
namespace PelleNor.Services;

// Identifies a media container from its leading bytes.
public static class MediaContainerProbe
{
    public static MediaContainerKind Identify(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) return MediaContainerKind.Matroska;
        // At least 12 bytes are required, although only bytes 4 to 7 are compared.
        if (bytes.Length >= 12 && bytes[4..8].SequenceEqual("ftyp"u8)) return MediaContainerKind.Mp4;
        if (bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("AVI "u8)) return MediaContainerKind.Avi;
        if (bytes.StartsWith("OggS"u8)) return MediaContainerKind.Ogg;
        // Matches when bytes 0, 188 and 376 are all 0x47, or bytes 4, 196 and 388 are, which needs
        // more than 376 or 388 bytes.
        if (bytes.Length > 376 && bytes[0] == 0x47 && bytes[188] == 0x47 && bytes[376] == 0x47
            || bytes.Length > 388 && bytes[4] == 0x47 && bytes[196] == 0x47 && bytes[388] == 0x47)
            return MediaContainerKind.TransportStream;
        return MediaContainerKind.Unknown;
    }

    public static async Task<MediaContainerKind> ReadAsync(Uri source, CancellationToken token = default)
    {
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(25) };
        using var request = new HttpRequestMessage(HttpMethod.Get, source)
        { Headers = { Range = new(0, 1023) } };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[1024];
        int count = 0;
        // A single read may return fewer bytes than asked, so this loop runs until the buffer is
        // full or the stream ends.
        while (count < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(count), token);
            if (read == 0) break;
            count += read;
        }
        // Only the bytes actually received are passed, so a short file is judged on what it
        // contains.
        return Identify(buffer.AsSpan(0, count));
    }
}
