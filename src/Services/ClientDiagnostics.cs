/*
 * Builds crash and error reports from exceptions and queues them per hashed account in a JSON file
 * for batched upload. ClientDiagnostics holds the current owner key and the enabled flag, turns an
 * exception chain into a ClientDiagnostic, and hands it to a DiagnosticQueue set once through
 * Initialize. The queue trims, de-duplicates and persists reports under one lock, and FlushAsync
 * sends up to three of the owner's reports at a time, keeping the ones the sender does not accept
 * and pushing the next attempt back.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelleNor.Services;

public sealed record ClientDiagnostic(
    string id, string kind, long time, string appVersion, string device, string abi, int processBits,
    string title, string code, string types, string causes, string frames, int? http);

public static class ClientDiagnostics
{
    private static DiagnosticQueue? _queue;
    public static bool Enabled => LocalPreferences.Read("diagnostics.enabled", true);

    internal static void Initialize(DiagnosticQueue queue)
    {
        _queue = queue;
        // Captures made before Initialize are dropped, because _queue is still null.
        _owner = LocalPreferences.Read("diagnostics.owner", "");
    }

    public static void SetEnabled(bool enabled)
    {
        LocalPreferences.Save("diagnostics.enabled", enabled);
        // Turning collection off also empties the stored file, so nothing queued earlier is sent
        // later.
        if (!enabled) _queue?.Clear();
    }

    internal static void SetAccount(long uid)
    {
        // A uid of zero or less gives an empty owner, and FlushAsync never sends for an empty
        // owner.
        var owner = uid > 0 ? OwnerKey(uid) : "";
        if (_owner == owner) return;
        _owner = owner;
        try { LocalPreferences.Save("diagnostics.owner", owner); } catch { }
    }

    internal static string OwnerKey(long uid)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("obvirel-diagnostics:" + uid)));

    public static void Capture(string stage, Exception error, bool playback = false)
    {
        // Any failure here is swallowed so that reporting an error can never throw into the
        // caller.
        try
        {
            if (_queue is null || !Enabled || error is OperationCanceledException) return;
            _queue.Enqueue(_owner, Create(stage, error, playback));
        }
        catch { }
    }

    public static ClientDiagnostic Create(string stage, Exception error, bool playback = false)
    {
        string Limit(string value, int count) => value[..Math.Min(value.Length, count)];
        var types = new List<string>(); var codes = new List<string>(); var frames = new List<string>();
        int? http = null;
        // Walks the InnerException chain, keeping at most eight exceptions, each adding its type,
        // its HResult and up to 24 frames.
        for (var ex = error; ex is not null && types.Count < 8; ex = ex.InnerException!)
        {
            types.Add(ex.GetType().FullName ?? "Exception");
            codes.Add($"0x{ex.HResult:X8}");
            if (ex is HttpRequestException httpError)
            {
                if (httpError.StatusCode is { } status) http = (int)status;
                codes.Add(httpError.HttpRequestError.ToString());
            }
            // An exception that was never thrown has no trace, so the current call stack is used
            // instead, skipping this method's own frame.
            var stack = ex.StackTrace is null
                ? new System.Diagnostics.StackTrace(1, false)
                : new System.Diagnostics.StackTrace(ex, false);
            foreach (var frame in stack.GetFrames().Take(24))
            {
                var method = frame.GetMethod();
                if (method is null) continue;
                frames.Add(method.DeclaringType?.FullName + "." + method.Name);
            }
        }
        // Unknown stages become "client". Kind follows: playback true gives "playback", stage
        // "unhandled" gives "crash", and stage "sync" gives title "client" and kind "error".
        var safeStage = stage is "playback" or "portal" or "emby" or "dispatcher" or "unhandled" or "task" ? stage : "client";
        return new(
            Guid.NewGuid().ToString(), playback ? "playback" : safeStage is "unhandled" or "dispatcher" ? "crash" : "error",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            typeof(ClientDiagnostics).Assembly.GetName().Version?.ToString() ?? "unknown",
            RuntimeInformation.OSDescription, RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.Is64BitProcess ? 64 : 32, safeStage,
            codes[0], Limit(string.Join(" / ", types), 1000), Limit(string.Join(" / ", codes), 1000),
            Limit(string.Join("\n", frames), 8000), http);
    }
    private static string _owner = "";
}

public sealed class DiagnosticQueue
{
    private sealed record Pending(string Owner, ClientDiagnostic Report);
    private sealed record State(List<Pending> Reports, DateTimeOffset NextAttempt);
    private readonly string _path;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private List<Pending> _reports = [];
    private DateTimeOffset _nextAttempt;
    private bool _sending;

    public DiagnosticQueue(string path, Func<DateTimeOffset>? now = null)
    {
        _path = path; _now = now ?? (() => DateTimeOffset.UtcNow);
        try
        {
            // Files over 2,000,000 bytes are ignored and the queue starts empty. A missing file
            // throws an IOException, which is caught the same way.
            if (new FileInfo(path).Length > 2_000_000) return;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
            _reports = state?.Reports ?? []; _nextAttempt = state?.NextAttempt ?? default;
            Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public int Count { get { lock (_gate) return _reports.Count; } }
    public void Clear() { lock (_gate) { _reports.Clear(); Save(); } }
    public void Enqueue(string owner, ClientDiagnostic report)
    {
        lock (_gate)
        {
            Trim();
            // A report matching an existing one for the same owner in title, types, code, http and
            // frames is dropped if it comes within 600,000 ms (ten minutes) of it.
            if (_reports.Any(p => p.Owner == owner && p.Report.title == report.title && p.Report.types == report.types &&
                p.Report.code == report.code && p.Report.http == report.http && p.Report.frames == report.frames &&
                report.time - p.Report.time < 600_000)) return;
            _reports.Add(new(owner, report)); Trim(); Save();
        }
    }
    public async Task FlushAsync(string owner, Func<IReadOnlyList<ClientDiagnostic>, Task<IReadOnlyList<string>>> send)
    {
        Pending[] batch;
        lock (_gate)
        {
            // Only one send runs at a time, and none runs before the back-off time.
            if (_sending || string.IsNullOrEmpty(owner) || _now() < _nextAttempt) return;
            Trim(); batch = _reports.Where(p => p.Owner == owner).Take(3).ToArray();
            if (batch.Length == 0) return;
            // The next attempt is moved four minutes ahead and saved before sending, so a run that
            // stops mid-send still waits before retrying.
            _sending = true; _nextAttempt = _now().AddMinutes(4); Save();
        }
        try
        {
            var accepted = await send(batch.Select(p => p.Report).ToArray());
            var ids = accepted.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only reports from this batch whose ids the sender returned are removed, ignoring
            // case. Reports that were not accepted stay queued.
            lock (_gate) { _reports.RemoveAll(p => batch.Contains(p) && ids.Contains(p.Report.id)); Save(); }
        }
        catch { lock (_gate) { _nextAttempt = _now().AddMinutes(10); Save(); } }
        finally { lock (_gate) _sending = false; }
    }
    private void Trim()
    {
        var cutoff = _now().AddDays(-14).ToUnixTimeMilliseconds();
        // Keeps reports younger than 14 days whose ids parse as GUIDs, then the last 100 in queue
        // order. This also drops null entries read from the file.
        _reports = _reports.Where(p => p is not null && p.Report is not null && Guid.TryParse(p.Report.id, out _) && p.Report.time >= cutoff).TakeLast(100).ToList();
    }
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            // Writing to a temp file and then moving it over the target keeps the earlier file
            // whole if the write fails. I/O errors leave only the in-memory queue.
            File.WriteAllText(temp, JsonSerializer.Serialize(new State(_reports, _nextAttempt)));
            File.Move(temp, _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
