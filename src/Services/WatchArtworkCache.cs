/*
 * Landscape artwork for one Emby session, over ArtworkImageCache under a scope of the session's
 * server and user, so two accounts never share images or saved lists. LandscapeAsync tries the
 * item's backdrops and thumbs in order (and the poster when portrait art is allowed); the hero
 * list last shown can be saved and restored offline, with its links rebound to the session.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class WatchArtworkCache(EmbySession session)
{
    /// <summary>Decoded width of every landscape image (one cache bucket).</summary>
    private const int Width = 1280;
    public string Scope { get; } = EmbyDerivedCache.Scope(session);
    public ArtworkLoadGate Scheduler { get; init; } = ArtworkLoadGate.Shared;
    private string HeroPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObviRel", "watch-hero", Scope + ".json");

    /// <summary>
    /// The first candidate that yields an image wider than 1.25:1 (any shape when allowPortrait).
    /// retainMemory answers only from what memory or disk already hold, without downloading.
    /// </summary>
    public async Task<BitmapSource?> LandscapeAsync(EmbyItem item, bool allowPortrait,
        CancellationToken token = default, bool retainMemory = false)
    {
        string?[] urls = [item.BackdropUrl, item.ParentBackdropUrl, item.ThumbUrl, item.ParentThumbUrl,
            allowPortrait ? item.PosterUrl : null];
        foreach (var url in urls.Distinct())
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) continue;
            var image = retainMemory
                ? await ArtworkImageCache.CachedOnlyAsync(uri, Width, Scope, token)
                : await ArtworkImageCache.LoadAsync(uri, Width, Scope, Scheduler, token);
            if (image is not null && (allowPortrait || image.PixelWidth > image.PixelHeight * 1.25)) return image;
        }
        return null;
    }

    /// <summary>The saved hero items of this session; empty when none were saved or the file is unreadable.</summary>
    public IReadOnlyList<EmbyItem> Restore()
    {
        try
        {
            return File.Exists(HeroPath) && JsonSerializer.Deserialize<EmbyItem[]>(File.ReadAllText(HeroPath)) is { } items
                ? items.Select(item => EmbyArtworkSession.Rebind(item, session)).ToArray() : [];
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    public async Task SaveAsync(IReadOnlyList<EmbyItem> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HeroPath)!);
        await File.WriteAllTextAsync(HeroPath + ".tmp", JsonSerializer.Serialize(items));
        File.Move(HeroPath + ".tmp", HeroPath, true);
    }
}
