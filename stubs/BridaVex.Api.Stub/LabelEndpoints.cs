// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    /// <summary>The label designer's product pages, categories and template catalog.</summary>
    private static void MapLabel(WebApplication app)
    {
        app.MapGet("/api/v1/label/products", (string? search, string? category, int? skip, int? take, Store db) =>
        {
            var q = (search ?? "").Trim();
            var found = db.Items
                .Where(i => q.Length == 0 || Matches(i.Name, q) || Matches(i.Code, q) || i.Variants.Any(v => v.Barcode == q))
                .Where(i => string.IsNullOrEmpty(category) || i.CategoryName == category)
                .ToList();
            return new ItemPage
            {
                Items = found.Skip(skip ?? 0).Take(take is > 0 ? take.Value : 500).ToList(),
                TotalCount = found.Count
            };
        });
        app.MapGet("/api/v1/label/categories", (Store db) =>
            db.Items.Select(i => i.CategoryName).OfType<string>().Distinct().Order().ToList());

        app.MapPost("/api/v1/label/templates", (DesignTemplate template, Store db) =>
        {
            if (string.IsNullOrWhiteSpace(template.Id))
                template.Id = Store.NewId();
            db.LabelTemplates[template.Id] = (template, DateTime.Now);
            return InfoOf(template, DateTime.Now);
        });
        app.MapGet("/api/v1/label/templates", (DesignTemplateType? type, Store db) =>
            db.LabelTemplates.Values.Where(e => type == null || e.Template.Type == type)
                .OrderBy(e => e.Template.Name).Select(e => InfoOf(e.Template, e.UpdatedAt)).ToList());
        app.MapGet("/api/v1/label/templates/{id}", (string id, Store db) =>
            db.LabelTemplates.TryGetValue(id, out var entry) ? Results.Ok(entry.Template) : Error(404, "Şablon bulunamadı."));
    }

    private static LabelTemplateInfo InfoOf(DesignTemplate t, DateTime updatedAt) =>
        new() { Id = t.Id, Name = t.Name, Type = t.Type, UpdatedAt = updatedAt };
}
