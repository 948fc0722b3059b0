using System.Net;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Models;

namespace BridaVex.LabelDesigner.Services;

/// <summary>The label template catalog on the local API server, shared by every till.</summary>
public static class TemplateCatalogStore
{
    /// <summary>Stores the template under its Id (a new entry, or over the one with that Id).</summary>
    public static Task SaveAsync(DesignTemplate template) =>
        ProductService.Client.PostAsync<LabelTemplateInfo>("/api/v1/label/templates", template);

    public static async Task<IReadOnlyList<(string? Id, string Name, DateTime UpdatedAt)>> ListAsync(DesignTemplateType type)
    {
        var list = await ProductService.Client.GetAsync<List<LabelTemplateInfo>>("/api/v1/label/templates?type=" + type);
        return list.Select(t => ((string?)t.Id, t.Name, t.UpdatedAt)).ToList();
    }

    public static async Task<DesignTemplate?> LoadAsync(string id)
    {
        try
        {
            return await ProductService.Client.GetAsync<DesignTemplate>("/api/v1/label/templates/" + Uri.EscapeDataString(id));
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }
}
