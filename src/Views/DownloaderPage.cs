/*
 * One nested page of the downloaders section: a header with a close button, the title and an
 * action row, a notice line, and a scrolling body that the caller fills. OnSubmit adds a button to
 * the action row that runs the caller's work and closes the page when it succeeds; a failure stays
 * on the page as the notice. ClosePage is what closing means; the host that shows the page sets it
 * when the caller has not.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelleNor.Views;

internal sealed class DownloaderPage : UserControl
{
    public StackPanel Body { get; } = new();
    public StackPanel Actions { get; } = new() { Orientation = Orientation.Horizontal };
    public TextBlock Notice { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    public Action? ClosePage { get; set; }

    public DownloaderPage(string title, string closeLabel)
    {
        var close = new Button { Content = closeLabel, Margin = new Thickness(0, 0, 12, 0) };
        close.Click += (_, _) => ClosePage?.Invoke();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(close, Dock.Left);
        DockPanel.SetDock(Actions, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Actions);
        header.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Notice.SetResourceReference(TextBlock.ForegroundProperty, "GoldColor");
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(Notice, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(Notice);
        root.Children.Add(new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    public TextBlock Text(string value)
    {
        var text = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        Body.Children.Add(text);
        return text;
    }

    public TextBox Field(string label, string value = "", bool multiline = false)
    {
        Text(label).Margin = new Thickness(0, 0, 0, 4);
        var box = new TextBox { Text = value, MinHeight = multiline ? 90 : 38, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, Margin = new Thickness(0, 0, 0, 12) };
        Body.Children.Add(box);
        return box;
    }

    /// <summary>
    /// The button stays disabled while the work runs, so a second click does not send it twice.
    /// </summary>
    public Button OnSubmit(Func<Task> action, string label = "确定")
    {
        var submit = new Button { Content = label, MinWidth = 90 };
        submit.SetResourceReference(StyleProperty, "PrimaryButtonStyle");
        submit.Click += async (_, _) =>
        {
            submit.IsEnabled = false;
            try { await action(); ClosePage?.Invoke(); }
            catch (Exception error) { Notice.Text = error.Message; }
            finally { submit.IsEnabled = true; }
        };
        Actions.Children.Add(submit);
        return submit;
    }
}
