/*
 * This is the batch label printing page. RefreshAllAsync fills the template, printer and category
 * lists and loads the first product page. SearchAsync adds pages of products to the _products
 * collection bound to ProductList, and _page records the last page loaded. Print_Click resolves
 * the print options once, then checks and prints each selected product in turn, stopping at the
 * first print that fails. The two events ask the hosting window to open settings or the designer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaVex.LabelDesigner.Services;
using BridaVex.LabelDesigner.ViewModels;
using BridaVex.Shared.Compliance;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.LabelDesigner.Views;

/// <summary>Batch printing: search products page by page, pick a template and print a label for each.</summary>
public partial class PrintView : UserControl
{
    /// <summary>
    /// Bound to ProductList once in the constructor; later searches change its contents, never the
    /// binding.
    /// </summary>
    private readonly ObservableCollection<ProductItem> _products = new();
    /// <summary>
    /// The last page loaded successfully; More_Click asks for the next one.
    /// </summary>
    private int _page = 1;

    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? OpenDesignerRequested;

    public PrintView()
    {
        InitializeComponent();
        ProductList.ItemsSource = _products;
    }

    /// <summary>Templates, printer profiles, categories and the first page of products.</summary>
    public async Task RefreshAllAsync()
    {
        var settings = AppSettingsStore.Load();
        // Templates come from the local design folder for three types; entries whose Load returns
        // null are dropped. Each label reads "type · name".
        var templates = new[] { DesignTemplateType.Price, DesignTemplateType.Shelf, DesignTemplateType.Product }
            .SelectMany(type => DesignFolderService.List(type)
                .Select(e => (Template: DesignFolderService.Load(e.FullPath), Label: $"{TemplateStorageService.DisplayNameFor(type)} · {e.DisplayName}")))
            .Where(e => e.Template != null)
            .Select(e => new LabeledOption<DesignTemplate>(e.Template!, e.Label))
            .ToList();
        // Keeps the current template across refreshes, or else the last one printed with. It falls
        // back to the first template, or to no selection when the list is empty.
        var keep = (TemplateCombo.SelectedItem as LabeledOption<DesignTemplate>)?.Value.Id ?? settings.LastTemplateId;
        TemplateCombo.ItemsSource = templates;
        TemplateCombo.SelectedItem = templates.FirstOrDefault(t => t.Value.Id == keep) ?? templates.FirstOrDefault();

        // The empty value means the printer stored in the template. Index 0 is set on every
        // refresh, so a chosen printer override is reset.
        PrinterCombo.ItemsSource = settings.Printers.Select(p => new LabeledOption<string>(p.Id, p.Name))
            .Prepend(new LabeledOption<string>("", "Şablondaki yazıcı")).ToList();
        PrinterCombo.SelectedIndex = 0;

        try
        {
            // The category is read before the list is replaced and set back afterwards, so a
            // refresh keeps the filter; "" means all categories.
            var category = CategoryCombo.SelectedValue as string ?? "";
            CategoryCombo.ItemsSource = (await ProductService.GetCategoriesAsync())
                .Select(c => new LabeledOption<string>(c, c))
                .Prepend(new LabeledOption<string>("", "Tüm kategoriler")).ToList();
            CategoryCombo.SelectedValue = category;
            // SearchAsync catches its own errors, so this catch mostly reports a failed category
            // fetch.
            await SearchAsync(1);
        }
        catch (Exception ex)
        {
            StatusText.Text = "API hatası: " + ex.Message;
        }
    }

    private async Task SearchAsync(int page)
    {
        StatusText.Text = "Aranıyor…";
        try
        {
            var result = await ProductService.SearchAsync(new ProductSearchOptions
            {
                Query = SearchBox.Text,
                CategoryId = CategoryCombo.SelectedValue as string,
                Page = page,
                Limit = 100
            });
            // Page 1 replaces the list and later pages append to it. On an error none of this
            // runs, so _page stays the same and More asks for that page again.
            if (page == 1)
                _products.Clear();
            foreach (var product in result.Items)
                _products.Add(product);
            _page = page;
            // More stays enabled only while the result reports further pages.
            MoreButton.IsEnabled = result.HasMore;
            // For example, after the first page of 250 matches this shows "100 / 250 ürün".
            StatusText.Text = $"{_products.Count} / {result.TotalCount} ürün";
        }
        catch (Exception ex)
        {
            StatusText.Text = "API hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Async void event handler; SearchAsync catches its own exceptions, so none escape here.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync(1);

    private async void More_Click(object sender, RoutedEventArgs e) => await SearchAsync(_page + 1);

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await SearchAsync(1);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => ProductList.SelectAll();

    /// <summary>Products whose data fails the template's compliance profile are skipped and listed.</summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateCombo.SelectedItem is not LabeledOption<DesignTemplate> { Value: var template })
        {
            StatusText.Text = "Önce bir şablon seçin";
            return;
        }

        var products = ProductList.SelectedItems.Cast<ProductItem>().ToList();
        if (products.Count == 0)
        {
            StatusText.Text = "Yazdırılacak ürünleri seçin";
            return;
        }

        // Text that is not a number gives 1; other values are clamped to 1–999, so "0" gives 1 and
        // "5000" gives 999.
        var copies = int.TryParse(CopiesBox.Text, out var c) ? Math.Clamp(c, 1, 999) : 1;
        // An empty printer value means the template's own printer, as the first combo entry
        // offers.
        var options = PrintOptionsResolver.ForTemplate(template.PrinterProfileId, copies, false, PrinterCombo.SelectedValue as string);
        // Loaded once and passed to ToLabelData for every product in the batch.
        var settings = AppSettingsStore.Load();
        if (settings.LastTemplateId != template.Id)
        {
            // The template printed with is offered first on the next start.
            settings.LastTemplateId = template.Id;
            AppSettingsStore.Save(settings);
        }

        var printed = 0;
        var skipped = new List<string>();
        foreach (var product in products)
        {
            var data = ProductService.ToLabelData(product, settings);
            // Checked only for templates with a compliance profile. A product with errors is
            // skipped, and its summary is collected for the message below.
            if (template.ComplianceProfile != ComplianceProfile.None)
            {
                var check = ComplianceValidator.ValidatePrint(template, data, product.DisplayName);
                if (check.HasErrors)
                {
                    skipped.Add(check.FormatSummary(3));
                    continue;
                }
            }

            // A failed print stops the batch; later products are neither printed nor counted.
            if (!TemplateRenderService.Print(template, data, product.DisplayName, options))
                break;
            printed++;
        }

        // Shows the printer name, or the output mode when no printer name is set.
        StatusText.Text = $"{printed} ürün yazdırıldı ({copies} adet) · {options.PrinterName ?? options.OutputMode}";
        if (skipped.Count > 0)
            MessageBox.Show("Uyumluluk hataları nedeniyle atlanan ürünler:\n\n" + string.Join("\n\n", skipped),
                "BridaVex Etiket", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OpenDesigner_Click(object sender, RoutedEventArgs e) => OpenDesignerRequested?.Invoke(this, EventArgs.Empty);

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
}
