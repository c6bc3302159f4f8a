/*
 * Defines the portal configuration records and builds detail-page labels. The version label comes
 * from the source label, and the play caption switches to resume wording and adds the time when a
 * resume position is set.
 */
using System.Text.Json;

namespace PelleNor.Models;

public sealed record EmbyRoute(string Id, string Name, string Url);

/// <summary>The portal configuration document, including its account snapshot and routes.</summary>
public sealed record EmbyCloudConfig(int SchemaVersion, string ServerUrl, string LoginName, string Password,
    string AccessToken, string UserId, string DisplayName, IReadOnlyList<EmbyRoute> Routes);

public static class EmbyDetailPresentation {
    public static string VersionLabel(EmbyItem item) => EmbySourceFormat.NormalizeLegacy(item.SourceLabel);
    public static string PlayLabel(EmbyItem item) {
        var parts = new List<string> { item.ResumeSeconds > 0 ? "继续播放" : "播放" };
        // A season of 0 or below reads as a special, and an unnumbered episode shows its name
        // instead.
        if (item.Type == "Episode")
            parts.Add(item.IndexNumber > 0
                ? item.SeasonNumber > 0 ? $"第 {item.SeasonNumber} 季第 {item.IndexNumber} 集" : $"特别篇第 {item.IndexNumber} 集"
                : item.Name);
        if (item.ResumeSeconds > 0) parts.Add(EmbyItem.FormatTime(item.ResumeSeconds));
        return string.Join(" · ", parts);
    }
}
