/*
 * Formats torrent transfer figures as display text. A file row joins its size, percent done and
 * priority, and the static helpers turn byte counts, byte rates and second counts into short
 * strings with Chinese unit labels.
 */
namespace PelleNor.Models;

public sealed record TorrentFileItem(int Index, string Name, long Size, double Progress, int Priority) {
    public string Detail => $"{DownloadFormat.Bytes(Size)} · {Progress * 100:0.0}% · 优先级 {Priority}";
}

public static class DownloadFormat {
    public static string Rate(long value) {
        // Negative rates clamp to zero. For example, 1,572,864 bytes/s is 1536 KB, which passes
        // 1024 and prints as 1.50 MB/s.
        var kb = Math.Max(0, value) / 1024.0;
        return kb >= 1024 ? $"{kb / 1024.0:0.00} MB/s" : $"{kb:0.00} KB/s";
    }

    public static string Eta(long value) {
        // Negative values and anything over 31,536,000 seconds (365 days) show as infinity.
        if (value < 0 || value > 31_536_000) return "∞";
        if (value == 0) return "完成";
        var span = TimeSpan.FromSeconds(value);
        // Only the two largest units appear, so 90,061 seconds (1 day, 1 hour, 1 minute, 1 second)
        // prints 1天1小时.
        return span.TotalDays >= 1 ? $"{span.Days}天{span.Hours}小时" :
            span.TotalHours >= 1 ? $"{span.Hours}小时{span.Minutes}分" :
            span.Minutes > 0 ? $"{span.Minutes}分钟" : $"{span.Seconds}秒";
    }

    public static string Bytes(long value) {
        var bytes = (double)Math.Max(0, value);
        var units = new[] { "B", "KB", "MB", "GB", "TB" };
        var unit = 0;
        // Division stops below 1024 or at TB, so 1,536 prints 1.5 KB.
        while (bytes >= 1024 && unit < units.Length - 1) { bytes /= 1024; unit++; }
        return $"{bytes:0.##} {units[unit]}";
    }
}
