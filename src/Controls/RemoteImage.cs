/*
 * An Image that loads artwork for a URL or a media item by trying candidate URLs in priority
 * order. Changes to SourceUrl or MetadataItem, to visibility or size, and fallback-settings
 * notifications all call Start. Start cancels the previous load, shows any bitmap
 * ArtworkImageCache.Peek already holds, and begins LoadAsync. LoadAsync first tries cache-only
 * lookups, then may resolve fallback metadata, then loads through a gate, stopping at the first
 * URL that yields a bitmap. Each Start replaces the shared cancellation source, so older loads
 * stop before applying their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Controls;

public sealed class RemoteImage : System.Windows.Controls.Image
{
    public static readonly System.Windows.DependencyProperty SourceUrlProperty = System.Windows.DependencyProperty.Register("SourceUrl", typeof(string), typeof(RemoteImage), new PropertyMetadata(null, Changed));

    public static readonly System.Windows.DependencyProperty MetadataItemProperty = System.Windows.DependencyProperty.Register("MetadataItem", typeof(EmbyItem), typeof(RemoteImage), new PropertyMetadata(null, Changed));

    private CancellationTokenSource? _load;

    /// <summary>
    /// The pixel width last requested; SizeChanged restarts loading only when the newly computed
    /// width differs from it.
    /// </summary>
    private int _width;

    /// <summary>
    /// Identity of the displayed artwork. Source is cleared only when this changes, so refreshing
    /// the same item keeps the old image visible.
    /// </summary>
    private string _itemId = "";

    public string? SourceUrl
    {
        get
        {
            return (string?)GetValue(SourceUrlProperty);
        }
        set
        {
            SetValue(SourceUrlProperty, value);
        }
    }

    public EmbyItem? MetadataItem
    {
        get
        {
            return (EmbyItem?)GetValue(MetadataItemProperty);
        }
        set
        {
            SetValue(MetadataItemProperty, value);
        }
    }

    public bool MetadataLandscape { get; set; }

    public bool PublicPoster { get; set; }

    public RemoteImage()
    {
        base.Loaded += delegate
        {
            // This subscription is paired with its removal on Unloaded, so the static event does
            // not keep unloaded images alive.
            EmbyMetadataFallback.SettingsChanged += SettingsChanged;
            Start();
        };
        base.Unloaded += delegate
        {
            EmbyMetadataFallback.SettingsChanged -= SettingsChanged;
            _load?.Cancel();
        };
        // A hidden image cancels its load, and becoming visible again restarts it.
        base.IsVisibleChanged += delegate
        {
            if (base.IsVisible && base.IsLoaded)
            {
                Start();
            }
            else
            {
                _load?.Cancel();
            }
        };
        base.SizeChanged += delegate
        {
            if (base.IsLoaded && base.IsVisible && PixelWidth() != _width)
            {
                Start();
            }
        };
    }

    private int PixelWidth()
    {
        // Before layout, ActualWidth is at most 1, so 240 DIPs is assumed for public posters and
        // 320 otherwise. The value is scaled by DPI: 152 DIPs at 150% becomes 228 pixels before
        // ArtworkIdentity.Width maps it.
        return ArtworkIdentity.Width(((base.ActualWidth > 1.0) ? base.ActualWidth : (PublicPoster ? 240 : 320)) * VisualTreeHelper.GetDpi(this).DpiScaleX);
    }

    private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        RemoteImage image = (RemoteImage)obj;
        // The item Id takes precedence over the URL; with neither set, the identity is the empty
        // string.
        string identity = image.MetadataItem?.Id ?? image.SourceUrl ?? "";
        if (image._itemId != identity)
        {
            image.Source = null;
            image._itemId = identity;
        }

        if (image.IsLoaded && image.IsVisible)
        {
            image.Start();
        }
    }

    private void SettingsChanged()
    {
        base.Dispatcher.InvokeAsync(Start);
    }

    private void Start()
    {
        _load?.Cancel();
        _load?.Dispose();
        _load = new CancellationTokenSource();
        _width = PixelWidth();
        // The cache scope is "public" for public posters; otherwise it is the Scope of the
        // attached WatchLandscape cache, falling back to "public".
        string scope = (PublicPoster ? "public" : (WatchLandscape.GetCache(this)?.Scope ?? "public"));
        MetadataSupplement? extra = ((MetadataItem != null) ? EmbyMetadataFallback.Peek(MetadataItem) : null);
        // The first candidate already in the cache is shown immediately so a restart does not
        // flash blank; LoadAsync still runs to confirm or replace it.
        foreach (string item in Ordered(extra))
        {
            if (Valid(item, out var uri))
            {
                System.Windows.Media.Imaging.BitmapImage? cached = ArtworkImageCache.Peek(uri, _width, scope);
                if (cached != null)
                {
                    base.Source = cached;
                    break;
                }
            }
        }

        LoadAsync(scope, _width, _load.Token);
    }

    private IEnumerable<string?> Originals()
    {
        // Inferred episodes contribute no original URLs, leaving only the directory poster and
        // supplement candidates.
        if (MetadataItem?.InferredEpisode ?? false)
        {
            return Array.Empty<string>();
        }

        if (MetadataLandscape && MetadataItem != null)
        {
            // Landscape order tries backdrops, then thumbs, then the poster and SourceUrl.
            // Distinct keeps the first occurrence of each value, and null entries are rejected
            // later by Valid.
            return new string[6] { MetadataItem.BackdropUrl, MetadataItem.ParentBackdropUrl, MetadataItem.ThumbUrl, MetadataItem.ParentThumbUrl, MetadataItem.PosterUrl, SourceUrl }.Distinct();
        }

        return new string[2] { SourceUrl, MetadataItem?.PosterUrl }.Distinct();
    }

    private IEnumerable<string?> Ordered(MetadataSupplement? extra)
    {
        // The directory poster leads only in portrait mode, for an item that prefers it and has
        // one. Otherwise PreferShared decides whether supplement URLs come before the originals.
        if (MetadataItem == null || !MetadataItem.DirectoryPosterPreferred || MetadataItem.DirectoryPosterUrl == null || MetadataLandscape)
        {
            if (MetadataItem == null || !EmbyMetadataFallback.PreferShared(MetadataItem))
            {
                return Originals().Concat(Supplement(extra));
            }

            return Supplement(extra).Concat(Originals());
        }

        return new string[1] { MetadataItem.DirectoryPosterUrl }.Concat(Originals()).Concat(Supplement(extra));
    }

    private bool Valid(string? url, out Uri? uri)
    {
        bool valid = Uri.TryCreate(url, UriKind.Absolute, out uri);
        if (valid)
        {
            string scheme = uri!.Scheme;
            valid = scheme == "http" || scheme == "https";
        }

        // Accepted URLs are absolute http or https with no user info, and in public-poster mode
        // they must also pass TorrentNotice.IsPublicPoster.
        return valid && uri!.UserInfo.Length == 0 && (!PublicPoster || TorrentNotice.IsPublicPoster(url));
    }

    private IEnumerable<string?> Supplement(MetadataSupplement? extra)
    {
        // In landscape mode the supplement's backdrop is tried before its poster.
        return MetadataLandscape ? new string?[2] { extra?.Backdrop, extra?.Poster } : new string?[1] { extra?.Poster };
    }

    private async Task LoadAsync(string scope, int width, CancellationToken token)
    {
        // The gate comes from the attached property or the shared one. Every exception below,
        // including cancellation, is caught and ignored, so a failed load leaves the current
        // Source as it is.
        ArtworkLoadGate artworkLoadGate = ArtworkLoadGate.GetGate(this) ?? ArtworkLoadGate.Shared;
        try
        {
            EmbyItem? item = MetadataItem;
            MetadataSupplement? cached = ((item != null) ? (await EmbyMetadataFallback.CachedOnlyAsync(item, token).ConfigureAwait(continueOnCapturedContext: true)) : null);
            string[] originals = Originals().ToArray();
            IEnumerable<string?> urls = Ordered(cached);
            // Fresh metadata is needed when the item does not prefer its directory poster and
            // either NeedsPresentation says so or no original parses as an absolute URI that
            // ArtworkIdentity.Versioned accepts.
            bool needMetadata = item != null && !item.DirectoryPosterPreferred && (EmbyMetadataFallback.NeedsPresentation(item) || originals.All((string? u) => !Uri.TryCreate(u, UriKind.Absolute, out var parsed) || !ArtworkIdentity.Versioned(parsed)));
            foreach (string url in urls)
            {
                // First pass: only cached bitmaps are considered, and the first hit is shown.
                if (!Valid(url, out var uri) || (await ArtworkImageCache.CachedOnlyAsync(uri!, width, scope, token).ConfigureAwait(continueOnCapturedContext: true)) is not { } bitmap)
                {
                    continue;
                }

                // Checked after every await because a newer Start may have cancelled this load,
                // and its bitmap must not overwrite the newer one.
                token.ThrowIfCancellationRequested();
                base.Source = bitmap;
                if (MetadataLandscape)
                {
                    // Images wider than 1.25:1 fill the frame: 1920×1080 (about 1.78) uses
                    // UniformToFill, while 1000×1000 is letterboxed with Uniform.
                    base.Stretch = ((bitmap.PixelWidth > bitmap.PixelHeight * 1.25) ? Stretch.UniformToFill : Stretch.Uniform);
                }

                // A cache hit ends the work only if it is exact for this width, not stale, and no
                // metadata is needed; otherwise it stays visible as a placeholder while loading
                // continues.
                if (!ArtworkImageCache.ExactCached(uri, width, scope) || ArtworkImageCache.Stale(uri, scope) || needMetadata)
                {
                    break;
                }

                return;
            }

            await artworkLoadGate.IdleAsync(token).ConfigureAwait(continueOnCapturedContext: true);
            if (item != null && needMetadata)
            {
                MetadataSupplement metadataSupplement = await EmbyMetadataFallback.ResolveAsync(item, token).ConfigureAwait(continueOnCapturedContext: true);
                // A freshly resolved supplement replaces the cached one when it is not null.
                urls = Ordered(metadataSupplement ?? cached);
            }

            foreach (string url in urls)
            {
                // Second pass: loads through the gate, and the first bitmap obtained is applied
                // and ends the method.
                if (Valid(url, out var uri) && (await ArtworkImageCache.LoadAsync(uri!, width, scope, artworkLoadGate, token, PublicPoster).ConfigureAwait(continueOnCapturedContext: true)) is { } bitmap)
                {
                    await artworkLoadGate.IdleAsync(token).ConfigureAwait(continueOnCapturedContext: true);
                    token.ThrowIfCancellationRequested();
                    // Uses the same 1.25 rule as the first pass, while portrait mode keeps its
                    // current Stretch.
                    base.Stretch = ((MetadataLandscape && bitmap.PixelWidth <= bitmap.PixelHeight * 1.25) ? Stretch.Uniform : (MetadataLandscape ? Stretch.UniformToFill : base.Stretch));
                    base.Source = bitmap;
                    return;
                }
            }

            // If metadata was not resolved earlier and every candidate failed, it is resolved now
            // and only its supplement URLs are tried as a last resort.
            if (item != null && !needMetadata)
            {
                MetadataSupplement metadataSupplement = await EmbyMetadataFallback.ResolveAsync(item, token).ConfigureAwait(continueOnCapturedContext: true);
                foreach (string url in Supplement(metadataSupplement))
                {
                    if (Valid(url, out var uri) && (await ArtworkImageCache.LoadAsync(uri!, width, scope, artworkLoadGate, token, PublicPoster).ConfigureAwait(continueOnCapturedContext: true)) is { } bitmap)
                    {
                        await artworkLoadGate.IdleAsync(token).ConfigureAwait(continueOnCapturedContext: true);
                        token.ThrowIfCancellationRequested();
                        base.Source = bitmap;
                        if (MetadataLandscape)
                        {
                            base.Stretch = ((bitmap.PixelWidth > bitmap.PixelHeight * 1.25) ? Stretch.UniformToFill : Stretch.Uniform);
                        }

                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }
}
