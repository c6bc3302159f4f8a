/*
 * The lobby chat in its sidebar mode, offline: a ChatView over the fixture model, switched to the
 * compact sidebar title and margins, alone in a narrow window. After the fixture session is
 * restored and the chat synchronised, the window is saved as sidebar.png and report.json records
 * the sizes seen; any exception writes report.json with passed false instead. The application
 * shuts down whatever the outcome.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static class ChatSidebarPreview
{
    internal static void Show(string folder) => DesktopLayoutPreview.RunOffline(folder, model =>
    {
        var chat = new ChatView { DataContext = model };
        chat.SetSidebarMode(true);
        var window = new Window { Title = "聊天侧栏离线预览", Width = 420, Height = 760, Content = chat };
        window.SetResourceReference(Window.BackgroundProperty, "AppBackground");
        return window;
    }, async (model, window) =>
    {
        var chat = (ChatView)window.Content;
        await model.RefreshChatInspectionAsync();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        if (model.ChatMessages.Count == 0) throw new InvalidOperationException("Chat not synchronised: " + model.ChatStatus);
        PlayerPolishPreview.Save(chat, Path.Combine(folder, "sidebar.png"));
        return new { passed = true, offline = true, width = chat.ActualWidth, height = chat.ActualHeight, titleSize = chat.ChatTitle.FontSize, messages = model.ChatMessages.Count };
    });
}
