/*
 * A smoke run of the community chat through the full main window, offline. The fixture model
 * restores its session and opens the Chat section, the chat is synchronised from the fixture
 * portal, and the chat page's picker check selects an emoji, a sticker and a GIF, each of which
 * must close the picker. The window is then saved as community.png and report.json records the
 * state seen; any exception writes report.json with passed false instead. The window ends the
 * application whatever the outcome.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static class CommunitySmokePreview
{
    internal static void Show(string folder) => DesktopLayoutPreview.RunOffline(folder, model => new MainWindow(model), async (model, window) =>
    {
        model.NavigateCommand.Execute("Chat");
        await model.RefreshChatInspectionAsync();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var chat = window.SectionHost.Children.OfType<ChatView>().FirstOrDefault() ?? throw new InvalidOperationException("Chat page not shown");
        if (model.ChatMessages.Count == 0) throw new InvalidOperationException("Chat not synchronised: " + model.ChatStatus);
        chat.InspectPickerClose();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        PlayerPolishPreview.Save((FrameworkElement)window.Content, Path.Combine(folder, "community.png"));
        return new { passed = true, offline = true, signedIn = model.IsAuthenticated, section = model.CurrentSection, messages = model.ChatMessages.Count, chatStatus = model.ChatStatus, pickerClosed = true };
    });
}
