/*
 * Loads poster artwork over HTTP and keeps decoded bitmaps in a bounded memory cache backed by
 * PosterFileCache on disk. ArtworkIdentity turns a URL plus a scope into a hash key that ignores
 * credential and size query parameters, and ArtworkImageCache appends a width bucket to it so each
 * size is stored separately. LoadAsync first serves memory or disk, then starts or joins one
 * shared FetchAsync per key. FetchAsync waits on an ArtworkLoadGate for a quiet period and a free
 * slot before downloading. Failed downloads are suppressed for 60 seconds, and 404 or 410
 * responses are recorded as missing so later loads return without requesting.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelleNor.Services;

public static class ArtworkIdentity
{
    /// <summary>
    /// Compared case-insensitively against unescaped parameter names, these parameters are dropped
    /// from the canonical URL so keys do not depend on credentials or session values.
    /// </summary>
    static readonly HashSet<string> Secrets = new(StringComparer.OrdinalIgnoreCase)
    {"api_key","apikey","token","access_token","x-emby-token","deviceid","device_id","playsessionid","play_session_id","sessionid"};
    /// <summary>
    /// Size parameters are dropped as well, because the width bucket in ArtworkImageCache keys
    /// carries the size instead.
    /// </summary>
    static readonly HashSet<string> Sizes = new(StringComparer.OrdinalIgnoreCase)
    {"width","height","maxwidth","maxheight","quality","w","h","resize","fillwidth","fillheight"};
    /// <summary>
    /// Rounds up to a multiple of 320 within 320..3840. For example, 500 gives ceil(1.56)=2, so
    /// 640; 0 or a negative value is raised to 1 first, giving 320; 5000 gives 5120, which is
    /// clamped to 3840.
    /// </summary>
    public static int Width(double pixels) => Math.Clamp((int)Math.Ceiling(Math.Max(1, pixels) / 320) * 320, 320, 3840);
    /// <summary>
    /// Sorts the remaining parameters by name so the same set in any order yields one string. The
    /// fragment is dropped, and a '?' is always appended even when no parameters remain.
    /// </summary>
    public static string Canonical(Uri uri, bool missing = false)
    {
        var q = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                 .Select(p => p.Split('=', 2))
                 .Where(p => !Secrets.Contains(Uri.UnescapeDataString(p[0])) && !Sizes.Contains(Uri.UnescapeDataString(p[0])))
                 .OrderBy(p => p[0], StringComparer.OrdinalIgnoreCase).Select(p => string.Join("=", p));
        return uri.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", q);
    }
    /// <summary>
    /// Produces the SHA-256 of the UTF-8 text as 64 uppercase hex characters.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// The scope is prefixed so the same URL under different scopes gets different keys.
    /// </summary>
    public static string Key(Uri uri, string scope) => Hash(scope + "|" + Canonical(uri));
    /// <summary>
    /// Versioned URLs are treated as never stale: either the path contains /media-artwork/ or a
    /// non-empty tag parameter is present.
    /// </summary>
    public static bool Versioned(Uri uri) => uri.AbsolutePath.Contains("/media-artwork/", StringComparison.Ordinal)
        || uri.Query.TrimStart('?').Split('&').Any(p => p.StartsWith("tag=", StringComparison.OrdinalIgnoreCase) && p.Length > 4);
}

/// <summary>Bounded in-memory artwork cache; distinct sizes are cached under separate keys.</summary>
public static class ArtworkImageCache
{
    /// <summary>
    /// Cost is the estimated decoded size in bytes, and Written is the storage time used by the
    /// seven-day staleness test.
    /// </summary>
    sealed record Cached(BitmapImage Image, long Cost, DateTimeOffset Written);
    /// <summary>
    /// Represents one shared download. Users counts the callers awaiting it, and Stop cancels it
    /// when the last caller leaves before it finishes.
    /// </summary>
    sealed class Flight { public Task<BitmapImage?> Work = null!; public int Users; public readonly CancellationTokenSource Stop = new(); }
    /// <summary>
    /// Cookies and redirects are off, so a redirect response fails EnsureSuccessStatusCode and is
    /// treated as a failure.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(18) };
    /// <summary>
    /// Guards Memory, Order, _cost and Flights; Failed is a concurrent dictionary used outside this
    /// lock.
    /// </summary>
    static readonly object Gate = new();
    static readonly Dictionary<string, Cached> Memory = new();
    /// <summary>
    /// Holds the least recently used key first; Peek and Remember move a key to the end.
    /// </summary>
    static readonly LinkedList<string> Order = new();
    private static string Key(Uri uri, int width, string? scope) => ArtworkIdentity.Key(uri, scope!) + "|" + ArtworkIdentity.Width(width);
    /// <summary>
    /// Returns the exact width if it is cached, otherwise the first cached size of the same artwork
    /// it finds, and marks whichever it returns as recently used.
    /// </summary>
    public static BitmapImage? Peek(Uri uri, int width, string? scope)
    {
        lock (Gate)
        {
            var key = Key(uri, width, scope);
            if (!Memory.TryGetValue(key, out var found))
            {
                var match = Memory.FirstOrDefault(p => p.Key.StartsWith(ArtworkIdentity.Key(uri, scope!) + "|", StringComparison.Ordinal));
                key = match.Key; found = match.Value;
            }
            if (found is null) return null;
            Order.Remove(key); Order.AddLast(key);
            return found.Image;
        }
    }
    public static bool ExactCached(Uri uri, int width, string? scope) { lock (Gate) return Memory.ContainsKey(Key(uri, width, scope)); }
    private static BitmapImage? Exact(Uri uri, int width, string? scope)
    {
        lock (Gate) return Memory.TryGetValue(Key(uri, width, scope), out var found) ? found.Image : null;
    }
    /// <summary>
    /// Checks the exact size in memory, then the disk cache, promoting a disk hit to memory. Only
    /// then does it fall back to any other cached size, so the result may have a different
    /// resolution.
    /// </summary>
    public static async Task<BitmapImage?> CachedOnlyAsync(Uri uri, int width, string? scope, CancellationToken token)
    {
        var memory = Exact(uri, width, scope); if (memory is not null) return memory;
        var disk = await PosterFileCache.ReadAsync(uri, width, token, scope);
        if (disk is not null) Remember(uri, width, scope, disk);
        return disk ?? Peek(uri, width, scope);
    }
    /// <summary>
    /// Versioned URLs are never stale. Otherwise the disk cache decides first, and a memory entry
    /// of any size older than seven days also counts as stale.
    /// </summary>
    public static bool Stale(Uri uri, string? scope)
    {
        if (ArtworkIdentity.Versioned(uri)) return false;
        if (PosterFileCache.Stale(uri, scope)) return true;
        lock (Gate) return Memory.Any(p => p.Key.StartsWith(ArtworkIdentity.Key(uri, scope!) + "|", StringComparison.Ordinal) && p.Value.Written < DateTimeOffset.UtcNow.AddDays(-7));
    }
    static readonly Dictionary<string, Flight> Flights = new();
    /// <summary>
    /// Returns at once on a fresh exact hit. Otherwise the cached or fallback image is returned
    /// when the URL is marked missing, is inside its failure backoff, or the download yields null.
    /// </summary>
    public static async Task<BitmapImage?> LoadAsync(Uri uri, int width, string? scope, ArtworkLoadGate scheduler, CancellationToken token, bool referer = false)
    {
        var cached = await CachedOnlyAsync(uri, width, scope, token);
        if (cached is not null && ExactCached(uri, width, scope) && !Stale(uri, scope)) return cached;
        if (PosterFileCache.Missing(uri, scope)) return cached;
        var key = Key(uri, width, scope);
        if (Failed.TryGetValue(key, out var until) && until > DateTimeOffset.UtcNow) return cached;
        Flight flight;
        lock (Gate)
        {
            // Only the first caller for a key creates the flight and starts FetchAsync; later
            // callers join it, so concurrent requests for the same size make one download.
            if (!Flights.TryGetValue(key, out flight!)) { flight = new(); Flights[key] = flight; flight.Work = FetchAsync(uri, width, scope, scheduler, referer, flight.Stop.Token); }
            flight.Users++;
        }
        // WaitAsync lets this caller stop waiting on its own token without cancelling the shared
        // download. The finally block lowers the user count, and the last user removes the flight
        // and cancels it if it is still running.
        try { return await flight.Work.WaitAsync(token) ?? cached; }
        finally { lock (Gate) { if (--flight.Users == 0) { Flights.Remove(key); if (!flight.Work.IsCompleted) flight.Stop.Cancel(); } } }
    }
    static async Task<BitmapImage?> FetchAsync(Uri uri, int width, string? scope, ArtworkLoadGate scheduler, bool referer, CancellationToken token)
    {
        var key = Key(uri, width, scope);
        try
        {
            // The lease holds one of the gate's slots to the end of the method, covering the
            // download, the decode and the disk save.
            using var _ = await scheduler.AcquireAsync(token);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (referer) request.Headers.Referrer = new("https://tracker.example/");
            PublicArtworkRequest.Apply(request);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Not-found responses are recorded as missing instead of entering the 60-second
            // failure backoff.
            if ((int)response.StatusCode is 404 or 410) { await PosterFileCache.MarkMissingAsync(uri, scope!); return null; }
            response.EnsureSuccessStatusCode();
            // A declared length over the limit is rejected before any reading. The loop below
            // enforces the same 24,000,000-byte limit on bodies that give no length or understate
            // it.
            if (response.Content.Headers.ContentLength > 24_000_000) throw new IOException("Artwork too large");
            using var output = new MemoryStream();
            using (var stream = await response.Content.ReadAsStreamAsync(token))
            {
                byte[] buffer = new byte[32 * 1024];
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, token);
                    if (read == 0) break;
                    if (output.Length + read > 24_000_000) throw new IOException("Artwork too large");
                    output.Write(buffer, 0, read);
                }
            }
            var bytes = output.ToArray();
            // Decoding comes before saving, so bytes that cannot be decoded go to the failure
            // handler and are never written to disk.
            var image = await PosterFileCache.DecodeAsync(bytes, width, token);
            await PosterFileCache.SaveAsync(uri, bytes, scope!);
            Remember(uri, width, scope, image);
            return image;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return null; }
        catch { if (Failed.Count > 2000) Failed.Clear(); Failed[key] = DateTimeOffset.UtcNow.AddSeconds(60); return null; }
    }
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> Failed = new();
    private static long _cost;
    internal static (int Count, long Cost) InspectionStats { get { lock (Gate) return (Memory.Count, _cost); } }
    internal static void InspectionClear() { lock (Gate) { Memory.Clear(); Order.Clear(); _cost = 0; Failed.Clear(); } }
    /// <summary>
    /// Always stores under the 320 width bucket.
    /// </summary>
    internal static void InspectionRemember(Uri uri, string? scope, BitmapImage image) => Remember(uri, 320, scope, image);
    /// <summary>
    /// Replaces any entry for the key and adjusts the running cost. It then evicts from the least
    /// recently used end until no more than 500 entries and 128 MiB remain.
    /// </summary>
    static void Remember(Uri uri, int width, string? scope, BitmapImage image)
    {
        lock (Gate)
        {
            var key = Key(uri, width, scope);
            if (Memory.Remove(key, out var old)) _cost -= old.Cost;
            Order.Remove(key); Order.AddLast(key);
            // Counts four bytes per pixel, so a 640 x 960 image costs 2,457,600 bytes.
            long cost = (long)image.PixelWidth * image.PixelHeight * 4;
            Memory[key] = new(image, cost, DateTimeOffset.UtcNow); _cost += cost;
            while (Memory.Count > 500 || _cost > 128L * 1024 * 1024)
            {
                if (Order.First is not { } first) return;
                Order.RemoveFirst(); if (Memory.Remove(first.Value, out var evicted)) _cost -= evicted.Cost;
            }
        }
    }
}

/// <summary>
/// Throttles artwork downloads so that at most three run at once, each after 220 ms have passed
/// without a Moved call. It is attached with value inheritance, so setting it on a container gives
/// every descendant the same gate.
/// </summary>
public sealed class ArtworkLoadGate
{
    public static readonly DependencyProperty GateProperty = DependencyProperty.RegisterAttached(
        "Gate", typeof(ArtworkLoadGate), typeof(ArtworkLoadGate), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    public static void SetGate(DependencyObject obj, ArtworkLoadGate gate) => obj.SetValue(GateProperty, gate);
    public static ArtworkLoadGate? GetGate(DependencyObject obj) => (ArtworkLoadGate?)obj.GetValue(GateProperty);
    public static ArtworkLoadGate Shared { get; } = new();
    long _lastMove;
    /// <summary>
    /// Each call restarts the quiet period.
    /// </summary>
    public void Moved() => Interlocked.Exchange(ref _lastMove, Stopwatch.GetTimestamp());
    /// <summary>
    /// Loops because Moved may be called again during the delay, and returns at once if 220 ms have
    /// already passed.
    /// </summary>
    public async Task IdleAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var remaining = TimeSpan.FromMilliseconds(220) - Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastMove));
            if (remaining <= TimeSpan.Zero) return;
            await Task.Delay(remaining, token);
        }
    }
    /// <summary>
    /// Idles both before queuing and after getting a slot, since movement can resume while waiting.
    /// If the second wait is cancelled, the slot is released before rethrowing.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken token)
    {
        await IdleAsync(token);
        await _slots.WaitAsync(token);
        try { await IdleAsync(token); return new Lease(_slots); } catch { _slots.Release(); throw; }
    }
    readonly SemaphoreSlim _slots = new(3);
    /// <summary>
    /// Interlocked.Exchange clears the reference, so only the first Dispose releases the slot.
    /// </summary>
    sealed class Lease(SemaphoreSlim gate) : IDisposable { SemaphoreSlim? _gate = gate; public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release(); }
}
