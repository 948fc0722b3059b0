/*
 * Holds one module's display data for a license catalog row, including whether it is active and
 * its status text.
 */
namespace BridaVex.Licensing.ViewModels;

public sealed class LicenseModuleRow
{
    public string ModuleCode { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";
    public bool Active { get; init; }
    public bool InheritedFromCore { get; init; }
    public string StatusText { get; init; } = "";
    public string DetailText { get; init; } = "";
}
