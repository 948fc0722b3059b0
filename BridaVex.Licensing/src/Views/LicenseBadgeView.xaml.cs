/*
 * Code-behind for the license badge control; it only loads its markup.
 */
using System.Windows.Controls;

namespace BridaVex.Licensing.Views;

public partial class LicenseBadgeView : UserControl
{
    public LicenseBadgeView() => InitializeComponent();
}
