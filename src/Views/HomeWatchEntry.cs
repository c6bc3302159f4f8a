/*
 * Holds the fields of one home-screen watch entry, including its kind, progress value and label;
 * Resume is true only when the kind is HomeWatchKind.Resume.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using D=System.Windows.Controls.DataGrid;
using MS=System.Windows.Media;
using MI=System.Windows.Media.Imaging;
using SD=System.Drawing;
namespace PelleNor.Views;
sealed record HomeWatchEntry(string Id,string Title,string Subtitle,string Image,HomeWatchKind Kind,double Progress,string Server,string Label){public bool Resume=>Kind==HomeWatchKind.Resume;}
