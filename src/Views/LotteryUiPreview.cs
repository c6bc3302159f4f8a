/*
 * The prize-draw interface of the chat, offline. A ChatView over the fixture model shows the
 * draws' float once the fixture session is restored and the draw list read; then the draw centre
 * (on its publish form) and the detail of the first fixture draw open the way the chat opens
 * them. chat.png, center.png and detail.png are saved with report.json; any exception writes
 * report.json with passed false instead. The application shuts down whatever the outcome.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace PelleNor.Views;

internal static class LotteryUiPreview
{
    internal static void Show(string folder) => DesktopLayoutPreview.RunOffline(folder, model =>
    {
        var window = new Window { Title = "抽奖界面离线预览", Width = 1100, Height = 780, Content = new ChatView { DataContext = model } };
        window.SetResourceReference(Window.BackgroundProperty, "AppBackground");
        return window;
    }, async (model, window) =>
    {
        var chat = (ChatView)window.Content;
        await model.RefreshChatInspectionAsync();
        await model.Lottery.RefreshAsync();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        if (model.Lottery.Items.Length == 0) throw new InvalidOperationException("No draws listed: " + model.Lottery.Message);
        PlayerPolishPreview.Save(chat, Path.Combine(folder, "chat.png"));
        model.OpenLottery();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var center = Application.Current.Windows.OfType<LotteryCenterWindow>().Single();
        PlayerPolishPreview.Save((FrameworkElement)center.Content, Path.Combine(folder, "center.png"));
        var first = model.Lottery.Items[0].Id;
        model.OpenLottery(first);
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var detail = Application.Current.Windows.OfType<LotteryDetailWindow>().Single(w => w.LotteryId == first);
        PlayerPolishPreview.Save((FrameworkElement)detail.Content, Path.Combine(folder, "detail.png"));
        return new { passed = true, offline = true, draws = model.Lottery.Items.Length, detailId = first, centerShown = center.IsVisible, detailShown = detail.IsVisible };
    });
}
