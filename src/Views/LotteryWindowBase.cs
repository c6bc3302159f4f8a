/*
 * The frame the draw windows share: a title, a body the subclass fills and a status line. A window
 * belongs to the account signed in when it opened: Valid turns false once that account signs out
 * or changes, or the window closes, and Lifetime is cancelled on close so requests in flight stop.
 * Attempt runs one step and shows its failure in the status line while the window is still valid.
 */
using System.Windows;
using System.Windows.Controls;
using PelleNor.Controls;
using PelleNor.ViewModels;

namespace PelleNor.Views;

internal abstract class LotteryWindowBase : Window
{
    readonly long? _uid;
    readonly string _cookie;
    protected MainViewModel Model { get; }
    protected Grid Body { get; } = new();
    protected TextBlock StatusText { get; } = GameUi.Text("", 13, GameUi.Muted);
    protected CancellationTokenSource Lifetime { get; } = new();

    protected LotteryWindowBase(MainViewModel model, string title, double width)
    {
        Model = model;
        _uid = model.Profile?.Uid;
        _cookie = model.Portal.SessionIdentity;
        Title = title;
        Width = width; Height = 720; MinWidth = 420; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = GameUi.Theme("AppBackground", "#0B1A26");
        var root = new DockPanel { Margin = new Thickness(24) };
        var header = GameUi.Text(title, 22, bold: true);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(StatusText, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(StatusText);
        root.Children.Add(Body);
        Content = root;
        Closed += (_, _) => Lifetime.Cancel();
    }

    protected bool Valid => !Lifetime.IsCancellationRequested && Model.IsAuthenticated
        && Model.Profile?.Uid == _uid && Model.Portal.SessionIdentity == _cookie;

    protected async Task Attempt(Func<Task> step)
    {
        try { await step(); }
        catch (Exception error) { if (Valid) StatusText.Text = error.Message; }
    }
}
