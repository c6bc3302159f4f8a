/*
 * Tells the member that something failed, in a dialog over the window that holds the owner: the
 * title, the message and a close button only.
 */
using System.Windows;

namespace PelleNor.Views;

internal static class FeedbackDialog
{
    public static void ShowFailure(FrameworkElement owner, string title, string message)
    {
        var dialog = new FormDialog(owner, title);
        dialog.Text(message);
        dialog.Submit.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
    }
}
