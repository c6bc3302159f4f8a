/*
 * Builds the card-table lobby: a quick-create row for each game kind, join and open handlers for
 * listed tables, and a refresh that fetches the lobby's kinds one at a time into shared caches. Rule
 * numbers come from the lobby JSON, with fallbacks. The chosen stake is remembered for each kind.
 * Table actions all go through RunAsync or OpenGameAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.Controls;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    UIElement QuickCreateCard(JsonElement root, string kind)
    {
        // Texas always starts at 100. Other kinds take rules.quickAnte, then rules.defaultAnte,
        // then 100, and never go below 1.
        var ante = kind == "texas"
            ? 100L
            : Math.Max(1L, Models.JsonData.Number(root, "rules.quickAnte", Models.JsonData.Number(root, "rules.defaultAnte", 100L)));
        // Both limits fall back to the ante, and max is raised to at least min, so a lobby with no
        // rules accepts only the ante itself.
        var min = Math.Max(1L, Models.JsonData.Number(root, "rules.minAnte", ante));
        var max = Math.Max(min, Models.JsonData.Number(root, "rules.maxAnte", min));
        var step = Math.Max(1L, Models.JsonData.Number(root, "rules.anteStep", 1L));
        void RememberAmount(string value) => LocalPreferences.Save("game.amount." + kind, value);
        // Restores the last stake typed for this kind. Every keystroke is saved, valid or not, and
        // the value is checked only on create.
        var anteBox = new TextBox { Width = 90, Text = LocalPreferences.Read("game.amount." + kind, ante.ToString()), HorizontalContentAlignment = HorizontalAlignment.Center };
        anteBox.TextChanged += (_, _) => RememberAmount(anteBox.Text);
        Task CreateAsync()
        {
            // The amount must land on the step grid counted from min. With min 100, max 1000 and
            // step 50, 250 passes because (250-100)%50 = 0, while 220 leaves 20 and is rejected.
            if (!long.TryParse(anteBox.Text, out var amount) || amount < min || amount > max || (amount - min) % step != 0)
                throw new InvalidOperationException($"底注应为 {min:N0}–{max:N0}，步长 {step:N0}。");
            return kind == "texas" ? QuickCreateTexasAsync(amount) : QuickCreateCardAsync(kind, amount);
        }
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = {
            new TextBlock { Text = "底注", Style = (Style)FindResource("Sub"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
            anteBox,
            new Button { Content = "快速开桌", Style = (Style)FindResource("P"), Margin = new Thickness(10, 0, 0, 0), Command = new AsyncRelayCommand(async () => await RunAsync(CreateAsync)) },
            new Button { Content = "进入", Margin = new Thickness(10, 0, 0, 0), Command = new AsyncRelayCommand(() => OpenGameAsync(kind, 0, false)) }
        } };
    }
    /// <summary>
    /// Join is allowed only for unoccupied tables. Open needs the table to be occupied or owned by
    /// the user.
    /// </summary>
    async void LobbyJoin(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { Tag: JsonElement table } && !Models.JsonData.Flag(table, "occupied", false)) await LobbyTableCommand(table, "join")(); }
    async void LobbyOpen(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { Tag: JsonElement table } && (Models.JsonData.Flag(table, "occupied", false) || Models.JsonData.Flag(table, "isOwner", false))) await LobbyTableCommand(table, "open")(); }
    Func<Task> LobbyTableCommand(JsonElement table, string action)
    {
        // Kind and round are read once, from the Tag element of the clicked control.
        var kind = Models.GameLobby.Kind(table);
        var round = Models.GameLobby.Round(table);
        return async () =>
        {
            if (action == "join")
                await RunAsync(() => kind == "texas"
                    ? JoinTexasAsync(round, Models.JsonData.Number(table, "amount", Models.JsonData.Number(table, "ante", 0L)))
                    : JoinLobbyTableAsync(kind, round, table));
            else
                await OpenGameAsync(kind, round, true);
        };
    }
    /// <summary>
    /// One lobby poll: a quick cycle fetches the table kinds, a deep cycle (at most once a minute)
    /// every kind and the leaderboards. A card whose reply did not change is left as it is, and a
    /// failed fetch keeps the card's last result with a note.
    /// </summary>
    async Task RefreshLobbyAsync()
    {
        // A poll while a refresh runs returns at once, so ticks do not pile up behind a slow portal.
        if (_lobbyRefreshing) return;
        _lobbyRefreshing = true;
        // Each call bumps the generation. A slower earlier refresh, or one that outlives a logout
        // or account switch, then returns without writing stale data.
        var generation = ++_lobbyRefreshGeneration;
        long? uid = Main?.Profile?.Uid;
        bool Current() => generation == _lobbyRefreshGeneration && (Main?.IsAuthenticated ?? false) && Main.Profile?.Uid == uid;
        Task<JsonElement> Fetch(string kind) => Portal.GameAsync(kind, 0, _lifetime.Token);
        void Loaded(string kind, JsonElement root)
        {
            var unchanged = !_lobbyErrors.ContainsKey(kind) && _lobby.TryGetValue(kind, out var last) && last.GetRawText() == root.GetRawText();
            _lobby[kind] = root;
            _lobbyErrors.Remove(kind);
            // The cache is always updated, but the card is redrawn only while the channel list is
            // visible.
            if (Channels.IsVisible && !unchanged) UpdateLobbyCard(kind);
        }
        void Failed(string kind, Exception error)
        {
            _lobbyErrors[kind] = error.Message;
            if (Channels.IsVisible) UpdateLobbyCard(kind);
        }
        var (kinds, deep) = GameLobbyRefresh.Cycle(GameKinds, ref _slowLobbyRefresh, DateTime.UtcNow);
        // The leaderboards load alongside a deep cycle's card fetches, without being awaited.
        if (deep) _ = LoadLeaderboardAsync();
        try
        {
        // Kinds are fetched one after another. A failure is recorded only for that kind, and the
        // loop moves on to the next.
        foreach (var kind in kinds)
        {
            try
            {
                var root = await Fetch(kind);
                if (!Current()) return;
                Loaded(kind, root);
            }
            catch (Exception error)
            {
                if (!Current()) return;
                Failed(kind, error);
            }
        }
        }
        finally { if (generation == _lobbyRefreshGeneration) _lobbyRefreshing = false; }
    }
}
