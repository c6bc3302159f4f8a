/*
 * Drives an mpv player over a Windows named pipe using its JSON IPC protocol: each command goes
 * out as one JSON line tagged with a request id, and a single background read loop matches replies
 * to waiting callers and reacts to player events. ConnectAsync must run first, because it creates
 * the reader and writer and starts that loop; until then CommandAsync throws. LoadAsync builds on
 * CommandAsync and shares two completion sources with the read loop. It uses them to wait first
 * for the file to load and then for playback to restart at the requested position. Warning log
 * lines are collected with URLs masked, so a load failure can report its cause.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Playback;

internal sealed class MpvIpc(string pipeName) : IAsyncDisposable
{
    /// <summary>
    /// The server name "." means the pipe is on the local machine.
    /// </summary>
    private readonly NamedPipeClientStream _pipe = new(
        ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Serializes writes so the JSON lines of concurrent commands cannot interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Maps request id to waiter; an entry exists only while its caller waits, so a late reply to a
    /// timed-out request finds nothing and is dropped.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, TaskCompletionSource<JsonElement>>
        _pending = new();
    /// <summary>
    /// Allows one load at a time, because _loading and _restarted hold the state of a single load.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private Task? _readTask;
    public event Action<string>? PlaybackEvent;
    /// <summary>
    /// Incremented atomically before use, so the first request id is 1.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Non-null only inside LoadAsync; the read loop completes it on file-loaded and faults it on
    /// an end-file error.
    /// </summary>
    private TaskCompletionSource<bool>? _loading;
    /// <summary>
    /// Completed on the first playback-restart after the file has loaded, meaning playback actually
    /// began at the start position.
    /// </summary>
    private TaskCompletionSource<bool>? _restarted;
    /// <summary>
    /// Warning lines gathered since the last LoadAsync began, trimmed to the last 1200 characters.
    /// </summary>
    private string _lastLoadError = "";

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Waits up to 8000 ms for the player to create the pipe; if it does not, the connect
        // throws instead of hanging.
        await _pipe.ConnectAsync(8000, cancellationToken).ConfigureAwait(false);
        // No byte order mark, which would otherwise precede and corrupt the first JSON line.
        var encoding = new UTF8Encoding(false);
        // leaveOpen keeps the pipe alive when the reader or writer is disposed; DisposeAsync
        // closes the pipe itself.
        _reader = new StreamReader(_pipe, encoding, false, 4096, leaveOpen: true);
        // AutoFlush sends each line at once; buffered commands would get no reply and run into the
        // 15-second timeout.
        _writer = new StreamWriter(_pipe, encoding, 4096, leaveOpen: true) { AutoFlush = true };
        // Deliberately not awaited; the loop runs until the pipe closes.
        _readTask = ReadLoopAsync();
    }

    public async Task LoadAsync(string source, double startSeconds, CancellationToken cancellationToken)
    {
        await _loadLock.WaitAsync(cancellationToken);
        try
        {
            // Stops the current file and turns on warn-level log events before this load's waiters
            // exist.
            await CommandAsync(cancellationToken, "stop");
            await CommandAsync(cancellationToken, "request_log_messages", "warn");
            // Cleared so a failure message describes only this load.
            _lastLoadError = "";
            // Asynchronous continuations keep the read loop from running this method inline on its
            // own thread, so it can keep reading.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _loading = loaded;
            var restarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _restarted = restarted;
            try
            {
                // Negative starts are clamped to 0, and the invariant culture writes 90.5 as
                // "90.5", never "90,5".
                var options = new Dictionary<string, string>
                {
                    ["start"] = Math.Max(0, startSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                await CommandAsync(cancellationToken, "set_property", "pause", false);
                // The dictionary is sent as per-file options, so the start position applies only
                // to this file.
                await CommandAsync(cancellationToken, "loadfile", source, "replace", -1, options);
                // Waits up to 60 s for file-loaded; an end-file error faults this task and
                // rethrows its IOException here.
                await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken);
                await CommandAsync(cancellationToken, "set_property", "pause", false);
                // Seek retry, run only for a positive start: at most two 8-second waits. Example:
                // start 120, no restart after 8 s, player seeking and unpaused, so an exact
                // absolute seek to 120 is sent again.
                for (int attempt = 0; startSeconds > 0 && attempt < 2 && !restarted.Task.IsCompleted; attempt++)
                {
                    await Task.WhenAny(restarted.Task,
                        Task.Delay(TimeSpan.FromSeconds(8), cancellationToken));
                    // Cancelling the delay does not make WhenAny throw, so cancellation is checked
                    // explicitly.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (restarted.Task.IsCompleted)
                        break;
                    var seeking = await CommandAsync(cancellationToken, "get_property", "seeking");
                    var paused = await CommandAsync(cancellationToken, "get_property", "pause");
                    // Re-seeks only when the player is stuck seeking while playing; a paused
                    // player is left alone.
                    if (seeking.ValueKind is JsonValueKind.True && paused.ValueKind is JsonValueKind.False)
                        await CommandAsync(cancellationToken, "seek", startSeconds, "absolute+exact");
                }
                // Last wait, up to 45 s; it returns at once if the restart already arrived.
                await restarted.Task.WaitAsync(TimeSpan.FromSeconds(45), cancellationToken);
            }
            finally
            {
                // Cleared so events from later files, and the read loop's shutdown, leave these
                // finished sources untouched.
                _loading = null;
                _restarted = null;
            }
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// The first argument is the command name; all arguments are sent as one JSON array.
    /// </summary>
    public async Task<JsonElement> CommandAsync(CancellationToken cancellationToken, params object?[] command)
    {
        if (_writer is null)
            throw new InvalidOperationException($"mpv IPC 管道 {pipeName} 尚未连接。");
        var id = Interlocked.Increment(ref _nextId);
        var completion = new TaskCompletionSource<JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pending.TryAdd(id, completion))
            throw new InvalidOperationException("mpv IPC 请求编号重复。");
        try
        {
            // The anonymous object serializes as {"command":[...],"request_id":n}.
            var request = JsonSerializer.Serialize(new { command, request_id = id });
            await _writeLock.WaitAsync(cancellationToken);
            try { await _writer.WriteLineAsync(request.AsMemory(), cancellationToken); }
            finally { _writeLock.Release(); }
            // The result is the reply's data field, or a default (undefined) element when there is
            // none. A timeout or cancellation throws, and the finally removes the entry.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    public async Task<IReadOnlyList<MpvTrack>> GetTracksAsync(CancellationToken cancellationToken = default)
    {
        var tracks = await CommandAsync(cancellationToken, "get_property", "track-list");
        if (tracks.ValueKind != JsonValueKind.Array)
            return [];
        var result = new List<MpvTrack>();
        foreach (var item in tracks.EnumerateArray())
        {
            var id = Integer(item, "id");
            var type = String(item, "type");
            // Skips video tracks and malformed entries; a missing id reads as 0.
            if (id <= 0 || type is not ("audio" or "sub"))
                continue;
            result.Add(new MpvTrack(
                id, type, String(item, "lang"), String(item, "title"),
                String(item, "codec"), Boolean(item, "default"),
                Boolean(item, "selected"), Boolean(item, "external"))
            {
                ChannelCount = Integer(item, "demux-channel-count"),
                IsForced = Boolean(item, "forced"),
                IsCommentary = Boolean(item, "commentary")
            });
        }
        return result;
    }

    public Task<JsonElement> SetTrackAsync(string type, int? id,
        CancellationToken cancellationToken = default)
    {
        // Any type other than "audio" selects the subtitle property.
        var property = type == "audio" ? "aid" : "sid";
        // A null id sends "no", which disables that track type.
        return CommandAsync(cancellationToken, "set_property", property, id ?? (object)"no");
    }

    /// <summary>
    /// Adds and selects the file, using its file name as the track title.
    /// </summary>
    public Task<JsonElement> AddSubtitleAsync(string path, CancellationToken cancellationToken = default) =>
        CommandAsync(cancellationToken, "sub-add", path, "select", Path.GetFileName(path), "");

    public Task<JsonElement> AddAudioAsync(string path, CancellationToken cancellationToken = default) =>
        CommandAsync(cancellationToken, "audio-add", path, "select", Path.GetFileName(path), "");

    private async Task ReadLoopAsync()
    {
        try
        {
            // One JSON message per line; a null line at end of stream ends the loop.
            while (await _reader!.ReadLineAsync().ConfigureAwait(false) is { } message)
            {
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;
                if (root.TryGetProperty("event", out var eventName))
                {
                    if (eventName.GetString() == "log-message")
                    {
                        var text = String(root, "text");
                        // Any line that mentions a credential word is dropped whole; only the
                        // remaining lines are kept, with URLs masked.
                        if (!text.Contains("Authorization", StringComparison.OrdinalIgnoreCase)
                            && !text.Contains("Cookie", StringComparison.OrdinalIgnoreCase)
                            && !text.Contains("Token", StringComparison.OrdinalIgnoreCase))
                        {
                            // Masks every http or https address up to the next whitespace.
                            text = Regex.Replace(text, @"https?://\S+", "[媒体地址]");
                            if (!string.IsNullOrWhiteSpace(text))
                                _lastLoadError += " | " + String(root, "prefix") + ": " + text.Trim();
                            // Keeps the tail: a 1500-character log shrinks to its last 1200
                            // characters.
                            if (_lastLoadError.Length > 1200)
                                _lastLoadError = _lastLoadError[^1200..];
                        }
                    }
                    if (eventName.GetString() == "file-loaded")
                    {
                        // TrySetResult does nothing if the load already finished or no load is
                        // active.
                        _loading?.TrySetResult(true);
                        PlaybackEvent?.Invoke("媒体已加载。");
                    }
                    // Requiring the file to be loaded first ties the restart to the new file.
                    if (eventName.GetString() == "playback-restart" &&
                        _loading?.Task.IsCompletedSuccessfully == true)
                        _restarted?.TrySetResult(true);
                    // Faults both waiters, so LoadAsync throws this IOException with the collected
                    // log.
                    if (eventName.GetString() == "end-file" && String(root, "reason") == "error")
                    {
                        var failure = "媒体加载失败：" + String(root, "file_error")
                                       + " · " + _lastLoadError;
                        var exception = new IOException(failure);
                        ClientDiagnostics.Capture("playback", exception, true);
                        _loading?.TrySetException(exception);
                        _restarted?.TrySetException(exception);
                        PlaybackEvent?.Invoke(failure);
                    }
                }
                if (root.TryGetProperty("request_id", out var idValue)
                    && idValue.TryGetInt64(out var id)
                    && _pending.TryGetValue(id, out var completion))
                {
                    var error = root.TryGetProperty("error", out var errorValue) ? errorValue.GetString() : null;
                    // An absent error or "success" counts as success.
                    if (error is not null and not "success")
                        completion.TrySetException(new InvalidOperationException($"mpv 命令失败：{error}"));
                    else
                        completion.TrySetResult(root.TryGetProperty("data", out var data) ? data.Clone() : default);
                }
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure fails every pending command with that exception and ends the
            // loop.
            foreach (var pending in _pending.Values)
                pending.TrySetException(ex);
        }
        finally
        {
            // Runs on every exit, including a normal end of stream, so waiters fail at once
            // instead of timing out.
            _loading?.TrySetException(new IOException("mpv IPC 管道已关闭。"));
            _restarted?.TrySetException(new IOException("mpv IPC 管道已关闭。"));
            foreach (var pending in _pending.Values)
                pending.TrySetException(new IOException("mpv IPC 管道已关闭。"));
        }
    }

    /// <summary>
    /// Like Integer and Boolean, returns a neutral value ("", 0, false) when the property is
    /// missing or of the wrong kind.
    /// </summary>
    private static string String(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    private static int Integer(JsonElement item, string name)
    {
        // Numbers that are not integers or that do not fit an int read as 0.
        return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)
            ? number
            : 0;
    }

    private static bool Boolean(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }

    public async ValueTask DisposeAsync()
    {
        // Closing the pipe first ends the read loop, which is then given up to one second to
        // finish; its errors are ignored.
        _pipe.Dispose();
        if (_readTask is not null)
            try { await _readTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
            catch { }
        // Disposing may try to flush to the closed pipe, so those errors are swallowed.
        try { _writer?.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        try { _reader?.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        _writeLock.Dispose();
    }
}
