// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVex.Api.Stub;

/// <summary>In-memory data of the stand-in: the seed file, then whatever the clients post.</summary>
public sealed class Store
{
    public Store(string seedPath)
    {
        Seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
    }

    public JsonObject Seed { get; }

    /// <summary>Every handler runs under this lock, so the stores need no other guard.</summary>
    public object Gate { get; } = new();

    public static string NewId() => Guid.NewGuid().ToString("N");
}
