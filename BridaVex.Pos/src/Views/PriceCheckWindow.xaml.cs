/*
 * Shows a price check dialog: pressing Enter in the barcode box looks up the barcode through the
 * API and shows the item's name, code and barcode, and price, or a not-found message. The price
 * comes from the delegate the caller passes in. Escape or the close button closes the window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Pos.Views;

public partial class PriceCheckWindow : Window
{
    private readonly ApiClient _api;
    private readonly Func<ItemDto, ItemVariantDto?, double> _priceOf;
    /// <summary>
    /// Set only while a lookup is pending, so pressing Enter again meanwhile does nothing instead
    /// of starting a second request.
    /// </summary>
    private bool _busy;

    public PriceCheckWindow(ApiClient api, Func<ItemDto, ItemVariantDto?, double> priceOf)
    {
        _api = api;
        _priceOf = priceOf;
        InitializeComponent();
        // Focus is set once the window has loaded, so scanner input goes straight into the box.
        Loaded += (_, _) =>
        {
            BarcodeBox.Focus();
            Keyboard.Focus(BarcodeBox);
        };
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private async void OnBarcodePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await LookupAsync();
    }

    private async Task LookupAsync()
    {
        if (_busy)
            return;

        var query = BarcodeBox.Text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            StatusText.Text = "Barkod girin";
            return;
        }

        _busy = true;
        StatusText.Text = "Aranıyor…";

        try
        {
            var lookup = await _api.LookupItemByBarcodeAsync(query);
            if (lookup is { Found: true, Item: not null })
            {
                // The variant is chosen in this order: the id the lookup returned, then a variant
                // whose trimmed barcode matches the query ignoring case, then the first variant.
                // It stays null only if the item has no variants.
                ItemVariantDto? variant = null;
                if (!string.IsNullOrEmpty(lookup.ItemVariantId))
                    variant = lookup.Item.Variants.FirstOrDefault(v => v.Id == lookup.ItemVariantId);
                variant ??= lookup.Item.Variants.FirstOrDefault(v =>
                    string.Equals(v.Barcode?.Trim(), query, StringComparison.OrdinalIgnoreCase));
                variant ??= lookup.Item.Variants.FirstOrDefault();

                var price = _priceOf(lookup.Item, variant);
                ItemNameText.Text = lookup.Item.Name;
                // Blank parts are dropped, so the separator appears only between two present
                // values.
                ItemMetaText.Text = string.Join(" · ",
                    new[] { lookup.Item.Code, variant?.Barcode ?? lookup.Item.DisplayBarcode }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                PriceText.Text = $"{price:N2} ₺";
                StatusText.Text = "";
                BarcodeBox.Clear();
                BarcodeBox.Focus();
            }
            else
            {
                ItemNameText.Text = "Bulunamadı";
                ItemMetaText.Text = query;
                PriceText.Text = "—";
                StatusText.Text = "Bu barkod sistemde yok";
                BarcodeBox.SelectAll();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
