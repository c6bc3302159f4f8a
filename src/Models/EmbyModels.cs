/*
 * Immutable records carry data between media-server calls and the embedded player: a playback
 * session holds the chosen variant and resume point alongside every offered variant, and a player
 * track builds its own label from whichever fields are set.
 */
namespace PelleNor.Models;

public sealed record EmbyPerson(string? Name, string? Role, string? ImageUrl);

public sealed record EmbyPlaybackVariant(
    string MediaSourceId,
    Uri Url,
    string? LiveStreamId,
    string Method,
    string? Name,
    int Bitrate);

public sealed record EmbyPlayback(
    string ItemId,
    string PlaySessionId,
    EmbyPlaybackVariant Variant,
    double ResumeSeconds,
    IReadOnlyList<EmbyPlaybackVariant> Variants);

public sealed record MpvTrack(
    int Id,
    string Type,
    string? Language,
    string? Title,
    string? Codec,
    bool IsDefault,
    bool IsSelected,
    bool IsExternal)
{
    /// <summary>
    /// Values of zero or below leave the channel segment out of DisplayName.
    /// </summary>
    public int ChannelCount { get; init; }

    public bool IsForced { get; init; }

    public bool IsCommentary { get; init; }

    public string DisplayName
    {
        get
        {
            // Subtitle id 0 is the "off" entry and gets a fixed label, whatever the other fields
            // hold.
            if (Type == "sub" && Id == 0)
                return "关闭字幕";

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Language))
                parts.Add(Language);
            if (!string.IsNullOrWhiteSpace(Title))
                parts.Add(Title);
            if (!string.IsNullOrWhiteSpace(Codec))
                parts.Add(Codec.ToUpperInvariant());
            if (ChannelCount > 0)
                parts.Add($"{ChannelCount} 声道");
            if (IsForced)
                parts.Add("强制字幕");
            if (IsCommentary)
                parts.Add("评论音轨");
            if (IsDefault)
                parts.Add("默认");

            // For example, Language "eng", Codec "aac" and ChannelCount 6 give "eng · AAC · 6 声道";
            // with no segments, the label is the type and id, such as "audio #2".
            return parts.Count == 0 ? $"{Type} #{Id}" : string.Join(" · ", parts);
        }
    }
}

public sealed record EmbySourceMetadata(string? Id, string? Name);
