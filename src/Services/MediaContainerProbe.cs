/*
 * Classifies a video container from its leading bytes. ReadAsync downloads at most the first 1024
 * bytes of a URL and passes them to Identify, which tests signatures in a fixed order and returns
 * Unknown when none match; an unknown start is then checked for a disc image's volume descriptor.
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
        // Only the bytes actually received are passed, so a short file is judged on what it
        // contains. A disc image starts with an empty system area, so when the leading bytes match
        // nothing, the volume descriptor of sector 16 is read as well.
        var kind = Identify(await ReadRangeAsync(http, source, 0, 1024, token));
        return kind == MediaContainerKind.Unknown && DiscVolume(await ReadRangeAsync(http, source, 32768, 6, token))
            ? MediaContainerKind.Iso : kind;
    }

    /// <summary>
    /// Sector 16 of an ISO 9660 or UDF image opens with a descriptor type byte and the standard
    /// identifier CD001 (ISO 9660) or BEA01 (the UDF recognition sequence).
    /// </summary>
    public static bool DiscVolume(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 6 && (bytes[1..6].SequenceEqual("CD001"u8) || bytes[1..6].SequenceEqual("BEA01"u8));

    /// <summary>
    /// Where the bytes asked for from <paramref name="from"/> begin in a ranged reply's body: a 206
    /// starts with them, while a server that ignores Range answers 200 with the whole resource.
    /// RemoteBluray's range reader keeps to the same rule.
    /// </summary>
    public static long RangeBodyOffset(HttpResponseMessage response, long from) =>
        response.StatusCode == System.Net.HttpStatusCode.PartialContent ? 0 : from;

    private static async Task<byte[]> ReadRangeAsync(HttpClient http, Uri source, long from, int length, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source)
        { Headers = { Range = new(from, from + length - 1) } };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A file shorter than the range start has no such bytes.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) return [];
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        var skip = (int)RangeBodyOffset(response, from);
        var buffer = new byte[skip + length];
        int count = 0;
        // A single read may return fewer bytes than asked, so this loop runs until the buffer is
        // full or the stream ends.
        while (count < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(count), token);
            if (read == 0) break;
            count += read;
        }
        return buffer[Math.Min(skip, count)..count];
    }
}
