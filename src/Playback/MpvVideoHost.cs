/*
 * The WPF element the player draws in: an HwndHost whose child window is handed to one
 * MpvInstance as libmpv's drawing surface. The instance is created once the window exists and
 * again by Reinitialize; a failed start leaves the host not ready and reports the reason through
 * StatusChanged, which also carries the player's own messages onto the UI thread. Every command
 * hands on to the instance; moving the element between panels keeps the window and the instance.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PelleNor.Models;

namespace PelleNor.Playback;

public sealed class MpvVideoHost : HwndHost
{
    private nint _window;
    private MpvInstance? _instance;
    /// <summary>Counts loads in progress, so overlapping PlayAsync calls keep IsLoading true.</summary>
    private int _loads;

    public event Action<string>? StatusChanged;
    public bool IsReady => _instance is not null;
    public bool IsLoading => _loads > 0;
    /// <summary>Changes only when the native player is recreated; null while there is none.</summary>
    public Guid? InstanceIdentity => _instance?.InstanceIdentity;
    public bool IsBitstream => _instance?.IsBitstream == true;
    public bool IsLoopback => _instance?.IsLoopback == true;
    public string AudioStatus => Instance.AudioStatus;

    private MpvInstance Instance => _instance ?? throw new InvalidOperationException("播放器尚未就绪。");

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS
        _window = CreateWindowEx(0, "static", "", 0x40000000 | 0x10000000 | 0x02000000 | 0x04000000,
            0, 0, 1, 1, hwndParent.Handle, 0, 0, 0);
        if (_window == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        Start();
        return new HandleRef(this, _window);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        _instance?.Dispose();
        _instance = null;
        DestroyWindow(hwnd.Handle);
        _window = 0;
    }

    /// <summary>Replaces the native player with a fresh one in the same window.</summary>
    public void Reinitialize()
    {
        _instance?.Dispose();
        _instance = null;
        if (_window != 0) Start();
    }

    private void Start()
    {
        try
        {
            var instance = new MpvInstance(_window, "gpu-next");
            instance.PlaybackEvent += message => Dispatcher.BeginInvoke(() => StatusChanged?.Invoke(message));
            _instance = instance;
            StatusChanged?.Invoke("播放器已就绪。");
        }
        // A missing or broken libmpv must not break the page's layout: the host stays not ready
        // and callers show this message.
        catch (Exception error) { StatusChanged?.Invoke("播放器无法启动：" + error.Message); }
    }

    /// <summary>Moves the element into another panel; the native window is reparented, not rebuilt.</summary>
    public void MoveTo(Panel target)
    {
        if (ReferenceEquals(Parent, target)) return;
        (Parent as Panel)?.Children.Remove(this);
        target.Children.Add(this);
    }

    public async Task PlayAsync(string source, double startSeconds = 0)
    {
        var instance = Instance;
        _loads++;
        try { await instance.LoadAsync(source, startSeconds); }
        finally { _loads--; }
    }

    public MpvSnapshot ReadSnapshot() => Instance.ReadSnapshot();
    public Task StopAsync() => Instance.StopAsync();
    public Task TogglePauseAsync() => Instance.TogglePauseAsync();
    public Task SeekAsync(double seconds, bool absolute = false) => Instance.SeekAsync(seconds, absolute);
    public void SetVolume(double volume) => Instance.SetVolume(volume);
    public Task SetMuteAsync(bool muted) => Instance.SetMuteAsync(muted);

    public Task<IReadOnlyList<MpvTrack>> GetTracksAsync() => Instance.GetTracksAsync();
    public Task SelectTrackAsync(MpvTrack track) => Instance.SelectTrackAsync(track.Type, track.Id);
    public Task SetAudioTrackAsync(int id) => Instance.SelectTrackAsync("audio", id);
    public Task SetSubtitleTrackAsync(int id) => Instance.SelectTrackAsync("sub", id);
    public Task DisableSubtitlesAsync() => Instance.SelectTrackAsync("sub", null);
    public Task AddAudioAsync(string path) => Instance.AddAudioAsync(path);
    public Task AddSubtitleAsync(string path) => Instance.AddSubtitleAsync(path);

    /// <summary>Asks for a subtitle file, then loads and selects it; false when cancelled or refused.</summary>
    public Task<bool> AddSubtitleAsync() => AddPickedAsync("加载外挂字幕",
        "字幕文件|*.srt;*.ass;*.ssa;*.vtt;*.sup;*.sub|所有文件|*.*", AddSubtitleAsync);

    public Task<bool> AddAudioAsync() => AddPickedAsync("加载外挂音轨",
        "音频文件|*.aac;*.ac3;*.dts;*.flac;*.m4a;*.mka;*.mp3;*.ogg;*.opus;*.wav|所有文件|*.*", AddAudioAsync);

    private async Task<bool> AddPickedAsync(string title, string filter, Func<string, Task> add)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return false;
        try { await add(dialog.FileName); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public Task ShowDiscMenuAsync() => Instance.ShowDiscMenuAsync();
    public Task<JsonElement> GetPropertyAsync(string name) => Instance.GetPropertyAsync(name);
    public Task SetPropertyAsync(string name, object value) => Instance.SetPropertyAsync(name, value);
    public Task ConfigureAudioAsync(PlayerPreferences preferences) => Instance.ConfigureAudioAsync(preferences);
    public Task RefreshAudioAsync() => Instance.RefreshAudioAsync();
    public Task<string> GetDiagnosticsAsync() => Instance.GetDiagnosticsAsync();

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);
}
