/*
 * Loads saved player preferences into the fields when the window is built, and after the window
 * has loaded asks the playback host for its audio devices and current output status. Saving reads
 * every field with range checks into a fresh preferences object, applies it to the host and only
 * then persists it, so one bad field stops the whole save and its message shows in the status
 * line. A diagnostics button fetches a text report from the host, which is the only shared object.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelleNor.Models;
using PelleNor.Playback;

namespace PelleNor.Views;

public partial class PlayerSettingsWindow : Window
{
    private readonly MpvVideoHost _host;
    /// <summary>
    /// One check box per passthrough codec; each Tag holds the lower-case codec name written back
    /// on save.
    /// </summary>
    private readonly List<CheckBox> _codecs = [];

    public PlayerSettingsWindow(MpvVideoHost host)
    {
        InitializeComponent();
        _host = host;
        var prefs = PlayerPreferences.Load();
        // Invariant culture matches the parse in Read, so 1.5 stays "1.5" rather than "1,5" on
        // comma-decimal locales.
        SpeedBox.Text = prefs.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AudioDelayBox.Text = prefs.AudioDelay.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SubtitleDelayBox.Text = prefs.SubtitleDelay.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ScaleBox.Text = prefs.SubtitleScale.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TextPeakBox.Text = prefs.TextHdrPeak.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ImagePeakBox.Text = prefs.ImageHdrPeak.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PassthroughBox.IsChecked = prefs.AutomaticPassthrough;
        ExclusivePcmBox.IsChecked = prefs.ExclusivePcm;
        foreach (var codec in "ac3,eac3,dts,dts-hd,truehd".Split(','))
        {
            // A codec is checked only if it is an exact item of the saved comma list, so "dts" is
            // not matched by "dts-hd".
            var box = new CheckBox { Content = codec.ToUpperInvariant(), Tag = codec, IsChecked = prefs.PassthroughCodecs.Split(',').Contains(codec), Margin = new Thickness(0, 0, 12, 8) };
            _codecs.Add(box); CodecOptions.Children.Add(box);
        }
        // Device loading is deferred to Loaded, so the constructor never waits on the host.
        Loaded += async (_, _) => await LoadAudioDevicesAsync(prefs);
    }

    private async Task LoadAudioDevicesAsync(PlayerPreferences prefs)
    {
        // "auto" always comes first, so the list is never empty even when the host query fails.
        List<AudioDeviceChoice> choices = [new("auto", "自动识别 · 跟随系统默认输出")];
        try
        {
            var devices = await _host.GetPropertyAsync("audio-device-list");
            foreach (var item in devices.EnumerateArray())
            {
                var name = item.GetProperty("name").GetString() ?? "";
                // Only names starting with "wasapi/" are offered; other outputs are skipped.
                if (!name.StartsWith("wasapi/")) continue;
                var description = item.GetProperty("description").GetString() ?? name;
                choices.Add(new AudioDeviceChoice(name, description));
            }
            await _host.RefreshAudioAsync();
            AudioOutputText.Text = _host.AudioStatus;
        }
        catch (Exception) { AudioOutputText.Text = "打开影片后可读取设备和实际输出状态。"; }
        // Do not silently change a saved hardware preference on the next playback start.
        if (prefs.AudioDevice != "auto" && !choices.Any(d => d.Name == prefs.AudioDevice)) choices.Add(new AudioDeviceChoice(prefs.AudioDevice, "已保存的设备（当前未连接）"));
        AudioDeviceBox.ItemsSource = choices;
        AudioDeviceBox.SelectedValue = prefs.AudioDevice;
    }

    /// <summary>
    /// Rejects non-numbers, NaN, infinity and values outside inclusive [min, max]; Read(SpeedBox,
    /// 0.25, 4) accepts "4" but throws for "4.01" or "1,5".
    /// </summary>
    private static double Read(TextBox field, double min, double max)
    {
        if (!double.TryParse(field.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < min || value > max)
            throw new InvalidOperationException($"请输入 {min}–{max} 范围内的数字。");
        return value;
    }

    // Validate and apply every knob once before persisting. This keeps one invalid field
    // from leaving a half-saved, partially enforced settings profile.
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The first failing Read throws before ApplyAsync, so nothing is applied or saved;
            // unchecked boxes count as false and no codecs gives an empty string.
            var prefs = new PlayerPreferences
            {
                Speed = Read(SpeedBox, 0.25, 4), AudioDelay = Read(AudioDelayBox, -30, 30),
                SubtitleDelay = Read(SubtitleDelayBox, -120, 120), SubtitleScale = Read(ScaleBox, 0.5, 3),
                TextHdrPeak = Read(TextPeakBox, 100, 1000), ImageHdrPeak = Read(ImagePeakBox, 100, 1000),
                AutomaticPassthrough = PassthroughBox.IsChecked == true, AudioDevice = AudioDeviceBox.SelectedValue as string ?? "auto",
                ExclusivePcm = ExclusivePcmBox.IsChecked == true,
                PassthroughCodecs = string.Join(',', _codecs.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!)),
            };
            // Save is reached only if ApplyAsync succeeds.
            await prefs.ApplyAsync(_host); prefs.Save(); StatusText.Text = "播放设置已应用并保存。";
            AudioOutputText.Text = _host.AudioStatus;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// Errors are caught here because an async void handler would otherwise let them escape the
    /// event.
    /// </summary>
    private async void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        try { DiagnosticsBox.Text = await _host.GetDiagnosticsAsync(); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }
    private sealed record AudioDeviceChoice(string Name, string Description);
}
