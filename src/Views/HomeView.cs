/*
 * Builds the home screen's watch section, orders its game cards and switches the overview grid
 * between one and two columns. ConnectWatchSection keeps its state in closures: the last entry
 * array and a four-second timer. The timer runs only while the view is loaded and visible, and the
 * section is rebuilt only when the entries change. Game cards are reordered to the saved
 * preference on load and whenever the view becomes visible. ArrangeCards records its last layout
 * decision in _wide so the grid is touched only when that decision flips.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Set while a GameRequested handler is awaited, so repeated clicks cannot start a second open.
    /// </summary>
    private bool _openingGame;
    /// <summary>
    /// Null until the first measured layout, then the last wide or narrow decision, which sets the
    /// thresholds used next.
    /// </summary>
    private bool? _wide;

    public HomeView()
    {
        InitializeComponent();
        Overview.SizeChanged += (_, _) => ArrangeCards();
        Loaded += (_, _) =>
        {
            ArrangeCards();
            SyncGameCards();
        };
        IsVisibleChanged += (_, args) =>
        {
            if ((bool)args.NewValue) SyncGameCards();
        };
    }

    public event Func<string, Task>? GameRequested;

    /// <summary>
    /// Each call creates its own timer and subscribes its own Loaded, Unloaded and IsVisibleChanged
    /// handlers.
    /// </summary>
    internal void ConnectWatchSection(WatchView watch, MainViewModel model)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        HomeWatchEntry[]? previous = null;
        void Update()
        {
            // The profile uid is used only when authenticated. A signed-out user and a missing
            // profile both give 0.
            var uid = model.IsAuthenticated ? model.Profile?.Uid ?? 0 : 0;
            var entries = watch.HomeWatchEntries(uid);
            // The arrays are compared element by element. Unchanged entries keep the existing
            // visuals, and the scroll positions of their rows, in place.
            if (previous?.SequenceEqual(entries) == true) return;
            previous = entries;
            var stack = GameUi.Stack();
            var header = new DockPanel();
            var watchAll = GameUi.Button("进入观影 →", () =>
            {
                model.NavigateCommand.Execute("Watch");
                return Task.CompletedTask;
            }, secondary: true, compact: true);
            DockPanel.SetDock(watchAll, Dock.Right);
            header.Children.Add(watchAll);
            header.Children.Add(GameUi.Text("观影专区"));
            stack.Children.Add(header);
            // Each kind gets one titled horizontal row, in enum declaration order. Kinds without
            // entries add nothing, and any kind other than the first two gets the third heading.
            foreach (var kind in Enum.GetValues<HomeWatchKind>())
            {
                var rows = entries.Where(entry => entry.Kind == kind).ToArray();
                if (rows.Length == 0) continue;
                stack.Children.Add(GameUi.Text(kind switch
                {
                    HomeWatchKind.Resume => "继续观看",
                    HomeWatchKind.Following => "追更提醒",
                    _ => "最近更新"
                }));
                var list = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var entry in rows)
                {
                    // A click navigates to the Watch page first and then opens this particular
                    // entry there.
                    var button = GameUi.Button("", () =>
                    {
                        model.NavigateCommand.Execute("Watch");
                        return watch.OpenHomeWatchEntryAsync(entry);
                    }, secondary: true, compact: true);
                    button.Width = 210; button.Height = 126;
                    button.Padding = new Thickness(0);
                    button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    button.VerticalContentAlignment = VerticalAlignment.Stretch;
                    button.ToolTip = entry.Title;
                    System.Windows.Automation.AutomationProperties.SetName(button, entry.Title);
                    // The Grid overlays its children in the order they are added: image, then a
                    // translucent text band at the bottom, an optional badge at the top right, and
                    // the progress bar last on top.
                    var content = new Grid { Background = Brushes.Black, ClipToBounds = true };
                    if (entry.Image is not null)
                        content.Children.Add(new RemoteImage { SourceUrl = entry.Image, Stretch = Stretch.UniformToFill });
                    var text = GameUi.Stack(GameUi.Text(entry.Title, 14, Brushes.White),
                        GameUi.Text(entry.Subtitle, 12, Brushes.White, false));
                    foreach (var run in text.Children.OfType<TextBlock>())
                    {
                        run.TextWrapping = TextWrapping.Wrap;
                        run.TextTrimming = TextTrimming.CharacterEllipsis;
                    }
                    content.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(184, 0, 0, 0)),
                        Padding = new Thickness(9, 5, 9, 3),
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Child = text
                    });
                    if (entry.Label.Length > 0) content.Children.Add(new Border
                    {
                        Background = Brushes.Black, CornerRadius = new CornerRadius(6),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(6), Padding = new Thickness(6, 3, 6, 3),
                        Child = GameUi.Text(entry.Label, 11, Brushes.White, false)
                    });
                    // Progress is used as a fraction of the 210-pixel card width: 0.5 gives a
                    // 105-pixel bar. Anything wider is clipped by ClipToBounds.
                    if (entry.Resume && entry.Progress > 0) content.Children.Add(new Border
                    {
                        Width = entry.Progress * 210, Height = 3, Background = GameUi.Cyan,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom
                    });
                    button.Content = content;
                    list.Children.Add(button);
                }
                stack.Children.Add(new ScrollViewer
                {
                    Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }
            // The whole section is replaced on every change; no part of the previous visuals is
            // reused.
            HomeWatchCard.Child = stack;
        }
        async void Refresh()
        {
            await watch.RefreshHomeWatchPreviewAsync();
            // Between the await and this check the view may have been hidden, so the rebuild is
            // skipped then.
            if (IsVisible) Update();
        }
        void Poll(object? sender, EventArgs e)
        {
            // Each tick starts a refresh and discards the returned task, so ticks do not wait for
            // one another.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await watch.RefreshHomeWatchPreviewAsync();
                if (IsVisible) Update();
            });
        }
        // Hidden or unloaded stops polling and cancels the preview. Otherwise, cached entries are
        // shown at once, then the timer starts and a fresh refresh is begun.
        void Sync()
        {
            if (!IsLoaded || !IsVisible)
            {
                timer.Stop();
                watch.CancelHomeWatchPreview();
                return;
            }
            Update();
            timer.Start();
            Refresh();
        }
        timer.Tick += Poll;
        Loaded += (_, _) => Sync();
        Unloaded += (_, _) => { timer.Stop(); watch.CancelHomeWatchPreview(); };
        IsVisibleChanged += (_, _) => Sync();
    }

    private async void GameCard_Click(object sender, RoutedEventArgs e)
    {
        // Requires a Button whose Tag is a string key, and at least one subscriber.
        if (_openingGame || sender is not Button { Tag: string key } || GameRequested is null) return;
        _openingGame = true;
        // The finally clears the flag even when the handler throws, so cards are not left
        // disabled.
        try { await GameRequested(key); }
        finally { _openingGame = false; }
    }

    private void SyncGameCards()
    {
        var keys = GameMenuOrder.Home(LocalPreferences.Read("games.lobbyOrder", GameMenuOrder.Default));
        // The dictionary throws if two cards share a Tag, and the cast throws on a non-string Tag.
        var buttons = GameCards.Children.OfType<Button>().ToDictionary(card => (string)card.Tag);
        if (GameCards.Children.OfType<Button>().Select(card => (string)card.Tag).SequenceEqual(keys)) return;
        GameCards.Children.Clear();
        // Cards whose key is not in the saved order leave the panel. Keys with no matching card
        // are skipped.
        foreach (var key in keys)
            if (buttons.TryGetValue(key, out var button)) GameCards.Children.Add(button);
    }

    private void ArrangeCards()
    {
        var width = Overview.ActualWidth;
        if (width <= 0) return;
        // Hysteresis: the first decision splits at 900. Once wide, it stays wide down to 876; once
        // narrow, it needs 924. At 890 the layout keeps whatever it already was.
        var wide = _wide is null ? width >= 900 : (bool)_wide ? width >= 876 : width >= 924;
        if (_wide == wide) return;
        _wide = wide;
        // Wide gives columns of 1.1*, a 16-pixel gap and 1*, with TodayCard in column 2. Narrow
        // collapses the gap and right column and moves TodayCard below, into row 1.
        Overview.ColumnDefinitions[0].Width = new GridLength(wide ? 1.1 : 1, GridUnitType.Star);
        Overview.ColumnDefinitions[2].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Overview.ColumnDefinitions[1].Width = new GridLength(wide ? 16 : 0);
        Grid.SetColumn(TodayCard, wide ? 2 : 0);
        Grid.SetRow(TodayCard, wide ? 0 : 1);
        TodayCard.Margin = new Thickness(0, wide ? 0 : 16, 0, 0);
    }
}
