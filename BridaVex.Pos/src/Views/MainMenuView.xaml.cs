/*
 * Code-behind for the main menu view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Pos.Views;

public partial class MainMenuView : UserControl
{
    public MainMenuView()
    {
        InitializeComponent();
    }
}
