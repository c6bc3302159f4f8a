/*
 * Maps a DownloadTaskItem's status to a colour brush from the application resources. Passing
 * "soft" as the parameter returns a faded copy.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using PelleNor.Models;

namespace PelleNor.Views;

public sealed class DownloaderStatusBrush : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a DownloadTaskItem, or has an unlisted status, falls back to
        // MutedText.
        var key = value is DownloadTaskItem item ? DownloaderTaskPolicy.Status(item) switch
        {
            DownloaderTaskPolicy.Completed => "MintColor",
            DownloaderTaskPolicy.Downloading or DownloaderTaskPolicy.Checking => "AccentColor",
            DownloaderTaskPolicy.Queued or DownloaderTaskPolicy.Uploading or DownloaderTaskPolicy.Paused or DownloaderTaskPolicy.Seeding => "GoldColor",
            DownloaderTaskPolicy.Error => "DangerColor",
            _ => "MutedText",
        } : "MutedText";
        // Cloning gives a modifiable copy, so setting Opacity never changes the shared resource
        // brush.
        var brush = ((Brush)Application.Current.FindResource(key)).Clone();
        if (parameter as string == "soft")
        {
            brush.Opacity = 0.14;
        }
        return brush;
    }

    /// <summary>
    /// The converter works one way only, so edits are never written back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
