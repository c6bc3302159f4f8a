/*
 * Builds an editor for the lobby order. The list of game titles can be reordered by drag and drop
 * or by the up and down buttons. It works on a private copy of _lobbyOrder until save writes the
 * copy back, persists it and rebuilds the lobby.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.Controls;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    UIElement LobbyOrderEditor()
    {
        var order = _lobbyOrder.ToList();
        var list = new ListBox { AllowDrop = true, MinHeight = 160 };
        void Refresh() => list.ItemsSource = order.Select(Title).ToArray();
        void Move(int from, int to)
        {
            // Guards the edges: no selection gives from -1, up at the top gives to -1, and down at
            // the bottom gives to == Count. All of these are ignored.
            if (from < 0 || to < 0 || to >= order.Count || from == to) return;
            var kind = order[from];
            // Remove, then insert at the target: moving 0 to 2 in [a,b,c] gives [b,c,a].
            order.RemoveAt(from);
            order.Insert(to, kind);
            Refresh();
            list.SelectedIndex = to;
        }
        list.PreviewMouseMove += (_, ev) =>
        {
            if (ev.LeftButton == MouseButtonState.Pressed && list.SelectedIndex >= 0)
                DragDrop.DoDragDrop(list, order[list.SelectedIndex], DragDropEffects.Move);
        };
        list.Drop += (_, ev) =>
        {
            // A drop that lands outside every list item finds no container and changes nothing.
            if (ev.Data.GetData(typeof(string)) is string kind
                && ev.OriginalSource is DependencyObject source
                && ItemsControl.ContainerFromElement(list, source) is ListBoxItem item)
                Move(order.IndexOf(kind), list.ItemContainerGenerator.IndexFromContainer(item));
        };
        Refresh();
        return new StackPanel { Margin = new Thickness(0, 12, 0, 0), Children = {
            list,
            new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = {
                new Button { Content = "上移", Margin = new Thickness(0, 0, 8, 0), Command = new AsyncRelayCommand(() => { Move(list.SelectedIndex, list.SelectedIndex - 1); return Task.CompletedTask; }) },
                new Button { Content = "下移", Margin = new Thickness(0, 0, 8, 0), Command = new AsyncRelayCommand(() => { Move(list.SelectedIndex, list.SelectedIndex + 1); return Task.CompletedTask; }) },
                new Button { Content = "恢复默认", Margin = new Thickness(0, 0, 8, 0), Command = new AsyncRelayCommand(() => { order = GameKinds.ToList(); Refresh(); return Task.CompletedTask; }) },
                new Button { Content = "保存顺序", Style = (Style)FindResource("P"), Command = new AsyncRelayCommand(() =>
                {
                    // Restore default resets only the local copy; nothing is kept until this save
                    // runs.
                    _lobbyOrder = order.ToArray();
                    LocalPreferences.Save("games.lobbyOrder", _lobbyOrder);
                    BuildLobby();
                    return Task.CompletedTask;
                }) }
            } }
        } };
    }
}
