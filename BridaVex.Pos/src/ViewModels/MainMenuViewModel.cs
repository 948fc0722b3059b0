/*
 * Builds the main menu as three card groups whose cards run commands owned by MainViewModel, and
 * tracks which single group is expanded. The constructor wires the toggle command and calls
 * RefreshCards, which puts a new group instance into each property and reads license flags that
 * only change badge text. The day summary text is read from MainViewModel and is refreshed only
 * when OnDaySummaryChanged is called.
 */
using System.Windows.Input;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed class MainMenuViewModel : ViewModelBase
{
    private readonly MainViewModel _main;

    /// <summary>
    /// Empty placeholders keep the group properties non-null until RefreshCards, called from the
    /// constructor, replaces them with filled groups.
    /// </summary>
    private MenuCategoryGroup _groupOperations = new()
    {
        Name = "İşlemler",
        Items = new List<MenuCardItem>()
    };

    private MenuCategoryGroup _groupIntegration = new()
    {
        Name = "Entegrasyon",
        Items = new List<MenuCardItem>()
    };

    private MenuCategoryGroup _groupSystem = new()
    {
        Name = "Sistem",
        Items = new List<MenuCardItem>()
    };

    /// <summary>
    /// Key of the one expanded group; an empty string means every group is collapsed, and the
    /// operations group starts open.
    /// </summary>
    private string _expandedGroup = "operations";

    public MainMenuViewModel(MainViewModel main)
    {
        _main = main;
        // A parameter that is not a string arrives as null, and ToggleGroup ignores it.
        ToggleGroupCommand = new RelayCommand(p => ToggleGroup(p as string));
        RefreshCards();
    }

    public MainViewModel Main => _main;
    public ReportsViewModel Reports => _main.ReportsVm;

    public ICommand ToggleGroupCommand { get; }

    public bool IsOperationsExpanded => _expandedGroup == "operations";
    public bool IsIntegrationExpanded => _expandedGroup == "integration";
    public bool IsSystemExpanded => _expandedGroup == "system";

    /// <summary>
    /// Accordion toggle: the open group's key closes it, and any other key opens that group
    /// instead. Example: with "operations" open, "system" sets the key to "system", and "system"
    /// again sets it to "". Keys are compared ordinally, so a differently cased or unknown key
    /// leaves all three flags false.
    /// </summary>
    private void ToggleGroup(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        _expandedGroup = string.Equals(_expandedGroup, key, StringComparison.Ordinal) ? "" : key;
        // All three flags are raised because one toggle can turn one flag off and another on.
        OnPropertyChanged(nameof(IsOperationsExpanded));
        OnPropertyChanged(nameof(IsIntegrationExpanded));
        OnPropertyChanged(nameof(IsSystemExpanded));
    }

    public MenuCategoryGroup GroupOperations
    {
        get => _groupOperations;
        private set => SetField(ref _groupOperations, value);
    }

    public MenuCategoryGroup GroupIntegration
    {
        get => _groupIntegration;
        private set => SetField(ref _groupIntegration, value);
    }

    public MenuCategoryGroup GroupSystem
    {
        get => _groupSystem;
        private set => SetField(ref _groupSystem, value);
    }

    /// <summary>
    /// DaySummaryText has no change notice of its own, so whoever updates DaySummary must call this
    /// for the view to refresh.
    /// </summary>
    public void OnDaySummaryChanged()
    {
        OnPropertyChanged(nameof(DaySummaryText));
    }

    public string DaySummaryText =>
        string.IsNullOrWhiteSpace(_main.DaySummary)
            ? "Bugün henüz satış yok"
            : _main.DaySummary;

    /// <summary>
    /// Call again after the license state changes so the badges follow; the license flags pick only
    /// badge text, and every card keeps its command.
    /// </summary>
    public void RefreshCards()
    {
        var canFz = _main.LicenseState.IsEnabled("MOD_FISCAL_DEVICE");
        var canLabel = _main.LicenseState.IsEnabled("MOD_LABEL_DESIGNER");

        // Assigned through the property rather than the field so the change goes through SetField.
        GroupOperations = new MenuCategoryGroup
        {
            Name = "İşlemler",
            Items = new List<MenuCardItem>
            {
                Card("Satış ekranı", "Barkod, sepet ve tahsilat.", "Aktif", "İşlemler", _main.ShowSalesCommand, isPrimary: true),
                Card("Ürün yönetimi", "Ürün, fiyat ve stok.", "Aktif", "İşlemler", _main.ShowProductsCommand),
                Card("Raporlar", "Gün sonu ve özetler.", "Aktif", "İşlemler", _main.ShowReportsCommand),
                Card("Cariler", "Müşteri / tedarikçi.", "Aktif", "İşlemler", _main.ShowPartiesCommand),
                Card("Etiket", "Barkod ve raf etiketi.", canLabel ? "Lisanslı" : "Lisans isteğe bağlı", "İşlemler", _main.ShowEtiketCommand),
            }
        };

        GroupIntegration = new MenuCategoryGroup
        {
            Name = "Entegrasyon",
            Items = new List<MenuCardItem>
            {
                Card("Stok / belgeler (ERP)", "Depo ve satış belgeleri — ERP açılır.", "ERP", "Entegrasyon", _main.LaunchErpCommand),
                Card("Kasalar", "Kasa tanımları.", "Aktif", "Entegrasyon", _main.ShowCashRegistersCommand),
                Card("Mali cihazlar", "ÖKC / yazar kasa.", canFz ? "Lisanslı" : "Lisans gerekli", "Entegrasyon", _main.ShowFiscalDevicesCommand),
            }
        };

        GroupSystem = new MenuCategoryGroup
        {
            Name = "Sistem",
            Items = new List<MenuCardItem>
            {
                Card("Ayarlar", "POS, terazi, para birimi.", "Aktif", "Sistem", _main.ShowSettingsCommand),
                Card("Çıkış yap", "Oturumu kapat.", "Aktif", "Sistem", _main.LogoutCommand),
            }
        };
    }

    /// <summary>
    /// Every card built here has IsEnabled set to true.
    /// </summary>
    private static MenuCardItem Card(
        string title,
        string description,
        string badge,
        string category,
        ICommand command,
        bool isPrimary = false) =>
        new()
        {
            Title = title,
            Description = description,
            StatusBadge = badge,
            Category = category,
            Command = command,
            IsEnabled = true,
            IsPrimary = isPrimary
        };
}

/// <summary>
/// Required text fields must be set in the object initializer; Command may be null.
/// </summary>
public sealed class MenuCardItem
{
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string StatusBadge { get; init; }
    public required string Category { get; init; }
    public ICommand? Command { get; init; }
    public bool IsEnabled { get; init; } = true;
    public bool IsPrimary { get; init; }
}

public sealed class MenuCategoryGroup
{
    public required string Name { get; init; }
    public IList<MenuCardItem> Items { get; init; } = new List<MenuCardItem>();
}
