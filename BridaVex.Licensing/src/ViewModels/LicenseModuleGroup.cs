/*
 * Holds one category name and the module rows shown under it.
 */
using System.Collections.ObjectModel;

namespace BridaVex.Licensing.ViewModels;

public sealed class LicenseModuleGroup
{
    public string Category { get; init; } = "";
    public ObservableCollection<LicenseModuleRow> Modules { get; init; } = new();
}
