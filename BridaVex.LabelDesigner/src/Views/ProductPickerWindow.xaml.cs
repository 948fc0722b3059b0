/*
 * A dialog that searches up to 200 products per query and returns the chosen product with a copy
 * count. A search runs once when the window loads and again on the button or Enter; only one page
 * is shown. On OK a selection is required, and SelectedProduct and Copies are set just before
 * DialogResult closes the window.
 */
using System.Windows;
using System.Windows.Input;
using BridaVex.LabelDesigner.Services;

namespace BridaVex.LabelDesigner.Views;

/// <summary>Picks one product from the API and the number of labels to print.</summary>
public partial class ProductPickerWindow : Window
{
    public ProductPickerWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await SearchAsync();
    }

    public ProductItem? SelectedProduct { get; private set; }
    public int Copies { get; private set; } = 1;

    private async Task SearchAsync()
    {
        StatusText.Text = "Aranıyor…";
        try
        {
            var result = await ProductService.SearchAsync(SearchBox.Text, 200);
            // Each search replaces the list; when a search fails, the previous results stay.
            ProductList.ItemsSource = result.Items;
            StatusText.Text = $"{result.Items.Count} / {result.TotalCount} ürün";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await SearchAsync();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (ProductList.SelectedItem is not ProductItem product)
        {
            StatusText.Text = "Bir ürün seçin";
            return;
        }

        SelectedProduct = product;
        // Text that is not a number gives 1; other values are clamped to 1–999, the same as in the
        // batch print page.
        Copies = int.TryParse(CopiesBox.Text, out var copies) ? Math.Clamp(copies, 1, 999) : 1;
        DialogResult = true;
    }
}
