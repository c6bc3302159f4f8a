/*
 * Turns one media source's JSON into a short version label, and builds the list of versions a
 * viewer can pick from. Read takes the first video stream and a default audio stream, derives each
 * label part from stream fields, and falls back to the name and path text. FillMissing lays a
 * freshly read format over an older one, so its empty parts keep the old values. MatchEpisode
 * attaches to an episode the same-numbered episodes from other groups. Choices expands those
 * related items into source choices, sorted by the Pure marker and then by resolution.
 */
namespace PelleNor.Models;

public sealed record EmbySourceFormat(
    string Edition = "",
    string Resolution = "",
    string Audio = "",
    string Range = "",
    string FrameRate = "",
    string Marker = "",
    bool? FilenamePure = null)
{
    /// <summary>
    /// Joins only the non-empty parts, in a fixed order, with single spaces. Resolution "4K" with
    /// Range "HDR" gives "4K HDR", and an all-empty format gives an empty string.
    /// </summary>
    public string Label =>
        string.Join(" ", new[] { Edition, Resolution, Audio, Range, FrameRate, Marker }
            .Where(s => s.Length > 0));

    public EmbySourceFormat FillMissing(EmbySourceFormat? old)
    {
        if (old == null) return this;
        // An old Edition of "Pure" is moved into Marker before merging. So a stored Edition "Pure"
        // with no new Edition ends as Marker "Pure" with an empty Edition.
        if (old.Edition == "Pure") old = old with { Edition = "", Marker = "Pure" };
        string Pick(string value, string fallback) => value.Length > 0 ? value : fallback;
        // Each text part keeps this format's value unless it is empty. A known FilenamePure
        // decides Marker outright: true gives "Pure", and false clears it even when the old Marker
        // was "Pure". Only a null FilenamePure lets Marker and the flag fall back to the old ones.
        return new EmbySourceFormat(
            Pick(Edition, old.Edition),
            Pick(Resolution, old.Resolution),
            Pick(Audio, old.Audio),
            Pick(Range, old.Range),
            Pick(FrameRate, old.FrameRate),
            FilenamePure is bool pure ? (pure ? "Pure" : "") : Pick(Marker, old.Marker),
            FilenamePure ?? old.FilenamePure
        );
    }

    /// <summary>
    /// Missing or wrong-kind fields never throw here. Get yields a default element, Text yields an
    /// empty string and Num yields zero, so the matching part just ends empty.
    /// </summary>
    public static EmbySourceFormat Read(System.Text.Json.JsonElement source)
    {
        var streams = Get(source, "MediaStreams");
        // Without a MediaStreams array there are no streams, so video and audio stay default and
        // only the name-based fallbacks can fill the label.
        var all = streams.ValueKind == System.Text.Json.JsonValueKind.Array
            ? streams.EnumerateArray().ToArray() : Array.Empty<System.Text.Json.JsonElement>();
        var video = all.FirstOrDefault(s => Text(s, "Type").Equals("Video", StringComparison.OrdinalIgnoreCase));
        var audios = all.Where(s => Text(s, "Type").Equals("Audio", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Audio is chosen in three steps: the stream whose Index text equals
        // DefaultAudioStreamIndex, else one with IsDefault true, else the first audio stream.
        var audio = audios.FirstOrDefault(s =>
            Get(s, "Index").ToString() == Get(source, "DefaultAudioStreamIndex").ToString());
        if (audio.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            audio = audios.FirstOrDefault(s => Get(s, "IsDefault").ValueKind == System.Text.Json.JsonValueKind.True);
        if (audio.ValueKind == System.Text.Json.JsonValueKind.Undefined) audio = audios.FirstOrDefault();

        // Name and Path are searched together, case-insensitively, by the local NameMatches helper.
        string name = Text(source, "Name") + " " + Text(source, "Path");
        bool NameMatches(string pattern) =>
            System.Text.RegularExpressions.Regex.IsMatch(name, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        string from = Text(source, "VideoType") + " " + Text(source, "Container");
        // Edition checks run in priority order. A REMUX token wins; then a disc-like VideoType or
        // Container, or disc tokens in the name, give "原盘"; then web tokens; then Blu-ray tokens.
        // The separator groups let "Movie.REMUX.mkv" match, but not a word that merely contains
        // REMUX.
        string edition = NameMatches(@"(?:^|[ ._/-])REMUX(?:$|[ ._/-])") ? "REMUX" :
            System.Text.RegularExpressions.Regex.IsMatch(from, "iso|bluray|dvd", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            NameMatches(@"原盘|原盤|(?:^|[ ._/-])(?:BDMV|ISO|COMPLETE)(?:$|[ ._/-])") ? "原盘" :
            NameMatches(@"WEB[ ._-]?(?:DL|RIP)|(?:^|[ ._/-])WEB(?:$|[ ._/-])") ? "Web" :
            NameMatches(@"Blu[ ._-]?Ray|BDRip") ? "BluRay" : "";

        double width = Num(video, "Width"), height = Num(video, "Height");
        // Either dimension is enough for a tier. 3840x1600 is 4K through its width, and 1440x1080
        // is 1080p through its height. Any other positive height prints as it is, so 576 gives
        // "576p".
        string resolution = width >= 7680 || height >= 4320 ? "8K" :
            width >= 3800 || height >= 2160 ? "4K" :
            width >= 1900 || height >= 1080 ? "1080p" :
            width >= 1280 || height >= 720 ? "720p" :
            height > 0 ? height.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "p" : "";
        // With no usable stream size, the name is searched instead. After upper-casing, 2160P
        // becomes "4K" and 4320P becomes "8K", and P then turns back to p, so "1080P" gives
        // "1080p".
        if (resolution.Length == 0)
            resolution = Match(name, @"\b(8K|4K|4320p|2160p|1080p|720p|480p)\b")
                .ToUpperInvariant().Replace("4320P", "8K").Replace("2160P", "4K").Replace('P', 'p');

        string videoRange = Text(video, "VideoRangeType") + " " + Text(video, "VideoRange") + " " + Text(video, "Profile");
        string transfer = Text(video, "ColorTransfer");
        // Dolby Vision is set by a positive DvProfile, a DV mention in the range fields, or a DV
        // or DOVI token in the name.
        bool dolby = Num(video, "DvProfile") > 0 ||
            System.Text.RegularExpressions.Regex.IsMatch(videoRange, @"DOVI|Dolby.?Vision|\bDV\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            NameMatches(@"(?:^|[ ._/-])(?:DV|DOVI)(?:$|[ ._/-])");
        bool hdr = System.Text.RegularExpressions.Regex.IsMatch(videoRange, @"HDR|HLG", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            transfer is "smpte2084" or "arib-std-b67" || NameMatches(@"\bHDR(?:10|10Plus|10\+)?\b");
        double blCompat = Num(video, "DvBlSignalCompatibilityId");
        // Some base-layer compatibility ids also count as HDR, so a Dolby Vision stream with one
        // of them is labelled "HDR DV".
        hdr |= blCompat is 1 or 2 or 4 or 6;
        bool sdr = System.Text.RegularExpressions.Regex.IsMatch(videoRange, "SDR", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            transfer.Equals("bt709", StringComparison.OrdinalIgnoreCase) || NameMatches(@"\bSDR\b");
        // HDR and DV combine into one label; SDR applies only when neither was found.
        string range = hdr && dolby ? "HDR DV" : dolby ? "DV" : hdr ? "HDR" : sdr ? "SDR" : "";

        string audioLabel = AudioLabel(audio);
        // Frame rate prefers RealFrameRate, then AverageFrameRate, then a two- or three-digit
        // number before "fps" in the name, so "23.976fps" gives 23.976.
        double fps = Num(video, "RealFrameRate");
        if (fps <= 0) fps = Num(video, "AverageFrameRate");
        if (fps <= 0 && double.TryParse(Match(name, @"(?<!\d)(\d{2,3}(?:\.\d+)?)\s*fps\b"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var nameFps)) fps = nameFps;
        // The file name is the last path segment, taken after backslashes become slashes and any
        // query text is cut off; without a Path, the item Name is used.
        string fileName = Text(source, "Path").Length > 0 ? Text(source, "Path").Replace('\\', '/').Split('/').Last().Split('?')[0] : Text(source, "Name");
        // Rates outside (0, 1000] are dropped, and 23.9760 prints as "23.976fps". FilenamePure is
        // null when there is no Path, which makes FillMissing keep the old marker.
        return new EmbySourceFormat(
            edition, resolution, audioLabel, range,
            fps is > 0 and <= 1000 ? fps.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "fps" : "",
            fileName.Contains("Pure", StringComparison.OrdinalIgnoreCase) ? "Pure" : "",
            Text(source, "Path").Length > 0 ? fileName.Contains("Pure", StringComparison.OrdinalIgnoreCase) as bool? : null
        );
    }

    /// <summary>
    /// Builds codec, then channel text, then an optional Atmos suffix. Codec "truehd" with
    /// ChannelLayout "7.1" and Atmos in Profile gives "TrueHD7.1 Atmos". With no codec there is no
    /// audio label at all.
    /// </summary>
    static string AudioLabel(System.Text.Json.JsonElement audio)
    {
        string codec = Text(audio, "Codec").ToLowerInvariant();
        string codecProfile = Text(audio, "Profile");
        // DTS is split by Profile, and MA is checked before HRA. Unknown codecs are shown
        // upper-cased.
        string codecName = codec switch
        {
            "eac3" or "e-ac-3" or "ddp" => "DDP",
            "ac-3" or "ac3" => "DD",
            "truehd" => "TrueHD",
            "dts" => codecProfile.Contains("MA", StringComparison.OrdinalIgnoreCase) ? "DTS-HD MA" :
                codecProfile.Contains("HRA", StringComparison.OrdinalIgnoreCase) ? "DTS-HD HRA" : "DTS",
            "aac" => "AAC",
            "flac" => "FLAC",
            "alac" => "ALAC",
            "pcm" or "pcm_s16le" or "pcm_s24le" or "pcm_bluray" => "PCM",
            "" => "",
            _ => codec.ToUpperInvariant(),
        };
        if (codecName.Length == 0) return "";
        string layout = Text(audio, "ChannelLayout");
        double channels = Num(audio, "Channels");
        // Channel text comes first from the common counts. A dotted layout found in ChannelLayout
        // replaces it, and otherwise the bare count is used, so 3 channels with no layout gives
        // "3ch".
        string channelText = channels == 1 ? "1.0" : channels == 2 ? "2.0" : channels == 6 ? "5.1" : channels == 8 ? "7.1" : "";
        string matched = Match(layout, @"\b(\d+\.\d+(?:\.\d+)?)");
        if (matched.Length > 0) channelText = matched;
        if (channelText.Length == 0 && channels > 0) channelText = channels.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "ch";
        bool atmos = (codecProfile + " " + Text(audio, "DisplayTitle")).Contains("Atmos", StringComparison.OrdinalIgnoreCase) ||
            Get(audio, "IsAtmos").ValueKind == System.Text.Json.JsonValueKind.True;
        return codecName + channelText + (atmos ? " Atmos" : "");
    }

    /// <summary>
    /// Removes the " · " separators and collapses runs of whitespace, so "4K · HDR" becomes "4K
    /// HDR".
    /// </summary>
    public static string NormalizeLegacy(string label) =>
        System.Text.RegularExpressions.Regex.Replace(label.Replace(" · ", " "), @"\s+", " ").Trim();

    static string Match(string value, string pattern)
    {
        var match = System.Text.RegularExpressions.Regex.Match(value, pattern,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Returns the first capture group when the pattern has one, else the whole match, and an
        // empty string when nothing matches.
        return match.Success ? match.Groups.Count > 1 ? match.Groups[1].Value : match.Value : "";
    }

    static System.Text.Json.JsonElement Get(System.Text.Json.JsonElement e, string key) =>
        e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(key, out var x) ? x : default;

    static string Text(System.Text.Json.JsonElement e, string key) =>
        Get(e, key).ValueKind == System.Text.Json.JsonValueKind.String ? Get(e, key).GetString() ?? "" : "";

    /// <summary>
    /// Numbers are parsed from the element's text, so numeric and string values both work; NaN,
    /// infinities and unparseable text give 0.
    /// </summary>
    static double Num(System.Text.Json.JsonElement e, string key) =>
        double.TryParse(Get(e, key).ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : 0;
}

public static class EmbyVersions
{
    public static IReadOnlyList<EmbySourceChoice> Choices(EmbyItem current, EmbyPlayback playback)
    {
        var values = new List<EmbySourceChoice>();
        // Related versions and the current item are each taken once by Id. The current item lists
        // the playback variants, and the others list their own sources. An item with no sources
        // gets one placeholder named by its SourceLabel, or by its name and a number drawn from
        // the current list size.
        foreach (var item in current.RelatedVersions.Append(current).DistinctBy(item => item.Id))
        {
            if (item.Id == current.Id)
                values.AddRange(playback.Variants.Select(v => new EmbySourceChoice(current, v.MediaSourceId, v.Name, true)));
            else if (item.Sources.Count > 0)
                values.AddRange(item.Sources.Select(v => new EmbySourceChoice(item, v.Id, v.Name, true)));
            else
                values.Add(new EmbySourceChoice(item, "",
                    item.SourceLabel.Length > 0 ? item.SourceLabel : item.Name + " · 版本 " + (values.Count + 1), true));
        }
        // Labels of groups lacking this episode become unavailable choices with an empty source
        // id.
        values.AddRange(current.UnavailableVersionLabels.Select(label =>
            new EmbySourceChoice(current, "", label + " · 当前季集暂无片源", false)));
        // Sorting comes before de-duplication, so among duplicates the first in sorted order
        // stays. Unavailable choices keep their name in the key, so distinct unavailable labels on
        // the same item all remain.
        return values
            .OrderByDescending(c => EmbySourceOrdering.Pure(c.Name))
            .ThenByDescending(c => EmbySourceOrdering.Resolution(c.Name, false))
            .DistinctBy(c => (c.Item.Id, c.MediaSourceId, c.IsAvailable ? "" : c.Name))
            .ToArray();
    }

    public static EmbyItem MatchEpisode(EmbyItem item, IEnumerable<IReadOnlyList<EmbyItem>> groups)
    {
        // Only each group's episodes of the same season are kept. Groups with none are dropped and
        // count neither as related nor as unavailable.
        var matched = groups.Select(group => group.Where(e => e.SeasonNumber == item.SeasonNumber).ToArray()).Where(group => group.Length > 0).ToArray();
        // Matches by episode number when the item has a positive IndexNumber, and otherwise by the
        // same Id.
        var related = matched.SelectMany(group => group.Where(other =>
            other.SeasonNumber == item.SeasonNumber && (item.IndexNumber > 0
                ? other.IndexNumber == item.IndexNumber
                : other.Id == item.Id))).DistinctBy(other => other.Id).ToArray();
        // A season group with no matching episode reports its first entry's SourceLabel as an
        // unavailable version.
        var unavailable = matched
            .Where(group => group.Length > 0 && !group.Any(other => other.SeasonNumber == item.SeasonNumber &&
                (item.IndexNumber > 0 ? other.IndexNumber == item.IndexNumber : other.Id == item.Id)))
            .Select(group => group.First().SourceLabel)
            .ToArray();
        // If no group holds a match, RelatedVersions falls back to the item alone, so Choices
        // still lists it.
        return item with
        {
            RelatedVersions = related.Length != 0 ? related : new[] { item },
            UnavailableVersionLabels = unavailable
        };
    }
}
