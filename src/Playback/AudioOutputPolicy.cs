/*
 * Chooses which encoded formats the player may pass through, and builds a status line for the
 * current audio output. Passthrough is offered only in automatic mode at normal speed.
 */
namespace PelleNor.Playback;

/// <summary>音频输出策略：默认把所有已勾选编码所需的 passthrough codec 交给
/// 设备协商；不存在硬编码设备黑名单。</summary>
public static class AudioOutputPolicy
{
    public const string AllCodecs = "ac3,eac3,dts,dts-hd,truehd";
    static string[] _DefaultCodecs = AllCodecs.Split(',');

    /// <summary>
    /// Keeps only known codecs, in the order given, without duplicates. For example,
    /// "dts,foo,ac3,dts" at speed 1.0 gives "dts,ac3", while speed 1.5 or manual mode gives "".
    /// </summary>
    public static string Codecs(bool automatic, double speed, string enabled)
        => automatic && Math.Abs(speed - 1) < .001
            ? string.Join(',', enabled.Split(',').Where(_DefaultCodecs.Contains).Distinct())
            : "";

    public static bool IsEncoded(string format) => format is "spdif-ac3" or "spdif-eac3" or "spdif-dts"
        or "spdif-dtshd" or "spdif-truehd";

    public static string Describe(string codec, string format, string ao, bool automatic, double speed)
    {
        if (string.IsNullOrEmpty(format)) return "等待音频输出协商";
        if (IsEncoded(format) && ao == "wasapi")
            return $"{codec.ToUpperInvariant()} → 源码直通 · 功放调节音量";
        // At normal speed in automatic mode, a passthrough-capable codec that still ends up as PCM
        // means the device refused it or its format was not enabled.
        var reason = automatic
            ? Math.Abs(speed - 1) < .001
                ? new[] { "ac3", "eac3", "dts", "truehd" }.Contains(codec) ? "设备协商回退或格式未启用" : "解码输出"
                : "倍速播放"
            : "兼容模式";
        return $"{codec.ToUpperInvariant()} → PCM（{reason}）";
    }
}
