/*
 * Declares a private record holding a saved server entry's Id, Label and ServerId.
 */
using System.Windows.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView : UserControl
{
    private sealed record SavedEmbyServer(string Id, string Label, string ServerId);
}
