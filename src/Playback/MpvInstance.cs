/*
 * Wraps one embedded libmpv player: the constructor sets its options, starts it inside a host
 * window handle, and opens a named-pipe IPC channel whose connection finishes in the background.
 * Most public commands wait on that connection through EnsureIpcAsync and then send JSON commands
 * over the pipe. Volume and snapshot reads instead call the native handle directly. A background
 * loop polls the audio output every two seconds to detect passthrough, restore PCM volume, and
 * pause when a chosen device vanishes. Every audio change and poll takes the same semaphore, so a
 * change and a poll never run against the engine at the same time.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Playback;

internal sealed class MpvInstance : IDisposable
{
    /// <summary>
    /// Set by the polling refresh and read by SetVolume and IsBitstream from other threads; true
    /// only while encoded audio is leaving through the wasapi output.
    /// </summary>
    private volatile bool _bitstream;
    /// <summary>
    /// Serializes audio configuration, speed changes and polling; it is not reentrant, so public
    /// methods release it before their forced refresh.
    /// </summary>
    private readonly SemaphoreSlim _audioLock = new(1, 1);
    private PlayerPreferences _audioPreferences = PlayerPreferences.Load();
    /// <summary>
    /// A stored speed that is not finite becomes 1, and a finite one is clamped, so 5 becomes 4 and
    /// 0.1 becomes 0.25.
    /// </summary>
    private double _audioSpeed = double.IsFinite(PlayerPreferences.Load().Speed)
        ? Math.Clamp(PlayerPreferences.Load().Speed, .25, 4) : 1;
    private Task _audioObserver;
    private readonly CancellationTokenSource _audioLifetime = new();
    private string _audioStatus = "等待音频输出协商";
    /// <summary>
    /// _wasEncoded holds the previous poll's bitstream state, and _pcmVolume is the volume saved on
    /// entering passthrough so it can be restored on leaving it.
    /// </summary>
    private bool _wasEncoded; private double _pcmVolume = 100;
    private long _lastAudioPoll;
    public bool IsBitstream => _bitstream;
    /// <summary>
    /// Reads back the flag LoadAsync stores for the current source: true while it is a 127.0.0.1
    /// address (the media relay).
    /// </summary>
    public bool IsLoopback => ReadFlag("user-data/obvirel-source-loopback");
    public string AudioStatus => _audioStatus;
    /// <summary>
    /// "auto" is sent to the engine as the device name "wasapi"; any other stored value is passed
    /// through unchanged.
    /// </summary>
    private string SelectedDevice => _audioPreferences.AudioDevice == "auto" ? "wasapi" : _audioPreferences.AudioDevice;
    private async Task ObserveAudioAsync()
    {
        try
        {
            // Polling only starts once the pipe has connected; if the connection fails, the
            // catch-all below ends the loop silently.
            await _connectTask;
            while (!_audioLifetime.IsCancellationRequested)
            {
                await Task.Delay(2000, _audioLifetime.Token);
                // A failed poll only replaces the status text and the loop keeps running;
                // cancellation from Dispose ends the loop through Task.Delay.
                try { await RefreshAudioAsync(); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                { _audioStatus = "音频状态暂不可用，请打开解码信息检查设备"; }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }
    public async Task ConfigureAudioAsync(PlayerPreferences preferences)
    {
        await _audioLock.WaitAsync();
        try
        {
            await EnsureIpcAsync(CancellationToken.None);
            PlayerPreferences old = _audioPreferences;
            _audioPreferences = preferences;
            // Exclusive mode and the spdif codec list are set before reopening the track, so the
            // rebuilt output chain picks them up; the codec list depends on the current speed.
            await AudioSet("audio-exclusive", preferences.ExclusivePcm);
            await AudioSet("audio-spdif", AudioOutputPolicy.Codecs(
                preferences.AutomaticPassthrough, _audioSpeed, preferences.PassthroughCodecs));
            // The device is only resent when it actually changed, which avoids needlessly
            // switching the output.
            if (old.AudioDevice != preferences.AudioDevice)
                await AudioSet("audio-device", SelectedDevice);
            await ReopenAudioAsync();
        }
        finally { _audioLock.Release(); }
        // Runs after the lock is released, because a refresh that found the semaphore still held
        // would return without polling.
        await RefreshAudioAsync(true);
    }
    private Task<JsonElement> AudioSet(string name, object value) =>
        _ipc.CommandAsync(CancellationToken.None, "set_property", name, value);
    private async Task ReopenAudioAsync()
    {
        // 重新打开音轨会重建输出链。
        JsonElement aid = await GetOptionalAsync("aid");
        // When aid is "no" or cannot be read, no track is active and nothing is reopened.
        if (aid.ValueKind == JsonValueKind.Number)
        { await AudioSet("aid", "no"); await AudioSet("aid", aid.GetInt32()); }
    }
    public async Task SetSpeedWithAudioAsync(object value)
    {
        double speed = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        // Checked before taking the lock, so an out-of-range speed such as 4.5 throws without
        // touching the engine.
        if (!double.IsFinite(speed) || speed is < .25 or > 4)
            throw new InvalidOperationException("播放速度必须为 0.25–4 倍。");
        await _audioLock.WaitAsync();
        try
        {
            await EnsureIpcAsync(CancellationToken.None);
            string codecs = AudioOutputPolicy.Codecs(
                _audioPreferences.AutomaticPassthrough, speed, _audioPreferences.PassthroughCodecs);
            // The codec list is recomputed for the new speed and applied before the speed itself.
            await AudioSet("audio-spdif", codecs);
            await AudioSet("speed", speed);
            // Only crossing the 1x boundary forces a reopen: 1.0 to 1.5 gives true != false and
            // reopens, while 1.5 to 2.0 gives false != false and does not.
            bool normalBoundaryChanged = (Math.Abs(_audioSpeed - 1) < .001)
                != (Math.Abs(speed - 1) < .001);
            _audioSpeed = speed;
            if (normalBoundaryChanged) await ReopenAudioAsync();
        }
        finally { _audioLock.Release(); }
        await RefreshAudioAsync(true);
    }
    private async Task<JsonElement> GetOptionalAsync(string name)
    {
        // A property the engine rejects reads as a default element whose ValueKind is Undefined,
        // so callers can test for it without catching.
        try { return await _ipc.CommandAsync(CancellationToken.None, "get_property", name); }
        catch (InvalidOperationException) { return default; }
    }
    private async Task<string> AudioTextAsync(string name)
    { JsonElement value = await GetOptionalAsync(name); return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : ""; }
    public async Task RefreshAudioAsync(bool force = false)
    {
        // Unforced calls within 1500 ms of the last poll are skipped, so the 2-second loop and ad
        // hoc callers do not flood the pipe.
        if (!force && Environment.TickCount64 - _lastAudioPoll < 1500) return;
        // A zero timeout means a refresh never waits; if a configuration change holds the lock,
        // this poll is simply dropped.
        if (!await _audioLock.WaitAsync(0)) return;
        try
        {
            _lastAudioPoll = Environment.TickCount64;
            await EnsureIpcAsync(CancellationToken.None);
            if (_audioPreferences.AudioDevice != "auto")
            {
                JsonElement devices = await GetOptionalAsync("audio-device-list");
                // The device check runs only when the list came back as an array; if it could not
                // be read, playback is not paused.
                if (devices.ValueKind == JsonValueKind.Array && !devices.EnumerateArray()
                        .Any(d => d.TryGetProperty("name", out JsonElement n)
                            && n.GetString() == _audioPreferences.AudioDevice))
                {
                    await AudioSet("pause", true);
                    _audioStatus = "所选音频设备已断开，已暂停；请连接设备或在播放设置中切换输出";
                    // Passthrough is cleared here, but _wasEncoded is left as it was, so the next
                    // successful poll still restores the saved volume.
                    _bitstream = false;
                    return;
                }
            }
            string format = await AudioTextAsync("audio-out-params/format");
            string codec = await AudioTextAsync("audio-codec-name");
            string output = await AudioTextAsync("current-ao");
            // Passthrough counts only when the output format is an encoded one and the active
            // output is wasapi; an encoded format on another output stays false.
            _bitstream = AudioOutputPolicy.IsEncoded(format) && output == "wasapi";
            // Example: on entering passthrough at volume 60, 60 is saved and the engine is set to
            // 100 so the bitstream is not scaled; when PCM returns, 60 is restored.
            if (_bitstream && !_wasEncoded)
            {
                // A refresh that resumes after Dispose finds the handle zeroed and stops here.
                if (_context == IntPtr.Zero) return;
                _pcmVolume = ReadDouble("volume");
                await AudioSet("volume", 100);
            }
            else if (!_bitstream && _wasEncoded)
                await AudioSet("volume", _pcmVolume);
            _wasEncoded = _bitstream;
            _audioStatus = AudioOutputPolicy.Describe(
                codec, format, output, _audioPreferences.AutomaticPassthrough, _audioSpeed);
        }
        finally { _audioLock.Release(); }
    }
    public event Action<string> PlaybackEvent;
    internal Guid InstanceIdentity { get; } = Guid.NewGuid();
    private IntPtr _context;
    private readonly MpvIpc _ipc;
    private readonly Task _connectTask;
    public MpvInstance(IntPtr hostWindow, string videoOutput)
    {
        // A fresh GUID makes the pipe name unique per instance, so several players can run side by
        // side.
        string pipeName = $"ObviRelMpv-{Guid.NewGuid():N}";
        _context = MpvNative.mpv_create();
        if (_context == IntPtr.Zero) throw new InvalidOperationException("libmpv 无法创建播放器实例。");
        try
        {
            // 不加载用户configuration和外部脚本；libmpv 只服务本程序窗口。
            SetOption("config", "no"); SetOption("load-scripts", "no");
            SetOption("curl-enabled", "no"); SetOption("http-proxy", "");
            SetOption("user-agent", "PelleNor/0.7.0");
            SetOption("tls-verify", "yes");
            SetOption("network-timeout", "20"); SetOption("ytdl", "no");
            // Passing the host window handle makes the engine draw into the app's window instead
            // of opening its own.
            SetOption("wid", hostWindow.ToInt64().ToString());
            SetOption("vo", videoOutput);
            SetOption("gpu-api", "d3d11"); SetOption("hwdec", "auto-safe");
            SetOption("cache", "yes"); SetOption("demuxer-max-bytes", "256MiB");
            SetOption("demuxer-max-back-bytes", "64MiB");
            SetOption("keep-open", "yes"); SetOption("force-window", "yes");
            SetOption("input-ipc-server", @"\\.\pipe\" + pipeName);
            SetOption("input-default-bindings", "no"); SetOption("input-vo-keyboard", "no");
            SetOption("osc", "no"); SetOption("osd-level", "1");
            SetOption("sub-auto", "fuzzy");
            SetOption("alang", "chi,zho,zh,en,ja"); SetOption("slang", "chi,zho,zh,en");
            // Matches the 0–130 clamp in SetVolume.
            SetOption("volume-max", "130");
            SetOption("audio-device", SelectedDevice);
            SetOption("audio-exclusive", _audioPreferences.ExclusivePcm ? "yes" : "no");
            SetOption("audio-spdif", AudioOutputPolicy.Codecs(
                _audioPreferences.AutomaticPassthrough, _audioSpeed,
                _audioPreferences.PassthroughCodecs));
            SetOption("speed", _audioSpeed.ToString(CultureInfo.InvariantCulture));
            SetOption("target-colorspace-hint", "yes");
            SetOption("tone-mapping", "bt.2390");
            // All options above must be set before initialization; the IPC server option only
            // takes effect once the engine is initialized.
            int code = MpvNative.mpv_initialize(_context);
            if (code < 0) throw NativeFailure("libmpv 初始化", code);
            _ipc = new MpvIpc(pipeName);
            _ipc.PlaybackEvent += message => PlaybackEvent?.Invoke(message);
            // The connection is started but not awaited, so the constructor returns at once and
            // later calls wait for it through EnsureIpcAsync.
            _connectTask = _ipc.ConnectAsync();
            _audioObserver = ObserveAudioAsync();
        }
        catch
        {
            // Any failed option or initialization step destroys the half-built native handle
            // before rethrowing, so a failed constructor does not leave an engine running.
            if (_context != IntPtr.Zero)
            {
                MpvNative.mpv_terminate_destroy(_context);
                _context = IntPtr.Zero;
            }
            throw;
        }
    }
    public async Task LoadAsync(string source, double startSeconds = 0, CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.CommandAsync(cancellationToken, "set_property",
            "user-data/obvirel-source-loopback", Uri.TryCreate(source, UriKind.Absolute, out Uri u) && u.Host == "127.0.0.1");
        await _ipc.LoadAsync(source, startSeconds, cancellationToken);
        // The refresh is forced because the new file may change codec and output format.
        await RefreshAudioAsync(true);
    }

    public async Task TogglePauseAsync(CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.CommandAsync(cancellationToken, "cycle", "pause");
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.CommandAsync(cancellationToken, "stop");
    }

    public async Task SeekAsync(double seconds, bool absolute = false,
        CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.CommandAsync(cancellationToken, "seek", seconds,
            absolute ? "absolute+exact" : "relative+exact");
    }

    public async Task<IReadOnlyList<MpvTrack>> GetTracksAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        return await _ipc.GetTracksAsync(cancellationToken);
    }

    public async Task SelectTrackAsync(string type, int? id,
        CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.SetTrackAsync(type, id, cancellationToken);
    }

    public async Task AddSubtitleAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.AddSubtitleAsync(path, cancellationToken);
    }

    public async Task AddAudioAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.AddAudioAsync(path, cancellationToken);
    }



    public async Task CycleTrackAsync(string type, CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        // Any type other than "audio", including "video", cycles subtitles.
        string cycleType = type == "audio" ? "audio" : "sub";
        await _ipc.CommandAsync(cancellationToken, "cycle", cycleType);
    }

    public async Task ShowDiscMenuAsync(CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.CommandAsync(cancellationToken, "discnav", "menu");
    }

    public async Task SetMuteAsync(bool muted, CancellationToken cancellationToken = default)
    {
        await EnsureIpcAsync(cancellationToken);
        await _ipc.CommandAsync(cancellationToken, "set_property", "mute", muted);
    }

    public void SetVolume(double volume)
    {
        EnsureAlive();
        // While passthrough is active, volume requests are ignored and the engine stays at the 100
        // set by the refresh.
        if (_bitstream) return; // 直通路径由设备自身控制音量。
        volume = Math.Clamp(volume, 0, 130);
        // Unlike the other commands, this call goes straight to the native handle, so it does not
        // wait for the pipe.
        int code = MpvNative.mpv_set_property(
            _context, "volume", MpvFormat.Double, ref volume);
        if (code < 0) throw NativeFailure("设置音量", code);
    }

    public MpvSnapshot ReadSnapshot()
    {
        EnsureAlive();
        return new MpvSnapshot(ReadDouble("time-pos"), ReadDouble("duration"),
            ReadDouble("volume"), ReadFlag("pause"), ReadFlag("mute"));
    }

    private double ReadDouble(string property)
    {
        double value = 0;
        // A failed read or a non-finite value gives 0, and negative results are raised to 0, so
        // the snapshot never holds NaN or a negative time.
        return MpvNative.mpv_get_property(_context, property, MpvFormat.Double, ref value) >= 0
            && double.IsFinite(value) ? Math.Max(0, value) : 0;
    }

    private bool ReadFlag(string property)
    {
        int value = 0;
        return MpvNative.mpv_get_property_flag(
            _context, property, MpvFormat.Flag, ref value) >= 0 && value != 0;
    }

    private async Task EnsureIpcAsync(CancellationToken cancellationToken)
    {
        EnsureAlive();
        try
        {
            // Waits up to 10 seconds; a caller's cancellation still throws
            // OperationCanceledException, and a failed connection rethrows its own error.
            await _connectTask.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("libmpv 控制管道连接超时，请检查播放器运行库。");
        }
    }

    private void SetOption(string name, string value)
    {
        int code = MpvNative.mpv_set_option_string(_context, name, value);
        if (code < 0) throw NativeFailure($"设置 libmpv 选项 {name}", code);
    }

    private static InvalidOperationException NativeFailure(string action, int code)
    {
        IntPtr message = MpvNative.mpv_error_string(code);
        // When the engine returns no error string, the message falls back to the numeric code
        // alone.
        string text = message == IntPtr.Zero ? $"错误码 {code}" : Marshal.PtrToStringUTF8(message);
        return new InvalidOperationException($"{action}失败：{text}（{code}）。");
    }

    private void EnsureAlive()
    {
        // A zero handle marks both a disposed instance and a failed construction.
        if (_context == IntPtr.Zero) throw new ObjectDisposedException(nameof(MpvInstance));
    }

    public void Dispose()
    {
        // Cancelling first stops the polling loop before the native handle it reads is destroyed.
        _audioLifetime.Cancel();
        if (_context != IntPtr.Zero)
        {
            MpvNative.mpv_terminate_destroy(_context);
            _context = IntPtr.Zero;
        }
        _ipc.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }


    public async Task<JsonElement> GetPropertyAsync(string name)
    {
        await EnsureIpcAsync(CancellationToken.None);
        return await _ipc.CommandAsync(CancellationToken.None, "get_property", name);
    }

    public async Task SetPropertyAsync(string name, object value)
    {
        // Speed is routed through SetSpeedWithAudioAsync so its range check, codec list and track
        // reopen are applied no matter which entry point is used.
        if (name == "speed") { await SetSpeedWithAudioAsync(value); return; }
        await EnsureIpcAsync(CancellationToken.None);
        await _ipc.CommandAsync(CancellationToken.None, "set_property", name, value);
    }

    public async Task<string> GetDiagnosticsAsync()
    {
        await EnsureIpcAsync(CancellationToken.None);
        // Forcing a refresh first makes the status line below current, not up to 1.5 seconds old.
        await RefreshAudioAsync(true);
        List<string> lines = ["音频输出: " + AudioStatus];
        foreach (string name in new[]
        {
            "mpv-version", "ffmpeg-version", "libplacebo-version", "hwdec-current",
            "video-codec", "audio-codec", "audio-codec-name", "audio-device",
            "audio-spdif", "audio-exclusive",
            "audio-params/format", "audio-out-params/format",
            "audio-out-params/samplerate",
            "video-params/gamma", "video-params/colormatrix", "video-params/primaries",
            "video-out-params/gamma", "video-out-params/primaries",
            "audio-params/channel-count", "audio-out-params/channels",
            "current-vo", "current-ao",
            "demuxer-cache-duration", "paused-for-cache",
            "container-fps", "estimated-vf-fps", "display-fps",
            "decoder-frame-drop-count", "frame-drop-count", "mistimed-frame-count",
            "vo-delayed-frame-count"
        })
        {
            // Each property is fetched on its own, so one the engine rejects shows as a dash
            // without ending the report.
            try
            {
                JsonElement value = await _ipc.CommandAsync(CancellationToken.None, "get_property", name);
                lines.Add($"{name}: {value}");
            }
            catch (InvalidOperationException) { lines.Add(name + ": —"); }
        }
        return string.Join(Environment.NewLine, lines);
    }

}

/// <summary>
/// Built by ReadSnapshot, so every double is finite and at least 0, and a failed read appears as 0
/// or false.
/// </summary>
public sealed record MpvSnapshot(double Time, double Duration,
    double Volume, bool Paused, bool Muted);
