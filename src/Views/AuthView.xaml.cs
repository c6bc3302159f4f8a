/*
 * Code-behind for a user control whose constructor only loads its XAML content.
 */
namespace PelleNor.Views;

public partial class AuthView : System.Windows.Controls.UserControl
{
    public AuthView() => InitializeComponent();
}
