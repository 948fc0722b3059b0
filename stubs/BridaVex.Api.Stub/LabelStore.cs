// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public sealed partial class Store
{
    /// <summary>Label template catalog by Id, with the time each was last saved.</summary>
    public Dictionary<string, (DesignTemplate Template, DateTime UpdatedAt)> LabelTemplates { get; } = new();
}
