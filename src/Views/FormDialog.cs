/*
 * A dialog built in code: the caller appends labelled inputs through the helper methods, registers
 * work with OnSubmit, then shows the window. Inputs appear in the order of the calls, between the
 * title and a status line, with a right-aligned cancel and submit row below. The whole stack sits
 * in a scroll viewer. A failed submit leaves the dialog open and shows the exception message. A
 * successful one sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelleNor.Views;

internal sealed class FormDialog : Window
{
    private readonly StackPanel _content = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    public Button Submit { get; }

    public FormDialog(FrameworkElement owner, string title, double width = 540)
    {
        // The owner is the window that contains the given element, and CenterOwner positions the
        // dialog against it.
        Owner = Window.GetWindow(owner);
        Title = title;
        Width = width;
        // The height grows with the content up to the work area minus 80, but never below 400. A
        // work area of 1040 gives 960, and one of 300 gives 400. Past that the scroll viewer
        // scrolls.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 80);
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)FindResource("AppBackground");
        Foreground = (Brush)FindResource("PrimaryText");
        Submit = new Button { Content = "确定", MinWidth = 100, Margin = new Thickness(0, 18, 0, 0) };
        // IsCancel makes Escape press this button, which closes the dialog without a result.
        var cancel = new Button { Content = "取消", Margin = new Thickness(0, 18, 10, 0), IsCancel = true };
        cancel.Click += (_, _) => Close();
        var outer = new StackPanel { Margin = new Thickness(24) };
        outer.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 18) });
        outer.Children.Add(_content);
        outer.Children.Add(_status);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(cancel); buttons.Children.Add(Submit);
        outer.Children.Add(buttons);
        Content = new ScrollViewer { Content = outer, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public void AddElement(UIElement element) => _content.Children.Add(element);
    /// <summary>
    /// Collapses everything added to the content panel, labels included. The status line and
    /// buttons stay visible.
    /// </summary>
    public void HideInputs()
    {
        foreach (UIElement child in _content.Children)
            child.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Also writes the caption that the input helpers place above their controls.
    /// </summary>
    public void Text(string text) => _content.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
    public TextBox Field(string label, string value = "", bool multiline = false)
    {
        Text(label);
        // A multiline box is at least 90 high, accepts Enter and wraps. A single-line box is at
        // least 38 high and does not wrap.
        var box = new TextBox { Text = value, Margin = new Thickness(0, 0, 0, 12), MinHeight = multiline ? 90 : 38, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        _content.Children.Add(box);
        return box;
    }
    public PasswordBox Password(string label, string value = "")
    {
        Text(label);
        var box = new PasswordBox { Password = value, Margin = new Thickness(0, 0, 0, 12), MinHeight = 38 };
        _content.Children.Add(box);
        return box;
    }
    public CheckBox Check(string label, bool value = false)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 0, 0, 12) };
        _content.Children.Add(box);
        return box;
    }
    /// <summary>
    /// display becomes DisplayMemberPath; when it is empty, items show their ToString text.
    /// </summary>
    public ComboBox Choice<T>(string label, IEnumerable<T> items, string display = "", T? selected = default)
    {
        Text(label);
        var box = new ComboBox { ItemsSource = items, DisplayMemberPath = display, MinHeight = 38, Margin = new Thickness(0, 0, 0, 12) };
        box.SelectedItem = selected;
        // A selected value that is default or not among the items leaves the index at -1, so the
        // first item is chosen instead.
        if (box.SelectedIndex < 0) box.SelectedIndex = 0;
        _content.Children.Add(box);
        return box;
    }

    public ListBox MultiChoice<T>(string label, IEnumerable<T> items, string display = "")
    {
        Text(label);
        // Multiple mode toggles an item on each click; the caller reads the result from
        // SelectedItems.
        var box = new ListBox { ItemsSource = items, DisplayMemberPath = display, SelectionMode = SelectionMode.Multiple, MaxHeight = 260, MinHeight = 120, Margin = new Thickness(0, 0, 0, 12) };
        _content.Children.Add(box);
        return box;
    }
    /// <summary>
    /// Refills a list made by MultiChoice with items and selects selected.
    /// </summary>
    public void SetMultiChoice<T>(ListBox box, IEnumerable<T> items, T selected)
    {
        box.ItemsSource = items;
        box.SelectedItem = selected;
    }
    public void Notice(string message) => _status.Text = message;
    /// <summary>
    /// Each call adds another handler, so every registered action runs on one click. Submit stays
    /// disabled while the action is awaited, which blocks repeat clicks. It is re-enabled in every
    /// case.
    /// </summary>
    public void OnSubmit(Func<Task> action) => Submit.Click += async (_, _) =>
    {
        Submit.IsEnabled = false;
        try { await action(); DialogResult = true; }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { Submit.IsEnabled = true; }
    };
}
