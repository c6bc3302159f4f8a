/*
 * Holds the bindable state of one library shelf on the watch screen: the library, optional account
 * and source library ids, a total, a status line with change notification and an observable list
 * of items.
 */
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Control=System.Windows.Controls.Control;
using UserControl=System.Windows.Controls.UserControl;
using Button=System.Windows.Controls.Button;
using Brushes=System.Windows.Media.Brushes;
using MediaPanel=System.Windows.Controls.Panel;
using ListBox = System.Windows.Controls.ListBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Orientation = System.Windows.Controls.Orientation;
using Grid = System.Windows.Controls.Grid;

namespace PelleNor.Views;
public sealed class EmbyShelf(EmbyLibrary library):INotifyPropertyChanged
{
    public EmbyLibrary Library{get;}=library;
    public string? ServerAccountId{get;init;}
    public string? SourceLibraryId{get;init;}
    public int? Total{get;set;}
    /// <summary>
    /// Empty without a source library. The virtual recently-added shelf shows its loaded item
    /// count, and other shelves show Total with group separators (12345 becomes 12,345 in an
    /// English culture) or a dash while Total is null.
    /// </summary>
    public string CountLabel=>SourceLibraryId is null?"":SourceLibraryId=="obvirel.virtual.recently-added"?Items.Count.ToString():Total?.ToString("N0")??"—";
    public string Status{get=>_status;set{_status=value;PropertyChanged?.Invoke(this,new(nameof(Status)));}}
    /// <summary>
    /// Starts as a loading message until Status is set.
    /// </summary>
    private string _status="正在读取最近添加…";
    public ObservableCollection<EmbyItem> Items{get;}=[];
    public event PropertyChangedEventHandler? PropertyChanged;
}
public partial class ModulePreviewView:UserControl
{
    public ModulePreviewView(){}
}
