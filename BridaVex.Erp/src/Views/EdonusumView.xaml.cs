/*
 * Code-behind for the e-Dönüşüm account view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class EdonusumView : UserControl
{
    public EdonusumView() => InitializeComponent();
}
