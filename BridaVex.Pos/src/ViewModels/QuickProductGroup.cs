/*
 * Turns quick-sale group and button DTOs into view models for the POS tile grid. Groups carry a
 * selection flag and their usable buttons. Each button resolves its label, spans, variant, price,
 * weight badge and a tile image loaded from the local image store. `QuickTileMetrics` maps a tile
 * size code to font sizes and padding.
 */
using System.Windows;
using System.Windows.Media;
using BridaVex.Licensing;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed class QuickProductGroup : ViewModelBase
{
    private bool _isSelected;

    public QuickProductGroup(PosQuickButtonGroupDto dto)
    {
        Id = dto.Id;
        Name = dto.Name;
        SortOrder = dto.SortOrder;
        // Buttons without an item are dropped here, which is what allows `QuickProductButton` to
        // treat `Item` as non-null.
        Buttons = dto.Buttons.Where(x => x.Item is not null).Select(x => new QuickProductButton(x)).ToList();
    }

    public string Id { get; }
    public string Name { get; }
    public int SortOrder { get; }
    public bool IsVirtual { get; }
    public List<QuickProductButton> Buttons { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}

public sealed class QuickProductButton : ViewModelBase
{
    private ImageSource? _tileImage;

    public QuickProductButton(PosQuickButtonDto dto)
    {
        Id = dto.Id;
        // A blank label falls back to the item name, and then to an empty string.
        Label = !string.IsNullOrWhiteSpace(dto.Label) ? dto.Label : dto.Item?.Name ?? "";
        SortOrder = dto.SortOrder;
        // Spans are clamped to at least 1, so a DTO span of 0 or -2 still occupies one cell.
        RowSpan = Math.Max(1, dto.RowSpan);
        ColSpan = Math.Max(1, dto.ColSpan);
        Item = dto.Item!;
        // Without an explicit variant, the item's first variant is used. This can be null when the
        // item has no variants.
        ItemVariant = dto.ItemVariant ?? dto.Item?.Variants.FirstOrDefault();
        RefreshTileImage();
    }

    public string Id { get; }
    public string Label { get; }
    public int SortOrder { get; }
    public int RowSpan { get; }
    public int ColSpan { get; }
    public bool IsVirtual { get; }
    public ItemDto Item { get; }
    public ItemVariantDto? ItemVariant { get; }
    public string? Code => Item.Code;
    /// <summary>
    /// For example, SalePrice 0 and ListPrice 25 give 25. A SalePrice of 30 wins over any list
    /// price, and no variant gives 0.
    /// </summary>
    public double Price => ItemVariant is { SalePrice: > 0 }
        ? ItemVariant.SalePrice
        : ItemVariant?.ListPrice ?? 0;
    /// <summary>
    /// The tile counts as weighted if either helper check matches the item.
    /// </summary>
    public bool IsWeighted => ItemWeightHelper.IsWeighted(Item) || ItemWeightHelper.IsScaleItem(Item);
    public string? UnitBadge => ItemWeightHelper.UnitBadge(Item);

    /// <summary>Quick sale tile image.</summary>
    public ImageSource? TileImage
    {
        get => _tileImage;
        private set
        {
            // `HasImage` is raised only when `SetField` reports an actual change of the image.
            if (SetField(ref _tileImage, value))
                OnPropertyChanged(nameof(HasImage));
        }
    }

    public bool HasImage => TileImage is not null;

    /// <summary>
    /// The image is reloaded from the store by item id. The constructor calls this method, and it
    /// is public so the tile can be refreshed later.
    /// </summary>
    public void RefreshTileImage()
    {
        TileImage = ItemImageStore.Load(Item.Id);
    }
}

public sealed class QuickTileMetrics
{
    public required double LabelFontSize { get; init; }
    public required double MetaFontSize { get; init; }
    public required double PriceFontSize { get; init; }
    public required Thickness Padding { get; init; }

    /// <summary>
    /// Any code other than XS, S or L, including null, gets the middle metrics: label 12, meta 10,
    /// price 14.
    /// </summary>
    public static QuickTileMetrics ForSize(string size) => size switch
    {
        "XS" => new QuickTileMetrics { LabelFontSize = 10, MetaFontSize = 9, PriceFontSize = 12, Padding = new Thickness(6, 5, 6, 5) },
        "S" => new QuickTileMetrics { LabelFontSize = 11, MetaFontSize = 9, PriceFontSize = 13, Padding = new Thickness(7, 6, 7, 6) },
        "L" => new QuickTileMetrics { LabelFontSize = 13, MetaFontSize = 10, PriceFontSize = 16, Padding = new Thickness(10, 8, 10, 8) },
        _ => new QuickTileMetrics { LabelFontSize = 12, MetaFontSize = 10, PriceFontSize = 14, Padding = new Thickness(8, 7, 8, 7) }
    };
}
