namespace BridaVex.Shared.Services;

/// <summary>The programs of the suite; the executable of each is BridaVex.{value}.exe.</summary>
public enum BridaVexApp
{
    Pos,
    Erp,
    Restaurant,
    ControlPanel
}
