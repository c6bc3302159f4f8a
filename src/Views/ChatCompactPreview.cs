/*
 * The lobby chat in the main window at its smallest size, offline. The fixture model restores its
 * session and opens the Chat section; after the chat is synchronised, the chat page's reply check
 * picks the newest message as the reply target and opens the picker, so the composer is at its
 * fullest. The window is saved as compact.png and report.json records what was shown; any
 * exception writes report.json with passed false instead. The window ends the application
 * whatever the outcome.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static class ChatCompactPreview
{
    internal static void Show(string folder) => DesktopLayoutPreview.RunOffline(folder, model =>
    {
        var window = new MainWindow(model);
        window.Width = window.MinWidth;
        window.Height = window.MinHeight;
        return window;
    }, async (model, window) =>
    {
        model.NavigateCommand.Execute("Chat");
        await model.RefreshChatInspectionAsync();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var chat = window.SectionHost.Children.OfType<ChatView>().FirstOrDefault() ?? throw new InvalidOperationException("Chat page not shown");
        await chat.OpenReplyInspectionAsync();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        if (model.ChatReply is null) throw new InvalidOperationException("No reply target: " + model.ChatStatus);
        PlayerPolishPreview.Save((FrameworkElement)window.Content, Path.Combine(folder, "compact.png"));
        return new { passed = true, offline = true, width = window.ActualWidth, height = window.ActualHeight, messages = model.ChatMessages.Count, replyId = model.ChatReply.Id, pickerOpen = chat.MediaPanelHost.Visibility == Visibility.Visible };
    });
}
