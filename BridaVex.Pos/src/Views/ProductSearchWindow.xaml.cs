using System.Windows;
using System.Windows.Input;
using BridaVex.Pos.ViewModels;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Services;

namespace BridaVex.Pos.Views;

public enum ProductSearchPickMode
{
    /// <summary>
    /// AddToCart is explicitly 0, so it is the default value of the enum.
    /// </summary>
    AddToCart = 0,
    AssignQuickButton
}

/// <summary>Item search; every pick goes to the caller, and ProductSearchOptions says whether the window then closes.</summary>
public partial class ProductSearchWindow : Window
{
    private readonly ApiClient _api;
    private readonly ProductSearchOptions _options;
    private readonly Action<ProductSearchRow> _onPick;

    private ProductSearchWindow(ApiClient api, ProductSearchOptions options, Action<ProductSearchRow> onPick)
    {
        _api = api;
        _options = options;
        _onPick = onPick;
        InitializeComponent();
        Title = options.WindowTitle;
        ConfirmButton.Content = options.ConfirmButtonText;
        QueryBox.Text = options.InitialQuery ?? "";
        WeightedOnlyBox.IsChecked = options.WeightedOnlyDefault;
        Loaded += async (_, _) =>
        {
            QueryBox.Focus();
            await SearchAsync();
        };
    }

    /// <summary>
    /// ShowDialog blocks until the window closes. Picks reach the caller only through onPick, never
    /// through a return value.
    /// </summary>
    public static void Open(Window? owner, ApiClient api, ProductSearchOptions options, Action<ProductSearchRow> onPick) =>
        new ProductSearchWindow(api, options, onPick) { Owner = owner }.ShowDialog();

    private async void OnSearchClick(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void OnQueryKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // The key is marked handled, so Enter starts a search and goes no further.
        e.Handled = true;
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        StatusText.Text = "Aranıyor…";
        try
        {
            // The query is trimmed and at most 100 items are requested. The weighted filter then
            // runs on the client, so fewer than 100 rows may appear.
            var items = await _api.SearchItemsAsync(QueryBox.Text.Trim(), 100);
            var rows = ProductSearchRow.From(items.Where(i =>
                WeightedOnlyBox.IsChecked != true || ItemWeightHelper.IsWeighted(i) || ItemWeightHelper.IsScaleItem(i)));
            ResultsList.ItemsSource = rows;
            // The first row is preselected so Confirm works right after a search. An empty result
            // sets -1, which clears the selection.
            ResultsList.SelectedIndex = rows.Count > 0 ? 0 : -1;
            StatusText.Text = $"{rows.Count} ürün";
        }
        catch (Exception ex)
        {
            // A failed search only changes the status text, so the previous results stay in the
            // list.
            StatusText.Text = ex.Message;
        }
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not ProductSearchRow row)
            return;
        _onPick(row);
        if (_options.CloseOnPick)
        {
            // Setting DialogResult closes the window that ShowDialog opened.
            DialogResult = true;
            return;
        }

        // When the window stays open, the query is selected so the next typed text replaces it.
        StatusText.Text = "Eklendi: " + row.Name;
        QueryBox.Focus();
        QueryBox.SelectAll();
    }
}
