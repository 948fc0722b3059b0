// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using System.Text.Json;
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

/// <summary>POS data: quick buttons and the company from the seed, shifts and the till of each sale.</summary>
public sealed partial class Store
{
    private List<PosQuickButtonGroupDto>? _quickButtonGroups;
    private CompanyDto? _company;

    public List<PosQuickButtonGroupDto> QuickButtonGroups => _quickButtonGroups ??= SeedList<PosQuickButtonGroupDto>("quickButtonGroups");
    public CompanyDto Company => _company ??= Seed["company"]?.Deserialize<CompanyDto>(Json) ?? new CompanyDto();
    public List<ShiftDto> Shifts { get; } = new();
    /// <summary>Cash register each sale was rung up at (document id → register id).</summary>
    public Dictionary<string, string?> SaleCashRegisters { get; } = new();

    /// <summary>The given device, else the register's device, when it is active; otherwise null.</summary>
    public string? ActiveFiscalDeviceId(string? cashRegisterId, string? fiscalDeviceId)
    {
        var id = fiscalDeviceId ?? CashRegisters.FirstOrDefault(c => c.Id == cashRegisterId)?.FiscalDevice?.Id;
        return FiscalDevices.FirstOrDefault(d => d.Id == id && d.IsActive)?.Id;
    }
}
