/*
 * Code-behind for the wallet view; the constructor only loads the layout defined in its XAML.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public partial class WalletView : UserControl
{
    public WalletView()
    {
        InitializeComponent();
    }
}
