/*
 * Validates shared-catalogue JSON and merges its directory presentation into media items.
 * ValidatePublic walks the raw JSON recursively and throws on private-looking field names or
 * unsafe web addresses. TrustedArtwork is the single gate for image URLs, used both by that walk
 * and by Apply. Parse builds a catalogue through the Emby service and then runs Apply over each
 * related item.
 */
using System.IO;
using PelleNor.Models;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace PelleNor.Services;
public static class EmbyDirectoryPresentation
{
    /// <summary>
    /// Returns a usable https artwork URL, or null when the value is rejected. An empty string
    /// fails Uri.TryCreate and also yields null.
    /// </summary>
    public static string? TrustedArtwork(string value)
    {
        // A bare relative artwork path (that prefix plus exactly 64 lowercase hex characters) is
        // accepted and prefixed with the portal origin.
        if (Regex.IsMatch(value, "^/api/portal/media-artwork/[a-f0-9]{64}$"))
            return $"https://app.mediaportal.example{value}";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length>0 || uri.Query.Length>0 || uri.Fragment.Length>0) return null;
        // The numbered img hosts and the tracker image host pass only on port 443; the tmdb host
        // passes on any port if its path starts with /t/p/. These URLs are returned unchanged.
        if ((Regex.IsMatch(uri.Host, @"^img[0-9]*\.doubanio\.com$") || uri.Host == "img.tracker.example") && uri.Port == 443 ||
            uri.Host == "image.tmdb.org" && uri.AbsolutePath.StartsWith("/t/p/", StringComparison.Ordinal))
            return value;
        // Portal or tracker artwork URLs (tracker also on 8443) are rebuilt on the portal origin,
        // dropping the original host and port.
        if ((uri.Host == "app.mediaportal.example" && uri.Port == 443 ||
            uri.Host == "tracker.mediaportal.example" && uri.Port is 443 or 8443) && Regex.IsMatch(uri.AbsolutePath, "^/api/portal/media-artwork/[a-f0-9]{64}$"))
            return $"https://app.mediaportal.example{uri.AbsolutePath}";
        return null;
    }
    /// <summary>
    /// Throws InvalidDataException at the first violation. Once a property named CatalogArtwork,
    /// poster or backdrop is entered, artwork mode stays on for everything beneath it.
    /// </summary>
    public static void ValidatePublic(JsonElement raw, bool artwork = false)
    {
        if (raw.ValueKind == JsonValueKind.Object) foreach (var p in raw.EnumerateObject())
        {
      string[] privateKeys = new[]{"UserData","UserId","Username","AccessToken","ApiKey","Password","Cookie","RequiredHttpHeaders","DirectStreamUrl","TranscodingUrl","Authorization"};
      // Names are matched exactly (ignoring case) against the list, or by substring for token and
      // password, so a name like refreshToken is rejected too.
      if (Array.Exists(privateKeys, k=>StringComparer.OrdinalIgnoreCase.Equals(k,p.Name)) || p.Name.Contains("token",StringComparison.OrdinalIgnoreCase) || p.Name.Contains("password",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("公共目录含私人字段");
        if (p.Value.ValueKind==JsonValueKind.String && Uri.TryCreate(p.Value.GetString(),UriKind.Absolute,out var u) && u.Scheme is "http" or "https")
        {
            // Each query key is unescaped before the checks, so an encoded key such as
            // Access%5Ftoken becomes Access_token and is rejected.
            if (u.UserInfo.Length>0 || u.Query.TrimStart('?').Split('&').Select(q=>Uri.UnescapeDataString(q.Split('=')[0])).Any(k=>new[]{"api_key","apikey","access_token","token","password","authorization","signature"}.Contains(k,StringComparer.OrdinalIgnoreCase) || k.Contains("token",StringComparison.OrdinalIgnoreCase) || k.Contains("password",StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("公共目录含非受信任网络地址");
            // Inside artwork subtrees, and for any property named url, the address must also pass
            // TrustedArtwork, so plain http is always refused there.
            if ((artwork || p.Name.Equals("url",StringComparison.OrdinalIgnoreCase)) && TrustedArtwork(p.Value.GetString()!)==null) throw new InvalidDataException("公共目录含非受信任网络地址");
        }
        ValidatePublic(p.Value, artwork || p.Name is "CatalogArtwork" or "poster" or "backdrop"); }
        else if (raw.ValueKind == JsonValueKind.Array) foreach (var item in raw.EnumerateArray()) ValidatePublic(item, artwork);
    }

    public static EmbyItem Apply(EmbyItem item, JsonElement directory, JsonElement artwork, EmbyService emby, EmbySession session)
    {
        var presentation = JsonData.Get(directory, "presentation");
        // When presentation has no poster object, the separate artwork element supplies the
        // poster.
        var poster = JsonData.Get(presentation, "poster"); if (poster.ValueKind != JsonValueKind.Object) poster = artwork;
        string? posterUrl = null;
        if (JsonData.Text(poster, "source", "") == "emby" && JsonData.Text(poster, "itemID", "").Length > 0 && JsonData.Text(poster, "tag", "").Length > 0)
            posterUrl = emby.DirectoryImageUrl(session, JsonData.Text(poster, "itemID", ""), JsonData.Text(poster, "tag", ""));
        else posterUrl = TrustedArtwork(JsonData.Text(poster, "url", ""));
        var backdrop = TrustedArtwork(JsonData.Text(JsonData.Get(presentation, "backdrop"), "url", ""));
        // The key is workID, falling back to id, then to the item's existing key.
        var work = JsonData.Text(directory, "workID", JsonData.Text(directory, "id", item.CatalogWorkKey));
        var movie = JsonData.Text(directory, "kind", "") == "movie" && JsonData.Text(directory, "authority", "") == "shared-directory" && JsonData.Number(directory, "readModelVersion", 0) >= 1;
        // A movie clears the series fields. An episode keeps its own name unless it was
        // reclassified as a movie. DirectoryPosterUrl stays null when no trusted poster was found,
        // even though PosterUrl falls back.
        return item with { Type = movie ? "Movie" : item.Type, SeriesId = movie ? "" : item.SeriesId, SeriesName = movie ? "" : item.SeriesName, IndexNumber = movie ? 0 : item.IndexNumber, CatalogWorkKey = work, DirectoryKind = JsonData.Text(directory,"kind",""), DirectoryContentVersion = JsonData.Text(directory,"contentVersion",item.DirectoryContentVersion), DisplayLibraryId = JsonData.Text(directory,"displayLibraryID",item.DisplayLibraryId), Name = item.Type == "Episode" && !movie ? item.Name : JsonData.Text(directory, "title", item.Name), Overview = JsonData.Text(presentation, "overview", item.Overview), PosterUrl = posterUrl ?? item.PosterUrl, DirectoryPosterUrl = posterUrl, DirectoryPosterPreferred = JsonData.Flag(poster, "preferred", false) || JsonData.Text(poster,"source","")=="emby", BackdropUrl = backdrop ?? item.BackdropUrl };
    }
    public static EmbyCatalog Parse(JsonElement raw, EmbyService emby, EmbySession session, bool personalKnown = false)
    {
        var work = JsonData.Text(JsonData.Get(raw,"directory"), "workID", JsonData.Text(JsonData.Get(raw,"directory"), "id", ""));
        var catalog = emby.ParseCatalog(raw, session, work);
        // Duplicate Id values make ToDictionary throw, and a related item absent from relatedItems
        // makes the lookup below throw.
        var relatedById = JsonData.Array(raw, "relatedItems").ToDictionary(i=>JsonData.Text(i,"Id",""));
        // A per-item CatalogDirectory takes precedence over the top-level directory. Episodes skip
        // Apply and only receive the top-level work id.
        return catalog with { Related = catalog.Related.Select(i=>Apply(i, JsonData.Get(relatedById[i.Id],"CatalogDirectory").ValueKind==JsonValueKind.Object ? JsonData.Get(relatedById[i.Id],"CatalogDirectory") : JsonData.Get(raw,"directory"), JsonData.Get(relatedById[i.Id],"CatalogArtwork"), emby, session) with { PersonalStateKnown = personalKnown }).ToArray(), Episodes = catalog.Episodes.Select(i=>i with{PersonalStateKnown=personalKnown,CatalogWorkKey=work}).ToArray() };
    }
}
