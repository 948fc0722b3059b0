/*
 * Cash registers and fiscal devices as the API returns them; a register may have no device, and a
 * device may carry its register's name.
 */
namespace BridaVex.Shared.Models;

public sealed class CashRegisterDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public FiscalDeviceDto? FiscalDevice { get; set; }
}

public sealed class FiscalDeviceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? CashRegisterName { get; set; }
    public bool IsActive { get; set; }
}
