/*
 * Stores player settings as JSON under local application data, repairs doubtful values on load,
 * and pushes them to the video host with numbers clamped to fixed ranges; Load never throws and
 * yields defaults on any failure.
 */
using System.IO;
using System.Text.Json;
using PelleNor.Playback;

namespace PelleNor.Models;

public sealed record PlayerPreferences
{
    public double Speed { get; init; } = 1.0;
    public double AudioDelay { get; init; }
    public double SubtitleDelay { get; init; }
    public double SubtitleScale { get; init; } = 1.0;
    public double TextHdrPeak { get; init; } = 203.0;
    public double ImageHdrPeak { get; init; } = 1000.0;
    public bool Passthrough { get; init; }
    public bool AutomaticPassthrough { get; init; } = true;
    public string AudioDevice { get; init; } = "auto";
    public string PassthroughCodecs { get; init; } = "ac3,eac3,dts,dts-hd,truehd";
    public bool ExclusivePcm { get; init; }

    /// <summary>The settings file; the tests point it at a temporary folder.</summary>
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelleNor", "player.json");

    public static PlayerPreferences Load()
    {
        try
        {
            // A JSON null document deserializes to null, so defaults replace it.
            var loaded = JsonSerializer.Deserialize<PlayerPreferences>(File.ReadAllText(FilePath)) ?? new();
            return loaded with
            {
                AudioDevice = loaded.AudioDevice is "auto" || (loaded.AudioDevice?.StartsWith("wasapi/", StringComparison.Ordinal) ?? false)
                    ? loaded.AudioDevice
                    : "auto",
                PassthroughCodecs = loaded.PassthroughCodecs ?? "ac3,eac3,dts,dts-hd,truehd"
            };
        }
        catch { return new(); }
    }

    public void Save()
    {
        // Creates the folder on first save; File.WriteAllText then overwrites any earlier file.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    public async Task ApplyAsync(MpvVideoHost host)
    {
        var values = new Dictionary<string, object>
        {
            ["speed"] = Clamp(Speed, 0.25, 4.0, 1.0),
            ["audio-delay"] = Clamp(AudioDelay, -30.0, 30.0, 0),
            ["sub-delay"] = Clamp(SubtitleDelay, -120.0, 120.0, 0),
            ["sub-scale"] = Clamp(SubtitleScale, 0.5, 3.0, 1.0),
            ["sub-hdr-peak"] = Clamp(TextHdrPeak, 100.0, 1000.0, 203.0),
            ["image-subs-hdr-peak"] = Clamp(ImageHdrPeak, 100.0, 1000.0, 1000.0)
        };
        // Audio setup runs first, and its exceptions are not collected.
        await host.ConfigureAudioAsync(this);
        var errors = new List<string>();
        foreach (var entry in values)
        {
            // A failure is recorded and the loop continues, so one rejected property does not stop
            // the rest; other exception types end the loop at once.
            try { await host.SetPropertyAsync(entry.Key, entry.Value); }
            catch (InvalidOperationException) { errors.Add(entry.Key); }
        }
        if (errors.Count > 0) throw new InvalidOperationException(string.Join("、", errors));
    }

    /// <summary>
    /// Finite values outside the range are clamped, so a speed of 10 becomes 4.0; NaN or infinity
    /// takes the fallback, which is 1.0 for speed.
    /// </summary>
    internal static double Clamp(double value, double low, double high, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, low, high) : fallback;
}
