/*
 * Draws a round avatar with a one-character initial underneath and an image on top, clipped to an
 * ellipse that follows the control's size. Changing Source, Url or DisplayName, and loading, all
 * run Refresh. Refresh prefers an explicit Source; otherwise it loads an http or https Url through
 * a cache shared by every avatar. While no image is set, the initial stays visible.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleNor.Controls;

/// <summary>Circular user avatar with a remote image and an initials fallback.</summary>
public sealed class UserAvatar : Grid
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(UserAvatar), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
        nameof(Url), typeof(string), typeof(UserAvatar), new PropertyMetadata("", Changed));
    /// <summary>
    /// Defaults to "H", the same letter Refresh uses for a blank name.
    /// </summary>
    public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
        nameof(DisplayName), typeof(string), typeof(UserAvatar), new PropertyMetadata("H", Changed));
    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public string DisplayName { get => (string)GetValue(DisplayNameProperty); set => SetValue(DisplayNameProperty, value); }
    private readonly TextBlock _initial = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = Brushes.White,
        FontWeight = FontWeights.Bold
    };
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };
    /// <summary>
    /// Static and keyed by the URL string, so every avatar showing the same address shares one
    /// bitmap.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = new();
    /// <summary>
    /// The URL behind the current image, or empty when the image came from Source or nothing is
    /// loaded.
    /// </summary>
    private string _loadedUrl = "";

    public UserAvatar()
    {
        SetResourceReference(BackgroundProperty, "PanelSoft");
        // The resource reference replaces the white foreground set above and follows theme
        // changes.
        _initial.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        Children.Add(_initial);
        Children.Add(_image);
        SizeChanged += (_, _) =>
        {
            Clip = new EllipseGeometry(new Point(ActualWidth / 2, ActualHeight / 2), ActualWidth / 2, ActualHeight / 2);
            // The initial scales with the avatar: a height of 40 pixels gives 16, and anything
            // under 25 pixels stays at 10.
            _initial.FontSize = Math.Max(10, ActualHeight * 0.4);
        };
        Loaded += (_, _) => Refresh();
    }

    private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e) => ((UserAvatar)obj).Refresh();

    private void Refresh()
    {
        _initial.Text = string.IsNullOrWhiteSpace(DisplayName)
            ? "H" : StringInfo.GetNextTextElement(DisplayName);
        if (Source != null)
        {
            _image.Source = Source;
            // Clearing the loaded URL makes a later switch back to Url load again instead of
            // hitting the early return below.
            _loadedUrl = "";
            return;
        }
        // Skips reloading when the same URL is already displayed.
        if (_loadedUrl == Url && _image.Source != null) return;
        _image.Source = null;
        _loadedUrl = "";
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        if (Cache.TryGetValue(Url, out var cached))
        {
            _image.Source = cached;
            _loadedUrl = Url;
            return;
        }
        // Any exception while creating the bitmap is caught and leaves the image empty, so the
        // initial shows.
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // Decoding at 256 pixels wide bounds the memory each cached bitmap holds.
            bitmap.DecodePixelWidth = 256;
            bitmap.UriSource = uri;
            bitmap.EndInit();
            var url = Url;
            // Uses the URL captured at load time, and clears the image only if this avatar still
            // shows the failed bitmap.
            bitmap.DownloadFailed += (_, _) =>
            {
                Cache.Remove(url);
                if (_image.Source == bitmap)
                {
                    _image.Source = null;
                    _loadedUrl = "";
                }
            };
            // At 256 entries, one entry is dropped before adding: the first one the dictionary
            // enumerates.
            if (Cache.Count >= 256) Cache.Remove(Cache.Keys.First());
            Cache[url] = bitmap;
            _image.Source = bitmap;
            _loadedUrl = url;
        }
        catch { _image.Source = null; }
    }
}
