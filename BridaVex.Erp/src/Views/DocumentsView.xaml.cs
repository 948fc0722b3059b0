/*
 * Code-behind for the documents view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class DocumentsView : UserControl
{
    public DocumentsView() => InitializeComponent();
}
