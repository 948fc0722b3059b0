/*
 * Loads the parties view, and on a double-click runs EditCommand when the DataContext is
 * PartiesManagementViewModel and the command can execute.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BridaVex.Pos.ViewModels;

namespace BridaVex.Pos.Views;

public partial class PartiesManagementView
{
    public PartiesManagementView()
    {
        InitializeComponent();
    }

    private void OnEditDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is PartiesManagementViewModel vm && vm.EditCommand.CanExecute(null))
        {
            vm.EditCommand.Execute(null);
        }
    }
}
