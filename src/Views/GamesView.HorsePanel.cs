/*
 * Handles the horse-race buttons. Each handler opens the horse game view where needed, then runs a
 * create, join or feed request through RunAsync. Any stake typed into the race box is checked
 * before a request is sent. The handlers are HorsePanel's, whose race box and match they read;
 * nothing builds a HorsePanel now, and the lobby card's buttons reach the same rules through
 * HorseRaceAsync and HorseCareAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.Controls;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
sealed partial class HorsePanel
{
    async void HorseQuick(object sender, RoutedEventArgs e)
    {
        await view.OpenGameAsync("horse", 0, false);
        await view.RunAsync(() => view.QuickCreateHorseAsync(100));
    }
    async void HorseStart(object sender, RoutedEventArgs e)
    {
        // Bad stakes are rejected locally: a non-number, or 80, shows the message and sends
        // nothing.
        if (!long.TryParse(race.Text, out var amount) || amount < 100)
        {
            view.Status.Text = "报名額应至少为 100 银元。";
            view.Status.Visibility = Visibility.Visible;
            return;
        }
        // With no active match there is nothing to join, so the entered stake starts a new race
        // instead.
        if (!Models.JsonData.Flag(match, "active", false))
        {
            await view.RunAsync(() => view.QuickCreateHorseAsync(amount));
            return;
        }
        await view.OpenGameAsync("horse", 0, false);
        await view.RunAsync(() => view.HorseActionAsync("join", "", true, amount));
    }
    async void HorseLobbyStart(object sender, RoutedEventArgs e)
    {
        await view.OpenGameAsync("horse", 0, false);
        await view.RunAsync(() => view.QuickCreateHorseAsync(100));
    }
    async void HorseFeed(object sender, RoutedEventArgs e) { if (sender is Button { Tag: JsonElement feed }) await view.RunAsync(() => view.HorseActionAsync("feed", Models.JsonData.Text(feed, "key"), false)); }
}
}
