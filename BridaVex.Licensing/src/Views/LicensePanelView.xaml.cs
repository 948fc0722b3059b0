/*
 * Code-behind for the license panel control; it only loads its markup.
 */
using System.Windows.Controls;

namespace BridaVex.Licensing.Views;

public partial class LicensePanelView : UserControl
{
    public LicensePanelView() => InitializeComponent();
}
