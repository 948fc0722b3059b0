/*
 * Drives a WPF label designer. It holds the canvas size, the placed fields and the current
 * template's name, compliance profile and printer profile, and exposes them as bindable properties
 * and commands. File, catalog, new, reset, delete and compliance-wizard loads go through
 * ApplyLoadedTemplate, mostly with `_loading` set so that setters do not mark the design dirty;
 * undo and redo go through ApplyTemplate instead. Designs leave through BuildTemplate for saving,
 * printing, thermal export and PNG preview. The editing commands call Checkpoint before they
 * change anything, so the history holds the state from before each edit. Each field's
 * PropertyChanged is wired to MarkDirty, which also re-runs the compliance check, while
 * `_suppressCatalogLoad` stops catalog selection changes from loading a file whenever the list is
 * rebuilt or reverted in code.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using BridaVex.Shared.Models;
using BridaVex.Shared.ViewModels;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Input;
using BridaVex.LabelDesigner.Services;
using BridaVex.LabelDesigner.Views;

namespace BridaVex.LabelDesigner.ViewModels;

/// <summary>Etiket Tasarım Aracı — etiket şablonları.</summary>
public sealed class DesignerViewModel : ViewModelBase
{
    private string _status = "";
    private string _currentFileName = "";
    private DesignTemplateType _selectedType;
    private DesignFieldViewModel? _selectedField;
    private double _canvasWidth;
    private double _canvasHeight;
    /// <summary>
    /// While true, setting SelectedCatalogItem only updates the selection and never loads the
    /// chosen file; code that rebuilds or reverts the catalog list sets it around its assignments.
    /// </summary>
    private bool _suppressCatalogLoad;
    private bool _isDirty;
    /// <summary>
    /// Set while a template is being applied, so that property setters such as CanvasWidth,
    /// TemplateDisplayName and ComplianceProfile skip MarkDirty and Checkpoint.
    /// </summary>
    private bool _loading;
    private string _templateDisplayName = "Yeni etiket";
    private DesignerDrawTool _activeTool = DesignerDrawTool.Select;
    private DesignSizeUnit _sizeUnit = DesignSizeUnit.Mm;
    private string _defaultStrokeColor = "#000000";
    private string _defaultFillColor = "";
    private double _defaultStrokeThickness = 1.5;
    private double _zoom = 1.0;
    private bool _showGrid = true;
    private bool _snapToGrid = true;
    private double _gridMm = 1.0;
    /// <summary>
    /// JSON of one field's model, written by CopySelected and read by PasteClipboard; it lives only
    /// in this view model, not on the system clipboard.
    /// </summary>
    private string? _clipboardJson;
    /// <summary>
    /// Undo and redo stack of whole-template snapshots taken by Checkpoint and consumed by Undo and
    /// Redo.
    /// </summary>
    private readonly DesignerHistory _history = new();
    /// <summary>
    /// Set during undo, redo and alignment so that field property changes do not mark the design
    /// dirty or push new history entries.
    /// </summary>
    private bool _suspendHistory;
    private string? _currentDesignPath;
    /// <summary>
    /// Template id reused by BuildTemplate; an empty value makes BuildTemplate generate a fresh
    /// eight-character id, which the save paths then store back here.
    /// </summary>
    private string _currentTemplateId = "";
    /// <summary>
    /// Label data from a real product (set by the API warm-up, Print or the product preview); when
    /// present, CurrentSampleData prefers it over the built-in sample data.
    /// </summary>
    private Dictionary<string, string>? _liveSample;

    /// <summary>
    /// One option per DesignTemplateType value, in enum order, paired with the display name that
    /// the shared storage service gives that type.
    /// </summary>
    public IReadOnlyList<TemplateTypeOption> TemplateTypeOptions { get; } = Enum
        .GetValues<DesignTemplateType>()
        .Select(t =>
        {
            return new TemplateTypeOption(t, BridaVex.Shared.Services.TemplateStorageService.DisplayNameFor(t));
        })
        .ToList();

    public ObservableCollection<DesignFieldViewModel> Fields { get; } = new();

    public ObservableCollection<DataKeyOption> AvailableKeys { get; } = new();
    public ObservableCollection<DataKeyGroup> FieldGroups { get; } = new();
    public ObservableCollection<CatalogItem> CatalogItems { get; } = new();

    public IReadOnlyList<LabeledOption<DesignSizeUnit>> SizeUnitOptions { get; } = new[]
    {
        new LabeledOption<DesignSizeUnit>(DesignSizeUnit.Mm, "mm"),
        new LabeledOption<DesignSizeUnit>(DesignSizeUnit.Cm, "cm"),
        new LabeledOption<DesignSizeUnit>(DesignSizeUnit.Px, "px"),
    };

    public IReadOnlyList<LabeledOption<BarcodeSymbology>> SymbologyOptionList { get; } = new[]
    {
        new LabeledOption<BarcodeSymbology>(BarcodeSymbology.Auto, "Otomatik"),
        new LabeledOption<BarcodeSymbology>(BarcodeSymbology.Code128, "Code 128"),
        new LabeledOption<BarcodeSymbology>(BarcodeSymbology.Ean13, "EAN-13"),
        new LabeledOption<BarcodeSymbology>(BarcodeSymbology.Qr, "QR Kod"),
    };

    public IReadOnlyList<LabeledOption<DesignTextAlign>> TextAlignOptionList { get; } = new[]
    {
        new LabeledOption<DesignTextAlign>(DesignTextAlign.Left, "Sola"),
        new LabeledOption<DesignTextAlign>(DesignTextAlign.Center, "Ortala"),
        new LabeledOption<DesignTextAlign>(DesignTextAlign.Right, "Sağa"),
    };

    /// <summary>
    /// Wires every command, builds the font lists, makes sure the design folders exist and loads
    /// the default-typed template. The catalog and the API check wait for InitializeAsync.
    /// </summary>
    public DesignerViewModel()
    {
        SaveCommand = new RelayCommand(SaveCurrent);
        SaveAsCommand = new RelayCommand(SaveAsCurrent);
        OpenDesignCommand = new RelayCommand(OpenDesignOrCatalog);
        PrintCommand = new RelayCommand(Print);
        ExportZplCommand = new RelayCommand(() => ExportThermal("file-zpl"));
        ExportTsplCommand = new RelayCommand(() => ExportThermal("file-tspl"));
        ResetDefaultCommand = new RelayCommand(ResetToBuiltIn);
        AddFieldCommand = new RelayCommand(AddField);
        AddRectangleCommand = new RelayCommand(() => SetTool(DesignerDrawTool.Rectangle, "Çerçeve: sürükleyin"));
        AddFilledRectangleCommand = new RelayCommand(() => SetTool(DesignerDrawTool.FilledRectangle, "Dolgu: sürükleyin"));
        AddEllipseCommand = new RelayCommand(() => SetTool(DesignerDrawTool.Ellipse, "Elips: sürükleyin"));
        AddLineCommand = new RelayCommand(() => SetTool(DesignerDrawTool.Line, "Çizgi: sürükleyin"));
        AddTextToolCommand = new RelayCommand(() => SetTool(DesignerDrawTool.Text, "Metin kutusu: sürükleyerek yerleştirin"));
        InsertFreeTextCommand = new RelayCommand(InsertFreeText);
        // Takes the clicked key as its command parameter; the can-execute check also receives it,
        // so a parameter that is a DataKeyOption enables binding on its own.
        BindSelectedFieldCommand = new RelayCommand(BindSelectedField, CanBindSelected);
        ClearBindingCommand = new RelayCommand(ClearSelectedBinding, () => SelectedField?.IsDataBound == true);
        SetFreeTextModeCommand = new RelayCommand(SetFreeTextMode, () => SelectedField?.IsContentObject == true);
        SetDataBoundModeCommand = new RelayCommand(SetDataBoundMode, () => SelectedField?.IsContentObject == true);
        AddQrToolCommand = new RelayCommand(() => SetTool(DesignerDrawTool.QrCode, "QR: sürükleyin"));
        AddImageCommand = new RelayCommand(AddImage);
        SelectToolCommand = new RelayCommand(() => SetTool(DesignerDrawTool.Select, "Seçim aracı"));
        RemoveFieldCommand = new RelayCommand(RemoveField, () => SelectedField != null);
        OpenFolderCommand = new RelayCommand(OpenReportsFolder);
        // These commands start async work without awaiting it; the async methods catch their own
        // exceptions and report them through Status.
        SyncUploadCommand = new RelayCommand(async () => await SaveToCatalogAsync());
        SyncDownloadCommand = new RelayCommand(async () => await LoadFromCatalogAsync());
        RefreshCatalogCommand = new RelayCommand(() => RefreshDesignCatalog());
        LoadCatalogCommand = new RelayCommand(LoadSelectedDesignCatalog);
        NewTemplateCommand = new RelayCommand(NewTemplate);
        RenameTemplateCommand = new RelayCommand(RenameTemplate, () => SelectedCatalogItem != null);
        // Delete is possible when a catalog entry is selected or when the current design has a
        // file path; DeleteTemplate prefers the catalog entry.
        DeleteTemplateCommand = new RelayCommand(DeleteTemplate, () => SelectedCatalogItem != null || !string.IsNullOrEmpty(_currentDesignPath));
        PreviewWithProductCommand = new RelayCommand(PreviewWithProduct);
        PreviewPngCommand = new RelayCommand(PreviewPng);
        CreateCompliantTemplateCommand = new RelayCommand(CreateCompliantTemplate);
        AddMissingComplianceFieldCommand = new RelayCommand(AddMissingComplianceField, () => SelectedComplianceIssue?.FieldKey != null);
        RefreshComplianceCommand = new RelayCommand(RefreshCompliance);
        UndoCommand = new RelayCommand(Undo, () => _history.CanUndo);
        RedoCommand = new RelayCommand(Redo, () => _history.CanRedo);
        DuplicateCommand = new RelayCommand(DuplicateSelected, () => SelectedField != null);
        CopyCommand = new RelayCommand(CopySelected, () => SelectedField != null);
        PasteCommand = new RelayCommand(PasteClipboard, () => !string.IsNullOrEmpty(_clipboardJson));
        BringForwardCommand = new RelayCommand(() => NudgeZ(+1), () => SelectedField != null);
        SendBackwardCommand = new RelayCommand(() => NudgeZ(-1), () => SelectedField != null);
        BringToFrontCommand = new RelayCommand(() => SendZExtreme(true), () => SelectedField != null);
        SendToBackCommand = new RelayCommand(() => SendZExtreme(false), () => SelectedField != null);
        AlignLeftCommand = new RelayCommand(() => Align(AlignMode.Left), () => SelectedField != null);
        AlignCenterCommand = new RelayCommand(() => Align(AlignMode.CenterH), () => SelectedField != null);
        AlignRightCommand = new RelayCommand(() => Align(AlignMode.Right), () => SelectedField != null);
        AlignTopCommand = new RelayCommand(() => Align(AlignMode.Top), () => SelectedField != null);
        AlignMiddleCommand = new RelayCommand(() => Align(AlignMode.CenterV), () => SelectedField != null);
        AlignBottomCommand = new RelayCommand(() => Align(AlignMode.Bottom), () => SelectedField != null);
        // Zoom steps by 0.1 between 0.4 and 3.0; the Zoom setter clamps to the same range, so
        // repeated clicks stop at the limits.
        ZoomInCommand = new RelayCommand(() => Zoom = Math.Min(3.0, Zoom + 0.1));
        ZoomOutCommand = new RelayCommand(() => Zoom = Math.Max(0.4, Zoom - 0.1));
        ZoomResetCommand = new RelayCommand(() => Zoom = 1.0);
        RotateCwCommand = new RelayCommand(() => RotateSelected(90), () => SelectedField != null);
        RotateCcwCommand = new RelayCommand(() => RotateSelected(-90), () => SelectedField != null);
        // System font family names, sorted without regard to case, for the font picker.
        FontOptions = new ObservableCollection<string>(
            System.Windows.Media.Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        FontSizeOptions = new ObservableCollection<double>(FontSizeHelper.SuggestedSizes());
        DesignFolderService.EnsureStructure();
        RefreshPrinterProfileOptions();
        // The field still holds the enum default here, so the designer opens on that type's first
        // saved design or its built-in default.
        LoadTemplate(_selectedType);
    }

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Runs the second-stage setup once. Later calls return at once because IsInitialized is
    /// already true.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (IsInitialized)
        {
            return;
        }

        RefreshPrinterProfileOptions();
        RefreshDesignCatalog();
        // IsInitialized becomes true only after this await, so choosing a catalog entry does not
        // auto-load a file until the API check has finished.
        await WarmApiStatusAsync();
        IsInitialized = true;
    }

    /// <summary>
    /// Switches the canvas into a drawing mode; CommitDrawnShape later reads ActiveTool to decide
    /// which shape to create.
    /// </summary>
    private void SetTool(DesignerDrawTool tool, string status)
    {
        ActiveTool = tool;
        Status = status;
    }

    // ── Yazı tipi secenekleri ─────────────────────────
    public ObservableCollection<string> FontOptions { get; }
    public ObservableCollection<double> FontSizeOptions { get; }

    // ── Uyumluluk ─────────────────────────────────────
    public ICommand CreateCompliantTemplateCommand { get; }
    public ICommand AddMissingComplianceFieldCommand { get; }
    public ICommand RefreshComplianceCommand { get; }

    private ComplianceIssueItem? _selectedComplianceIssue;
    public ComplianceIssueItem? SelectedComplianceIssue
    {
        get => _selectedComplianceIssue;
        set
        {
            // The add-missing-field command depends on the selected issue carrying a FieldKey, so
            // its can-execute state is refreshed whenever the selection changes.
            if (SetField(ref _selectedComplianceIssue, value))
            {
                (AddMissingComplianceFieldCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Load paths write this backing field directly and raise the change themselves, which avoids
    /// the setter's MarkDirty call.
    /// </summary>
    private ComplianceProfile _complianceProfile;
    public ComplianceProfile ComplianceProfile
    {
        get => _complianceProfile;
        set
        {
            if (!SetField(ref _complianceProfile, value))
            {
                return;
            }

            ComplianceSourceNote = BridaVex.Shared.Compliance.ComplianceRuleSet.SourceNote(value);
            // A user change marks the design dirty (which itself refreshes compliance); during a
            // load only the issue list is recomputed.
            if (!_loading)
            {
                MarkDirty();
                RefreshCompliance();
            }
            else
            {
                RefreshCompliance();
            }
        }
    }

    private string _complianceSourceNote = "";
    public string ComplianceSourceNote
    {
        get => _complianceSourceNote;
        private set => SetField(ref _complianceSourceNote, value);
    }

    private string _complianceSummary = "Uyumluluk profili seçilmedi";
    public string ComplianceSummary
    {
        get => _complianceSummary;
        private set => SetField(ref _complianceSummary, value);
    }

    /// <summary>
    /// Computed from the issue list, so RefreshCompliance raises its change notification by hand
    /// after refilling ComplianceIssues.
    /// </summary>
    public bool HasComplianceErrors => ComplianceIssues.Any(i => i.IsError);

    public ObservableCollection<ComplianceIssueItem> ComplianceIssues { get; } = new();

    public IReadOnlyList<LabeledOption<ComplianceProfile>> ComplianceProfileOptions { get; } =
        new[]
        {
            new LabeledOption<ComplianceProfile>(ComplianceProfile.None, "Yok"),
            new LabeledOption<ComplianceProfile>(ComplianceProfile.TradePrice, "Ticaret — Fiyat"),
            new LabeledOption<ComplianceProfile>(ComplianceProfile.AgriculturalFood, "Tarım — Gıda"),
        };

    private string _selectedPrinterProfileId = "";

    /// <summary>Boş = genel ayarlardaki varsayılan.</summary>
    public string SelectedPrinterProfileId
    {
        get => _selectedPrinterProfileId;
        set
        {
            // A null value is stored as the empty string, which stands for the default printer in
            // PrinterProfileOptions.
            if (SetField(ref _selectedPrinterProfileId, value ?? ""))
            {
                MarkDirty();
            }
        }
    }

    public ObservableCollection<LabeledOption<string>> PrinterProfileOptions { get; } = new();

    /// <summary>
    /// Rebuilds the printer picker from saved settings and keeps the current choice when it still
    /// exists.
    /// </summary>
    public void RefreshPrinterProfileOptions()
    {
        var settings = AppSettingsStore.Load();
        // Settings are migrated before their printer list is read, so the options come from the
        // migrated form.
        PrintOptionsResolver.EnsureMigrated(settings);
        var previous = _selectedPrinterProfileId;
        PrinterProfileOptions.Clear();
        // The first option always has the empty id, so an empty SelectedPrinterProfileId always
        // matches an entry.
        PrinterProfileOptions.Add(new LabeledOption<string>("", "Varsayılan yazıcı"));
        foreach (var printer in settings.Printers)
        {
            // The default printer is marked with a star; for example, a printer whose id equals
            // DefaultPrinterId, ignoring case, is listed as its name followed by a star.
            var label = string.Equals(printer.Id, settings.DefaultPrinterId, StringComparison.OrdinalIgnoreCase)
                ? $"{printer.Name} ★"
                : printer.Name;
            PrinterProfileOptions.Add(new LabeledOption<string>(printer.Id, label));
        }

        // A non-empty previous id survives only if a printer still has it; an id that has vanished
        // falls back to the empty default entry.
        if (!string.IsNullOrEmpty(previous) && PrinterProfileOptions.Any(o => o.Value == previous))
        {
            _selectedPrinterProfileId = previous;
        }
        else if (!PrinterProfileOptions.Any(o => o.Value == _selectedPrinterProfileId))
        {
            _selectedPrinterProfileId = "";
        }

        // The backing field is written directly, so this notification refreshes the bound picker
        // without marking the design dirty.
        OnPropertyChanged(nameof(SelectedPrinterProfileId));
    }

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or when the caller is already
    /// on the UI thread, and otherwise blocks until the dispatcher has run it.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var d = WpfApplication.Current?.Dispatcher;
        if (d == null || d.CheckAccess())
        {
            action();
        }
        else
        {
            d.Invoke(action);
        }
    }

    /// <summary>
    /// Same dispatch rule as RunOnUi, but it awaits the dispatcher instead of blocking; the async
    /// catalog methods use it to touch bound state after an await.
    /// </summary>
    private static async Task RunOnUiAsync(Action action)
    {
        var d = WpfApplication.Current?.Dispatcher;
        if (d == null || d.CheckAccess())
        {
            action();
        }
        else
        {
            await d.InvokeAsync(action);
        }
    }

    /// <summary>
    /// Checks the product API, shows the result in Status and, on success, fetches one product to
    /// use as live sample data.
    /// </summary>
    private async Task WarmApiStatusAsync()
    {
        var (ok, msg) = await ProductService.PingAsync();
        await RunOnUiAsync(() => Status = ok ? $"API: {msg}" : $"API hatası: {msg}");
        if (!ok)
        {
            return;
        }

        try
        {
            // Asks for one item with no search text; the first result, if any, becomes
            // `_liveSample`, so previews and exports show real product values.
            var search = await ProductService.SearchAsync(null, 1);
            if (search.Items.Count > 0)
            {
                _liveSample = ProductService.ToLabelData(search.Items[0], null);
            }
        }
        catch
        {
        }
    }

    private string _defaultFontFamily = "Segoe UI";
    public string DefaultFontFamily
    {
        get => _defaultFontFamily;
        // Blank or whitespace input falls back to the UI font name instead of being stored.
        set => SetField(ref _defaultFontFamily, string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value);
    }

    private double _defaultFontSize = 14;
    public double DefaultFontSize
    {
        get => _defaultFontSize;
        // The size is clamped by FontSizeHelper, so an out-of-range entry stores the nearest
        // allowed size.
        set => SetField(ref _defaultFontSize, FontSizeHelper.Clamp(value));
    }

    /// <summary>
    /// Text form of DefaultFontSize for an editable combo box; text that does not parse is ignored
    /// and leaves the size unchanged.
    /// </summary>
    public string DefaultFontSizeText
    {
        get => FontSizeHelper.Format(DefaultFontSize);
        set
        {
            if (FontSizeHelper.TryParse(value, out var v))
            {
                DefaultFontSize = v;
            }
        }
    }

    private bool _defaultBold;
    public bool DefaultBold { get => _defaultBold; set => SetField(ref _defaultBold, value); }

    private DesignTextAlign _defaultTextAlign = DesignTextAlign.Left;
    public DesignTextAlign DefaultTextAlign { get => _defaultTextAlign; set => SetField(ref _defaultTextAlign, value); }

    /// <summary>
    /// Maps the selected field's key back to an entry of the current type's key list, ignoring
    /// case; it is null when nothing is selected, the field has no key, or the key is not offered
    /// for this type.
    /// </summary>
    public DataKeyOption? SelectedBindingKey
    {
        get
        {
            if (SelectedField == null || string.IsNullOrWhiteSpace(SelectedField.Key))
            {
                return null;
            }

            return AvailableKeys.FirstOrDefault(k => string.Equals(k.Key, SelectedField.Key, StringComparison.OrdinalIgnoreCase));
        }
        // Picking a key in the bound list rebinds the selected field through ApplyBinding, which
        // takes its own undo checkpoint; a null choice is ignored.
        set
        {
            if (SelectedField == null || value == null)
            {
                return;
            }

            ApplyBinding(SelectedField, value);
        }
    }

    private CatalogItem? _selectedCatalogItem;
    public CatalogItem? SelectedCatalogItem
    {
        get => _selectedCatalogItem;
        set
        {
            // Any real change re-queries command states, because Rename and Delete depend on a
            // catalog selection.
            if (SetField(ref _selectedCatalogItem, value))
            {
                CommandManager.InvalidateRequerySuggested();
                // Only a user selection loads the file: code-driven changes set
                // `_suppressCatalogLoad`, and nothing loads before initialization or during a
                // load.
                if (!_suppressCatalogLoad && value != null && IsInitialized && !_loading)
                {
                    LoadSelectedDesignCatalog();
                }
            }
        }
    }

    public string TemplateDisplayName
    {
        get => _templateDisplayName;
        set
        {
            // Blank input becomes the placeholder name and other input is trimmed; for example, "
            // Raf A " is stored as "Raf A".
            var next = string.IsNullOrWhiteSpace(value) ? "Yeni etiket" : value.Trim();
            if (!SetField(ref _templateDisplayName, next))
            {
                return;
            }

            // The file name shown is kept in step with the display name, and DesignFileHint is
            // refreshed because it shows the name when there is no file path.
            CurrentFileName = next;
            OnPropertyChanged(nameof(DesignFileHint));
            if (!_loading)
            {
                MarkDirty();
            }
        }
    }

    public string? CurrentDesignPath
    {
        get => _currentDesignPath;
        private set
        {
            if (SetField(ref _currentDesignPath, value))
            {
                OnPropertyChanged(nameof(DesignFileHint));
                OnPropertyChanged(nameof(DirtyHint));
            }
        }
    }

    /// <summary>
    /// Shows the file name when the design has a path and the display name otherwise, with a
    /// trailing star while unsaved; for example, raf.kpr becomes raf.kpr* after an edit.
    /// </summary>
    public string DesignFileHint => string.IsNullOrEmpty(CurrentDesignPath)
        ? TemplateDisplayName + (IsDirty ? "*" : "")
        : Path.GetFileName(CurrentDesignPath) + (IsDirty ? "*" : "");

    public DesignerDrawTool ActiveTool
    {
        get => _activeTool;
        set
        {
            if (SetField(ref _activeTool, value))
            {
                OnPropertyChanged(nameof(IsSelectTool));
                OnPropertyChanged(nameof(IsDrawMode));
            }
        }
    }

    public bool IsSelectTool => ActiveTool == DesignerDrawTool.Select;
    /// <summary>
    /// Only the Select and Pan tools leave draw mode; every other tool makes canvas drags create a
    /// shape.
    /// </summary>
    public bool IsDrawMode => ActiveTool != DesignerDrawTool.Select && ActiveTool != DesignerDrawTool.Pan;
    public double Zoom
    {
        get => _zoom;
        set
        {
            // Values outside 0.4–3.0 are clamped before being stored, so a bound slider cannot
            // push the zoom past those limits.
            if (SetField(ref _zoom, Math.Clamp(value, 0.4, 3.0)))
            {
                OnPropertyChanged(nameof(ZoomPercent));
            }
        }
    }
    public string ZoomPercent => $"{Zoom * 100:0}%";
    public bool ShowGrid { get => _showGrid; set => SetField(ref _showGrid, value); }
    public bool SnapToGrid { get => _snapToGrid; set => SetField(ref _snapToGrid, value); }
    /// <summary>
    /// The grid spacing is kept between 0.5 and 10 mm, and GridPx is refreshed because Snap works
    /// in pixels.
    /// </summary>
    public double GridMm { get => _gridMm; set { if (SetField(ref _gridMm, Math.Clamp(value, 0.5, 10))) OnPropertyChanged(nameof(GridPx)); } }
    /// <summary>
    /// Uses the same millimetre-to-pixel factor as the canvas size; for example, a 1 mm grid is
    /// about 3.78 px and a 2 mm grid about 7.56 px.
    /// </summary>
    public double GridPx => GridMm * 3.7795275590551185;

    public string DefaultStrokeColor
    {
        get => _defaultStrokeColor;
        set => SetField(ref _defaultStrokeColor, value);
    }

    public string DefaultFillColor
    {
        get => _defaultFillColor;
        set => SetField(ref _defaultFillColor, value);
    }

    public double DefaultStrokeThickness
    {
        get => _defaultStrokeThickness;
        // Stroke thickness never drops below 0.5, so a typed zero or negative value becomes 0.5.
        set => SetField(ref _defaultStrokeThickness, Math.Max(0.5, value));
    }

    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand OpenDesignCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ExportZplCommand { get; }
    public ICommand ExportTsplCommand { get; }
    public ICommand ResetDefaultCommand { get; }
    public ICommand AddFieldCommand { get; }
    public ICommand InsertFreeTextCommand { get; }
    public ICommand BindSelectedFieldCommand { get; }
    public ICommand ClearBindingCommand { get; }
    public ICommand SetFreeTextModeCommand { get; }
    public ICommand SetDataBoundModeCommand { get; }
    public ICommand AddRectangleCommand { get; }
    public ICommand AddFilledRectangleCommand { get; }
    public ICommand AddEllipseCommand { get; }
    public ICommand AddLineCommand { get; }
    public ICommand AddTextToolCommand { get; }
    public ICommand AddQrToolCommand { get; }
    public ICommand AddImageCommand { get; }
    public ICommand SelectToolCommand { get; }
    public ICommand RemoveFieldCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand SyncUploadCommand { get; }
    public ICommand SyncDownloadCommand { get; }
    public ICommand RefreshCatalogCommand { get; }
    public ICommand LoadCatalogCommand { get; }
    public ICommand NewTemplateCommand { get; }
    public ICommand RenameTemplateCommand { get; }
    public ICommand DeleteTemplateCommand { get; }
    public ICommand PreviewWithProductCommand { get; }
    public ICommand PreviewPngCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand BringForwardCommand { get; }
    public ICommand SendBackwardCommand { get; }
    public ICommand BringToFrontCommand { get; }
    public ICommand SendToBackCommand { get; }
    public ICommand AlignLeftCommand { get; }
    public ICommand AlignCenterCommand { get; }
    public ICommand AlignRightCommand { get; }
    public ICommand AlignTopCommand { get; }
    public ICommand AlignMiddleCommand { get; }
    public ICommand AlignBottomCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ZoomResetCommand { get; }
    public ICommand RotateCwCommand { get; }
    public ICommand RotateCcwCommand { get; }

    /// <summary>
    /// Switching type asks about unsaved changes. Cancel re-raises PropertyChanged so the bound
    /// selector snaps back to the old value. Yes saves first (and stays when the save does not
    /// happen), and No discards.
    /// </summary>
    public DesignTemplateType SelectedType
    {
        get => _selectedType;
        set
        {
            if (_selectedType == value)
            {
                return;
            }

            if (!_loading && IsDirty)
            {
                var choice = WpfMessageBox.Show(
                    "Kaydedilmemiş değişiklikler var. Kaydetmek ister misiniz?",
                    "Şablon değişimi",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (choice == MessageBoxResult.Cancel)
                {
                    OnPropertyChanged(nameof(SelectedType));
                    return;
                }

                if (choice == MessageBoxResult.Yes)
                {
                    SaveCurrent();
                    // A cancelled or refused save leaves the design dirty: stay on it, as Cancel does.
                    if (IsDirty)
                    {
                        OnPropertyChanged(nameof(SelectedType));
                        return;
                    }
                }
            }

            // The type is stored first so that LoadTemplate and PopulateDataKeys read the new
            // value through SelectedType.
            if (SetField(ref _selectedType, value))
            {
                LoadTemplate(value);
                if (IsInitialized)
                {
                    RefreshDesignCatalog();
                }
            }
        }
    }

    public DesignFieldViewModel? SelectedField
    {
        get => _selectedField;
        set
        {
            // The old field is deselected before the change so that at most one field shows as
            // selected on the canvas.
            if (_selectedField != null && _selectedField != value)
            {
                _selectedField.IsSelected = false;
            }

            if (SetField(ref _selectedField, value))
            {
                if (_selectedField != null)
                {
                    _selectedField.IsSelected = true;
                }

                OnPropertyChanged(nameof(SelectedBindingKey));
                OnPropertyChanged(nameof(HasSelectedContent));
                // Binding, clear, mode, z-order, align and rotate commands all depend on the
                // selection, so command states are re-queried.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasSelectedContent => SelectedField?.IsContentObject == true;

    public double CanvasWidth
    {
        get => _canvasWidth;
        set
        {
            // The canvas size is stored in pixels; every millimetre and unit-based view of it is
            // refreshed, and the change marks the design dirty unless a load is in progress.
            if (SetField(ref _canvasWidth, value))
            {
                OnPropertyChanged(nameof(WidthMm));
                OnPropertyChanged(nameof(WidthDisplay));
                OnPropertyChanged(nameof(WidthDisplayText));
                MarkDirty();
            }
        }
    }

    public double CanvasHeight
    {
        get => _canvasHeight;
        set
        {
            if (SetField(ref _canvasHeight, value))
            {
                OnPropertyChanged(nameof(HeightMm));
                OnPropertyChanged(nameof(HeightDisplay));
                OnPropertyChanged(nameof(HeightDisplayText));
                MarkDirty();
            }
        }
    }

    public DesignSizeUnit SizeUnit
    {
        get => _sizeUnit;
        set
        {
            if (SetField(ref _sizeUnit, value))
            {
                OnPropertyChanged(nameof(WidthDisplay));
                OnPropertyChanged(nameof(WidthDisplayText));
                OnPropertyChanged(nameof(HeightDisplay));
                OnPropertyChanged(nameof(HeightDisplayText));
                OnPropertyChanged(nameof(SizeUnitLabel));
            }
        }
    }

    public string SizeUnitLabel => SizeUnit.Label();

    /// <summary>
    /// Width in the chosen unit, computed from the millimetre value; setting it converts back to
    /// millimetres, so the stored size does not depend on the unit.
    /// </summary>
    public double WidthDisplay
    {
        get => FromMm(WidthMm);
        set => WidthMm = ToMm(value);
    }

    public double HeightDisplay
    {
        get => FromMm(HeightMm);
        set => HeightMm = ToMm(value);
    }

    public string WidthDisplayText
    {
        get => FormatDisplay(WidthDisplay);
        set
        {
            if (TryParseDisplay(value, out var v))
            {
                WidthDisplay = v;
            }
        }
    }

    public string HeightDisplayText
    {
        get => FormatDisplay(HeightDisplay);
        set
        {
            if (TryParseDisplay(value, out var v))
            {
                HeightDisplay = v;
            }
        }
    }

    private static string FormatDisplay(double value) => value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Accepts either decimal separator: the comma is first replaced by a dot and parsed with the
    /// invariant culture, so "12,5" gives 12.5, and only if that fails is the raw text parsed with
    /// the current culture.
    /// </summary>
    private static bool TryParseDisplay(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Converts millimetres to the display unit; for example, 50 mm shows as 5 cm, or as about
    /// 188.98 px with the pixel factor.
    /// </summary>
    private double FromMm(double mm) => SizeUnit switch
    {
        DesignSizeUnit.Cm => mm / 10.0,
        DesignSizeUnit.Px => mm * 3.7795275590551185,
        _ => mm,
    };

    private double ToMm(double display) => SizeUnit switch
    {
        DesignSizeUnit.Cm => display * 10.0,
        DesignSizeUnit.Px => display / 3.7795275590551185,
        _ => display,
    };

    /// <summary>XAML: genişlik (mm).</summary>
    public double WidthMm
    {
        get => CanvasWidth / 3.7795275590551185;
        set
        {
            // Zero, negative, NaN and infinite values are ignored, so a bad entry leaves the
            // canvas size unchanged.
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            // Millimetres are converted to canvas pixels; for example, 40 mm becomes about 151.18
            // px. The CanvasWidth setter marks the design dirty.
            CanvasWidth = value * 3.7795275590551185;
            OnPropertyChanged(nameof(WidthMm));
            OnPropertyChanged(nameof(WidthDisplay));
            OnPropertyChanged(nameof(WidthDisplayText));
        }
    }

    public double HeightMm
    {
        get => CanvasHeight / 3.7795275590551185;
        set
        {
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            CanvasHeight = value * 3.7795275590551185;
            OnPropertyChanged(nameof(HeightMm));
            OnPropertyChanged(nameof(HeightDisplay));
            OnPropertyChanged(nameof(HeightDisplayText));
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            if (SetField(ref _isDirty, value))
            {
                OnPropertyChanged(nameof(DirtyHint));
                OnPropertyChanged(nameof(DesignFileHint));
            }
        }
    }

    public string DirtyHint => IsDirty ? "• kaydedilmedi" : "";

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string CurrentFileName
    {
        get => _currentFileName;
        set => SetField(ref _currentFileName, value);
    }

    public string ReportsFolder => DesignFolderService.Root;

    /// <summary>
    /// Marks unsaved changes and re-runs the compliance check. Loads and history-suspended edits
    /// skip it entirely, so they neither dirty the design nor refresh compliance here.
    /// </summary>
    private void MarkDirty()
    {
        if (_loading || _suspendHistory)
        {
            return;
        }

        IsDirty = true;
        CommandManager.InvalidateRequerySuggested();
        RefreshCompliance();
    }

    /// <summary>Önemli bir değişiklikten önce geri-al anlık görüntüsü al.</summary>
    public void Checkpoint()
    {
        if (_loading || _suspendHistory)
        {
            return;
        }

        // The snapshot is taken before the caller mutates anything, so the top of the history is
        // the state that Undo returns to.
        _history.Push(HistorySnapshot());
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Public alias of Checkpoint for callers such as the canvas view that start drag or resize
    /// edits.
    /// </summary>
    public void PushHistory() => Checkpoint();

    /// <summary>
    /// The current design with its name as shown, so undo and redo keep the "Yeni etiket"
    /// placeholder.
    /// </summary>
    private DesignTemplate HistorySnapshot()
    {
        var tpl = BuildTemplate();
        tpl.Name = TemplateDisplayName;
        return tpl;
    }

    /// <summary>
    /// Rounds a pixel coordinate to the nearest grid line when snapping is on; for example, with a
    /// 1 mm grid (about 3.78 px), 10 px becomes 3 × 3.78 ≈ 11.34 px.
    /// </summary>
    public double Snap(double px)
    {
        if (!SnapToGrid || GridPx <= 0)
        {
            return px;
        }

        return Math.Round(px / GridPx) * GridPx;
    }

    private void Undo()
    {
        // The current state is handed to the history so that Redo can return to it; a null result
        // means there is nothing to undo.
        var prev = _history.Undo(HistorySnapshot());
        if (prev == null)
        {
            return;
        }

        ApplyTemplate(prev, markDirty: true);
        Status = "Geri alındı";
    }

    private void Redo()
    {
        var next = _history.Redo(HistorySnapshot());
        if (next == null)
        {
            return;
        }

        ApplyTemplate(next, markDirty: true);
        Status = "Yinele";
    }

    /// <summary>
    /// Restores a history snapshot onto the canvas. Unlike ApplyLoadedTemplate, it keeps the file
    /// path and template id, and it sets the dirty flag to the given value.
    /// </summary>
    private void ApplyTemplate(DesignTemplate tpl, bool markDirty)
    {
        // Both flags stay set until the finally block, so the many property changes below neither
        // push history nor mark the design dirty, even if one of them throws.
        _suspendHistory = true;
        _loading = true;
        try
        {
            CanvasWidth = tpl.WidthMm * 3.7795275590551185;
            CanvasHeight = tpl.HeightMm * 3.7795275590551185;
            var samples = SampleData.For(SelectedType);
            Fields.Clear();
            // Fields are rebuilt in ascending ZIndex order, so the collection order is also the
            // drawing order; sample values come from the built-in data for the current type.
            foreach (var f in tpl.Fields.OrderBy(x => x.ZIndex))
            {
                samples.TryGetValue(f.Key, out var sample);
                var vm = new DesignFieldViewModel(f, sample);
                AttachFieldDirty(vm);
                Fields.Add(vm);
            }

            SelectedField = Fields.FirstOrDefault();
            OnPropertyChanged(nameof(WidthMm));
            OnPropertyChanged(nameof(HeightMm));
            OnPropertyChanged(nameof(WidthDisplay));
            OnPropertyChanged(nameof(WidthDisplayText));
            OnPropertyChanged(nameof(HeightDisplay));
            OnPropertyChanged(nameof(HeightDisplayText));
            TemplateDisplayName = string.IsNullOrWhiteSpace(tpl.Name) ? "Yeni etiket" : tpl.Name;
            // Written through the backing field to skip the setter's dirty marking; the
            // notification and source note are then raised by hand.
            _complianceProfile = tpl.ComplianceProfile;
            OnPropertyChanged(nameof(ComplianceProfile));
            ComplianceSourceNote = BridaVex.Shared.Compliance.ComplianceRuleSet.SourceNote(_complianceProfile);
            RefreshPrinterProfileOptions();
            // The snapshot's printer id is kept only if a printer option with that id still
            // exists; otherwise the default entry is used.
            _selectedPrinterProfileId = tpl.PrinterProfileId ?? "";
            if (!string.IsNullOrEmpty(_selectedPrinterProfileId) && PrinterProfileOptions.All(o => o.Value != _selectedPrinterProfileId))
            {
                _selectedPrinterProfileId = "";
            }

            OnPropertyChanged(nameof(SelectedPrinterProfileId));
            // Undo and redo pass true, so the restored state counts as an unsaved change.
            IsDirty = markDirty;
            RefreshCompliance();
        }
        finally
        {
            _loading = false;
            _suspendHistory = false;
        }
    }

    /// <summary>
    /// Moves the selected field to a canvas edge or centre and then snaps it to the grid. The
    /// history is suspended so that each X and Y change does not mark the design dirty separately.
    /// </summary>
    private void Align(AlignMode mode)
    {
        if (SelectedField == null)
        {
            return;
        }

        Checkpoint();
        // Checkpoint runs before the suspension starts, because it returns early while
        // `_suspendHistory` is set.
        _suspendHistory = true;
        try
        {
            var f = SelectedField;
            switch (mode)
            {
                case AlignMode.Left:
                    f.X = 0;
                    break;
                case AlignMode.Right:
                    // The absolute width is used because line fields store a signed width; for
                    // example, a 300 px canvas and a field 100 px wide give X = 200 for right
                    // alignment and X = 100 for centring.
                    f.X = Math.Max(0, CanvasWidth - Math.Abs(f.Width));
                    break;
                case AlignMode.CenterH:
                    f.X = Math.Max(0, (CanvasWidth - Math.Abs(f.Width)) / 2);
                    break;
                case AlignMode.Top:
                    f.Y = 0;
                    break;
                case AlignMode.Bottom:
                    f.Y = Math.Max(0, CanvasHeight - Math.Abs(f.Height));
                    break;
                case AlignMode.CenterV:
                    f.Y = Math.Max(0, (CanvasHeight - Math.Abs(f.Height)) / 2);
                    break;
            }

            f.X = Snap(f.X);
            f.Y = Snap(f.Y);
            // Set directly because MarkDirty is skipped while history is suspended; compliance is
            // not re-run by this step.
            IsDirty = true;
            Status = "Hizalandı";
        }
        finally
        {
            _suspendHistory = false;
        }
    }

    /// <summary>
    /// Moves the selected field one step in z-order and re-sorts the collection. The new ZIndex may
    /// equal a neighbour's, in which case the stable sort keeps their existing order.
    /// </summary>
    private void NudgeZ(int delta)
    {
        if (SelectedField == null)
        {
            return;
        }

        Checkpoint();
        SelectedField.ZIndex += delta;
        ResortFields();
        Status = "Katman güncellendi";
    }

    /// <summary>
    /// Places the field above the current maximum or below the current minimum ZIndex; for example,
    /// with indices 0, 1 and 4, bring to front sets 5 and send to back sets -1.
    /// </summary>
    private void SendZExtreme(bool front)
    {
        if (SelectedField == null)
        {
            return;
        }

        Checkpoint();
        SelectedField.ZIndex = front
            ? (Fields.Count == 0 ? 0 : Fields.Max(f => f.ZIndex) + 1)
            : (Fields.Count == 0 ? 0 : Fields.Min(f => f.ZIndex) - 1);
        ResortFields();
        Status = front ? "En öne" : "En alta";
    }

    private void ResortFields()
    {
        // OrderBy is stable, so fields that share a ZIndex keep their existing relative order.
        var ordered = Fields.OrderBy(f => f.ZIndex).ToList();
        var keep = SelectedField;
        Fields.Clear();
        foreach (var f in ordered)
        {
            Fields.Add(f);
        }

        // Restores the selection after the collection has been cleared and refilled.
        SelectedField = keep;
    }

    /// <summary>
    /// Clones the selected field 12 px right and 12 px down, puts it on top of the z-order, appends
    /// a copy suffix to its label and keeps its sample value.
    /// </summary>
    private void DuplicateSelected()
    {
        if (SelectedField == null)
        {
            return;
        }

        Checkpoint();
        var model = SelectedField.ToModel();
        model.X += 12;
        model.Y += 12;
        model.ZIndex = Fields.Count == 0 ? 0 : Fields.Max(f => f.ZIndex) + 1;
        model.Label += " kopya";
        var vm = new DesignFieldViewModel(model, SelectedField.SampleValue);
        AttachFieldDirty(vm);
        Fields.Add(vm);
        SelectedField = vm;
        IsDirty = true;
        Status = "Çoğaltıldı";
    }

    private void CopySelected()
    {
        if (SelectedField == null)
        {
            return;
        }

        // Enums are written as names, and PasteClipboard reads them back with the same converter.
        _clipboardJson = JsonSerializer.Serialize(SelectedField.ToModel(), new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() },
        });
        CommandManager.InvalidateRequerySuggested();
        Status = "Kopyalandı (Ctrl+C)";
    }

    private void PasteClipboard()
    {
        if (string.IsNullOrEmpty(_clipboardJson))
        {
            return;
        }

        try
        {
            // Both reading the JSON and adding the field run inside the try, so any failure ends
            // up in Status instead of escaping the command.
            var model = JsonSerializer.Deserialize<DesignField>(_clipboardJson, new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() },
            });
            if (model == null)
            {
                return;
            }

            // Each paste is offset 16 px from the copied position and placed on top; the copied
            // position is not updated, so repeated pastes of the same clipboard all land on the
            // same spot.
            Checkpoint();
            model.X += 16;
            model.Y += 16;
            model.ZIndex = Fields.Count == 0 ? 0 : Fields.Max(f => f.ZIndex) + 1;
            // No sample value is passed, so a pasted data-bound field shows no sample until the
            // samples are refreshed.
            var vm = new DesignFieldViewModel(model);
            AttachFieldDirty(vm);
            Fields.Add(vm);
            SelectedField = vm;
            IsDirty = true;
            Status = "Yapıştırıldı (Ctrl+V)";
        }
        catch (Exception ex)
        {
            Status = "Yapıştırma hatası: " + ex.Message;
        }
    }

    private void RotateSelected(double delta)
    {
        if (SelectedField == null)
        {
            return;
        }

        Checkpoint();
        // The remainder keeps the sign, so 270 + 90 gives 0, while 0 − 90 gives −90 instead of
        // 270.
        SelectedField.Rotation = (SelectedField.Rotation + delta) % 360;
        IsDirty = true;
        Status = $"Döndürme: {SelectedField.Rotation:0}°";
    }

    /// <summary>
    /// Loads the first saved design of the given type, or the built-in default when there is none
    /// or the file cannot be read, then resets the history to a single baseline snapshot.
    /// </summary>
    private void LoadTemplate(DesignTemplateType type)
    {
        _loading = true;
        try
        {
            DesignFolderService.EnsureStructure();
            PopulateDataKeys(type);
            var entries = DesignFolderService.List(type);
            DesignTemplate? disk = null;
            string? loadedPath = null;
            if (entries.Count > 0)
            {
                loadedPath = entries[0].FullPath;
                disk = DesignFolderService.Load(loadedPath);
            }

            // A file that fails to load leaves `disk` null and falls back to the built-in default,
            // but `loadedPath` still names that file.
            var tpl = disk ?? BridaVex.Shared.Services.TemplateStorageService.CreateDefault(type);
            ApplyLoadedTemplate(tpl, loadedPath);
            Status = string.IsNullOrEmpty(loadedPath) ? $"{TemplateDisplayName} hazır" : $"{Path.GetFileName(loadedPath)} açıldı";
        }
        finally
        {
            _loading = false;
        }

        // The history is reset after the finally block, because Checkpoint does nothing while
        // `_loading` is true.
        _history.Clear();
        Checkpoint();
        RefreshDesignCatalog();
    }

    /// <summary>
    /// Rebuilds the grouped key list for a type and a flat list in the same group order, so
    /// AvailableKeys.FirstOrDefault() is the first key of the first group.
    /// </summary>
    private void PopulateDataKeys(DesignTemplateType type)
    {
        AvailableKeys.Clear();
        FieldGroups.Clear();
        foreach (var group in DesignDataKeys.GroupsForType(type))
        {
            var items = group.Select(d => new DataKeyOption(d.Key, d.Label, d.Group)).ToList();
            FieldGroups.Add(new DataKeyGroup(group.Key, items));
            foreach (var item in items)
            {
                AvailableKeys.Add(item);
            }
        }
    }

    /// <summary>
    /// Replaces the canvas, fields, names, template id, compliance profile and printer choice with
    /// those of the given template, and clears the dirty flag. Callers normally set `_loading` so
    /// that the setters used here do not mark the design dirty.
    /// </summary>
    private void ApplyLoadedTemplate(DesignTemplate tpl, string? path)
    {
        var samples = SampleData.For(SelectedType);
        CanvasWidth = tpl.WidthMm * 3.7795275590551185;
        CanvasHeight = tpl.HeightMm * 3.7795275590551185;
        Fields.Clear();
        foreach (var f in tpl.Fields.OrderBy(x => x.ZIndex))
        {
            samples.TryGetValue(f.Key, out var sample);
            var vm = new DesignFieldViewModel(f, sample);
            AttachFieldDirty(vm);
            Fields.Add(vm);
        }

        SelectedField = Fields.FirstOrDefault();
        CurrentDesignPath = path;
        // With a path, the file name without its extension is used; without one, the template name
        // is used, or the placeholder when that name is blank.
        CurrentFileName = path == null
            ? (string.IsNullOrWhiteSpace(tpl.Name) ? "Yeni etiket" : tpl.Name)
            : Path.GetFileNameWithoutExtension(path);
        // A template without a name takes the name from CurrentFileName, so a nameless raf.kpr
        // shows as "raf".
        TemplateDisplayName = string.IsNullOrWhiteSpace(tpl.Name) ? CurrentFileName : tpl.Name;
        // Keeps the loaded id so that later saves keep the same identity; an empty id makes
        // BuildTemplate generate a new one.
        _currentTemplateId = tpl.Id ?? "";
        _complianceProfile = tpl.ComplianceProfile;
        OnPropertyChanged(nameof(ComplianceProfile));
        ComplianceSourceNote = BridaVex.Shared.Compliance.ComplianceRuleSet.SourceNote(_complianceProfile);
        RefreshPrinterProfileOptions();
        // A printer profile id that no longer exists in the settings is dropped to the empty
        // default entry.
        _selectedPrinterProfileId = tpl.PrinterProfileId ?? "";
        if (!string.IsNullOrEmpty(_selectedPrinterProfileId) && PrinterProfileOptions.All(o => o.Value != _selectedPrinterProfileId))
        {
            _selectedPrinterProfileId = "";
        }

        OnPropertyChanged(nameof(SelectedPrinterProfileId));
        IsDirty = false;
        OnPropertyChanged(nameof(WidthMm));
        OnPropertyChanged(nameof(HeightMm));
        OnPropertyChanged(nameof(WidthDisplay));
        OnPropertyChanged(nameof(HeightDisplay));
        OnPropertyChanged(nameof(DesignFileHint));
        RefreshCompliance();
    }

    /// <summary>
    /// Any property change on the field, whether from the canvas or the property panel, goes
    /// through MarkDirty and so also refreshes compliance.
    /// </summary>
    private void AttachFieldDirty(DesignFieldViewModel vm)
    {
        vm.PropertyChanged += (_, _) => MarkDirty();
    }

    /// <summary>
    /// Opens the design root folder through the shell; a failure is shown in Status instead of
    /// being thrown.
    /// </summary>
    private void OpenReportsFolder()
    {
        try
        {
            DesignFolderService.EnsureStructure();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = DesignFolderService.Root,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Status = "Klasör açılamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the model that is saved, printed, exported or previewed from the current canvas
    /// state. Fields keep the collection order, which is the z-order.
    /// </summary>
    private DesignTemplate BuildTemplate()
    {
        var name = TemplateDisplayName;
        // A display name that still carries the design file extension is stripped, so "raf.kpr" is
        // stored as "raf".
        if (name.EndsWith(".kpr", StringComparison.OrdinalIgnoreCase))
        {
            name = Path.GetFileNameWithoutExtension(name);
        }

        // A new design gets the first eight hex characters of a new GUID. The id is not stored
        // here, so each call generates a new one until a save writes it back to
        // `_currentTemplateId`.
        var id = string.IsNullOrWhiteSpace(_currentTemplateId)
            ? Guid.NewGuid().ToString("N")[..8]
            : _currentTemplateId;
        // The placeholder name is replaced by the type's display name, and an empty printer
        // profile is stored as null so that the template uses the default printer.
        return new DesignTemplate
        {
            Id = id,
            Type = SelectedType,
            Name = string.IsNullOrWhiteSpace(name) || name == "Yeni etiket"
                ? BridaVex.Shared.Services.TemplateStorageService.DisplayNameFor(SelectedType)
                : name,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            ComplianceProfile = ComplianceProfile,
            PrinterProfileId = string.IsNullOrWhiteSpace(SelectedPrinterProfileId) ? null : SelectedPrinterProfileId,
            Fields = Fields.Select(f => f.ToModel()).ToList(),
        };
    }

    /// <summary>
    /// Blocks a save only when a compliance profile is active and the refreshed issue list has
    /// errors; warnings alone never stop a save.
    /// </summary>
    private bool EnsureComplianceBeforeSave()
    {
        RefreshCompliance();
        if (ComplianceProfile == ComplianceProfile.None || !HasComplianceErrors)
        {
            return true;
        }

        MessageBox.Show(
            "Uyumluluk profili zorunlu alanları eksik. Kaydetmeden önce eksikleri tamamlayın.\n\n" +
            string.Join("\n", ComplianceIssues.Where(i => i.IsError).Select(i => "• " + i.Message)),
            "BridaVex Etiket",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Re-validates the current canvas against the chosen profile and rebuilds the issue list and
    /// summary shown in the compliance panel.
    /// </summary>
    private void RefreshCompliance()
    {
        ComplianceIssues.Clear();
        // A minimal model is enough for validation: type, size, profile and fields, without the
        // id, name or printer.
        var tpl = new DesignTemplate
        {
            Type = SelectedType,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            ComplianceProfile = ComplianceProfile,
            Fields = Fields.Select(f => f.ToModel()).ToList(),
        };
        var result = BridaVex.Shared.Compliance.ComplianceValidator.ValidateTemplate(tpl);
        // Issues are listed by severity and then alphabetically by message.
        foreach (var issue in result.Issues.OrderBy(i => i.Severity).ThenBy(i => i.Message))
        {
            ComplianceIssues.Add(new ComplianceIssueItem(issue));
        }

        ComplianceSourceNote = BridaVex.Shared.Compliance.ComplianceRuleSet.SourceNote(ComplianceProfile);
        // The summary has four cases: no profile, errors with counts, warnings only, or fully
        // compliant; for example, 2 errors and 1 warning gives "2 hata · 1 uyarı".
        if (ComplianceProfile == ComplianceProfile.None)
        {
            ComplianceSummary = "Uyumluluk profili seçilmedi";
        }
        else if (result.HasErrors)
        {
            ComplianceSummary = $"{result.Errors.Count()} hata · {result.Warnings.Count()} uyarı";
        }
        else if (result.HasWarnings)
        {
            ComplianceSummary = $"Uyumlu (uyarı: {result.Warnings.Count()})";
        }
        else
        {
            ComplianceSummary = "Şablon uyumlu ✓";
        }

        OnPropertyChanged(nameof(HasComplianceErrors));
    }

    /// <summary>
    /// Runs the compliance wizard and replaces the design with a factory-built template for the
    /// chosen profile and size, switching the template type when the profile needs it.
    /// </summary>
    private void CreateCompliantTemplate()
    {
        if (IsDirty && WpfMessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Uyumlu şablon oluşturulsun mu?",
                "BridaVex Etiket",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var wizard = new ComplianceWizardWindow(SelectedType)
        {
            Owner = WpfApplication.Current?.MainWindow,
        };
        if (wizard.ShowDialog() != true)
        {
            return;
        }

        // Trade-price on a shelf label keeps the shelf type, agricultural food always uses the
        // product type, and any other profile keeps a product or shelf type and otherwise uses the
        // product type; for example, trade-price while designing a product label stays on product.
        var targetType = wizard.SelectedProfile == ComplianceProfile.TradePrice && SelectedType == DesignTemplateType.Shelf
            ? DesignTemplateType.Shelf
            : wizard.SelectedProfile == ComplianceProfile.AgriculturalFood
                ? DesignTemplateType.Product
                : (SelectedType is DesignTemplateType.Product or DesignTemplateType.Shelf) ? SelectedType : DesignTemplateType.Product;

        if (targetType != SelectedType)
        {
            // The type is written through the backing field, which skips the setter's
            // unsaved-changes prompt and its LoadTemplate call; the change is then announced by
            // hand.
            _loading = true;
            try
            {
                SetField(ref _selectedType, targetType);
            }
            finally
            {
                _loading = false;
            }

            OnPropertyChanged(nameof(SelectedType));
            PopulateDataKeys(targetType);
            RefreshDesignCatalog();
        }

        var tpl = BridaVex.Shared.Compliance.ComplianceTemplateFactory.Create(
            wizard.SelectedProfile,
            targetType,
            wizard.WidthMm,
            wizard.HeightMm);
        // The id is cleared so that the first save gives the new design its own id.
        tpl.Id = "";

        _loading = true;
        try
        {
            PopulateDataKeys(targetType);
            ApplyLoadedTemplate(tpl, null);
            // Inside the `_loading` block, the ComplianceProfile setter only refreshes the issue
            // list and does not mark the design dirty.
            ComplianceProfile = wizard.SelectedProfile;
            TemplateDisplayName = tpl.Name;
            CurrentDesignPath = null;
            IsDirty = true;
            Status = $"Uyumlu şablon: {BridaVex.Shared.Compliance.ComplianceRuleSet.DisplayName(wizard.SelectedProfile)}";
            // The catalog selection is cleared without loading anything, because the new design
            // has no file yet.
            _suppressCatalogLoad = true;
            try
            {
                SelectedCatalogItem = null;
            }
            finally
            {
                _suppressCatalogLoad = false;
            }
        }
        finally
        {
            _loading = false;
        }

        // The wizard result becomes the new undo baseline once `_loading` is off.
        _history.Clear();
        Checkpoint();
        RefreshCompliance();
    }

    /// <summary>
    /// Adds a data field for the key that the selected compliance issue names, unless a field with
    /// that key is already on the canvas (compared without regard to case).
    /// </summary>
    private void AddMissingComplianceField()
    {
        var key = SelectedComplianceIssue?.FieldKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        if (Fields.Any(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)))
        {
            Status = "Alan zaten şablonda";
            return;
        }

        var label = DesignDataKeys.LabelForKey(key);
        InsertDataField(new DataKeyOption(key, label, "Uyumluluk"));
        RefreshCompliance();
    }

    /// <summary>
    /// Saves to the current file after the compliance gate, or falls back to Save As when the
    /// design has never been saved.
    /// </summary>
    private void SaveCurrent()
    {
        if (string.IsNullOrEmpty(CurrentDesignPath))
        {
            SaveAsCurrent();
            return;
        }

        if (!EnsureComplianceBeforeSave())
        {
            return;
        }

        try
        {
            var tpl = BuildTemplate();
            // BuildTemplate replaces the placeholder with the type name; here the shown name is
            // written instead, so the saved name matches what the user sees.
            tpl.Name = TemplateDisplayName;
            DesignFolderService.Save(CurrentDesignPath, tpl);
            // Storing the id makes later saves and history snapshots reuse it instead of
            // generating a new one.
            _currentTemplateId = tpl.Id;
            IsDirty = false;
            Status = "Kaydedildi: " + Path.GetFileName(CurrentDesignPath);
            // The catalog is rebuilt with the current path preferred, so the saved file stays
            // selected without being reloaded.
            RefreshDesignCatalog();
        }
        catch (Exception ex)
        {
            Status = "Kayıt hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Asks for a file in the type's design folder and saves there. The suggested name is the
    /// current file name, or a sanitized display name, or a generic name when only the placeholder
    /// exists.
    /// </summary>
    private void SaveAsCurrent()
    {
        var nameSeed = !string.IsNullOrEmpty(CurrentDesignPath)
            ? Path.GetFileName(CurrentDesignPath)
            : DesignFolderService.SanitizeFileName(
                string.IsNullOrWhiteSpace(TemplateDisplayName) || TemplateDisplayName == "Yeni etiket"
                    ? "etiket"
                    : TemplateDisplayName);

        var dir = DesignFolderService.FolderFor(SelectedType);
        Directory.CreateDirectory(dir);
        var dialog = new SaveFileDialog
        {
            Title = "Etiketi kaydet",
            Filter = "BridaVex etiket (*.kpr)|*.kpr",
            FileName = nameSeed,
            InitialDirectory = dir,
            AddExtension = true,
            DefaultExt = ".kpr",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The compliance check runs after the dialog, so a blocked save discards the path that was
        // chosen.
        if (!EnsureComplianceBeforeSave())
        {
            return;
        }

        try
        {
            var tpl = BuildTemplate();
            // A real display name is kept; the placeholder is replaced by the chosen file name, so
            // saving "Yeni etiket" as raf.kpr names it "raf".
            if (!string.IsNullOrWhiteSpace(TemplateDisplayName) && TemplateDisplayName != "Yeni etiket")
            {
                tpl.Name = TemplateDisplayName;
            }
            else
            {
                tpl.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            }

            DesignFolderService.Save(dialog.FileName, tpl);
            CurrentDesignPath = dialog.FileName;
            CurrentFileName = Path.GetFileNameWithoutExtension(dialog.FileName);
            TemplateDisplayName = tpl.Name;
            _currentTemplateId = tpl.Id;
            IsDirty = false;
            Status = "Kaydedildi: " + Path.GetFileName(dialog.FileName);
            RefreshDesignCatalog();
        }
        catch (Exception ex)
        {
            Status = "Kayıt hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens a design file from the current type's folder after confirming that unsaved changes may
    /// be lost; the file may be of another type.
    /// </summary>
    private void OpenDesignOrCatalog()
    {
        if (IsDirty)
        {
            var choice = WpfMessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Yine de açılsın mı?",
                "BridaVex Etiket",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var dir = DesignFolderService.FolderFor(SelectedType);
        Directory.CreateDirectory(dir);
        var dialog = new OpenFileDialog
        {
            Title = "Etiket aç",
            Filter = "BridaVex etiket (*.kpr)|*.kpr|Tüm dosyalar (*.*)|*.*",
            InitialDirectory = dir,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        LoadFromPath(dialog.FileName);
    }

    /// <summary>
    /// Loads a design file, switches the template type to match the file without prompting, and
    /// resets the history. A file that cannot be read only sets a status message.
    /// </summary>
    private void LoadFromPath(string path)
    {
        var tpl = DesignFolderService.Load(path);
        if (tpl == null)
        {
            Status = "Dosya okunamadı";
            return;
        }

        // The type switch writes the backing field directly, so the file's own content is not
        // replaced by that type's first design.
        if (tpl.Type != SelectedType)
        {
            _loading = true;
            try
            {
                SetField(ref _selectedType, tpl.Type);
            }
            finally
            {
                _loading = false;
            }

            OnPropertyChanged(nameof(SelectedType));
            PopulateDataKeys(tpl.Type);
        }

        _loading = true;
        try
        {
            ApplyLoadedTemplate(tpl, path);
            Status = Path.GetFileName(path) + " açıldı";
        }
        finally
        {
            _loading = false;
        }

        // The history baseline is pushed only after `_loading` is cleared, because Checkpoint is
        // skipped while it is set.
        _history.Clear();
        Checkpoint();
        RefreshDesignCatalog();
    }

    /// <summary>
    /// Prints the current design for one picked product, after compliance validation against that
    /// product's data. Status is updated only when the render service reports success.
    /// </summary>
    private void Print()
    {
        // Önce ürün seç.
        var pick = new ProductPickerWindow { Owner = WpfApplication.Current?.MainWindow };
        if (pick.ShowDialog() != true || pick.SelectedProduct == null)
        {
            Status = "Yazdırma iptal";
            return;
        }

        var product = pick.SelectedProduct;
        var data = ProductService.ToLabelData(product, null);
        // The picked product becomes the live sample, so later PNG previews and thermal exports
        // use the same data and the canvas shows its values.
        _liveSample = data;
        RefreshFieldSamples(data);

        var tpl = BuildTemplate();
        // Print validation runs only with a compliance profile: errors block printing and warnings
        // need a confirmation; the summary shows at most 12 entries.
        if (tpl.ComplianceProfile != ComplianceProfile.None)
        {
            var compliance = BridaVex.Shared.Compliance.ComplianceValidator.ValidatePrint(tpl, data, product.DisplayName);
            if (compliance.HasErrors)
            {
                MessageBox.Show(
                    "Uyumluluk hataları nedeniyle yazdırılamadı:\n\n" + compliance.FormatSummary(12),
                    "BridaVex Etiket",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Status = "Uyumluluk hatası — yazdırma iptal";
                return;
            }

            if (compliance.HasWarnings)
            {
                var goOn = WpfMessageBox.Show(
                    "Uyumluluk uyarıları var. Yine de yazdırılsın mı?\n\n" + compliance.FormatSummary(12),
                    "BridaVex Etiket",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (goOn != MessageBoxResult.Yes)
                {
                    Status = "Yazdırma iptal";
                    return;
                }
            }
        }

        // Print options come from the template's printer profile together with the number of
        // copies chosen in the picker.
        var printOpts = PrintOptionsResolver.ForTemplate(tpl.PrinterProfileId, pick.Copies, true, null);

        if (BridaVex.Shared.Services.TemplateRenderService.Print(tpl, data, product.DisplayName, printOpts))
        {
            Status = $"{product.DisplayName} yazdırıldı ({pick.Copies} adet) · {DescribePrinter(printOpts)}";
        }
    }

    /// <summary>
    /// Names the printer when one is set, and otherwise the output mode, for the status line.
    /// </summary>
    private static string DescribePrinter(BridaVex.Shared.Services.LabelPrintOptions opts) =>
        string.IsNullOrWhiteSpace(opts.PrinterName) ? opts.OutputMode : opts.PrinterName;

    /// <summary>
    /// Loads one product's label data into the canvas samples without printing, and keeps it as the
    /// live sample.
    /// </summary>
    private void PreviewWithProduct()
    {
        var pick = new ProductPickerWindow { Owner = WpfApplication.Current?.MainWindow };
        if (pick.ShowDialog() != true || pick.SelectedProduct == null)
        {
            return;
        }

        var data = ProductService.ToLabelData(pick.SelectedProduct, null);
        _liveSample = data;
        RefreshFieldSamples(data);
        Status = "Önizleme: " + pick.SelectedProduct.DisplayName;
    }

    private void PreviewPng()
    {
        try
        {
            var tpl = BuildTemplate();
            var data = CurrentSampleData;
            var settings = AppSettingsStore.Load();
            // A DPI setting of zero or less falls back to 203, so the preview is rendered at that
            // resolution.
            var dpi = settings.PrintDpi > 0 ? settings.PrintDpi : 203;

            var bitmap = BridaVex.Shared.Services.TemplateRenderService.RenderToBitmap(tpl, data, dpi);
            var win = new PngPreviewWindow(bitmap, tpl.WidthMm, tpl.HeightMm)
            {
                Owner = WpfApplication.Current?.MainWindow,
            };
            win.ShowDialog();
            Status = "PNG önizleme kapatıldı";
        }
        catch (Exception ex)
        {
            Status = "PNG önizleme hatası: " + ex.Message;
            MessageBox.Show(ex.Message, "PNG Önizleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Updates the sample value of each data-bound field whose key exists in the data; fields with
    /// no key, or with a key the data lacks, keep their old sample.
    /// </summary>
    private void RefreshFieldSamples(IReadOnlyDictionary<string, string> data)
    {
        foreach (var f in Fields)
        {
            if (!string.IsNullOrWhiteSpace(f.Key) && data.TryGetValue(f.Key, out var v))
            {
                f.SampleValue = v;
            }
        }
    }

    /// <summary>
    /// Writes the design as thermal-printer commands using the current sample data, with one copy
    /// and no dialog; the mode string chooses the command language.
    /// </summary>
    private void ExportThermal(string mode)
    {
        var data = CurrentSampleData;
        var opts = new BridaVex.Shared.Services.LabelPrintOptions
        {
            OutputMode = mode,
            Copies = 1,
            ShowDialog = false,
        };
        if (BridaVex.Shared.Services.TemplateRenderService.Print(BuildTemplate(), data, "Export", opts))
        {
            // The status text is picked by checking the mode for "tspl", so "file-tspl" reports
            // TSPL and "file-zpl" reports ZPL.
            Status = mode.Contains("tspl") ? "TSPL kaydedildi" : "ZPL kaydedildi";
        }
    }

    /// <summary>
    /// Replaces the canvas with the built-in default for the current type as an unsaved, unnamed
    /// design after confirmation; the catalog selection is left as it is.
    /// </summary>
    private void ResetToBuiltIn()
    {
        if (IsDirty && WpfMessageBox.Show(
                "Varsayılana dönülürse kaydedilmemiş değişiklikler silinir. Devam?",
                "Varsayılana dön",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var tpl = BridaVex.Shared.Services.TemplateStorageService.CreateDefault(SelectedType);
        // Clearing the id and name makes the default behave as a brand-new design on its next
        // save.
        tpl.Id = "";
        tpl.Name = "Yeni etiket";
        _loading = true;
        try
        {
            PopulateDataKeys(SelectedType);
            ApplyLoadedTemplate(tpl, null);
            TemplateDisplayName = "Yeni etiket";
            CurrentDesignPath = null;
            IsDirty = true;
            Status = "Varsayılan şablon yüklendi — Kaydet ile dosyaya yazın";
        }
        finally
        {
            _loading = false;
        }

        _history.Clear();
        Checkpoint();
    }

    /// <summary>
    /// The command parameter is used when it is a DataKeyOption; otherwise the first key of the
    /// current type is used, or a fixed product-name key when the type has no keys.
    /// </summary>
    private void AddField(object? keyOption)
    {
        if (keyOption is not DataKeyOption opt)
        {
            opt = AvailableKeys.FirstOrDefault() ?? new DataKeyOption("item.name", "Ürün adı", "Ürün");
        }

        InsertDataField(opt);
    }

    /// <summary>
    /// Adds a data-bound field for the key at the top-left, with its kind, symbology and size
    /// chosen from the key and the current text defaults.
    /// </summary>
    private void InsertDataField(DataKeyOption opt)
    {
        var key = opt.Key;
        var label = opt.Label;
        var samples = SampleData.For(SelectedType);
        samples.TryGetValue(key, out var sample);
        var isBarcode = DesignDataKeys.IsBarcodeKey(key);
        var isImagePath = DesignDataKeys.IsImagePathKey(key);
        // QR keys get QR symbology, the scale-barcode key gets EAN-13, and other keys use
        // automatic selection; the names are compared without regard to case.
        var symbology = string.Equals(key, "item.qr", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(key, "receipt.qr", StringComparison.OrdinalIgnoreCase)
            ? BarcodeSymbology.Qr
            : string.Equals(key, "item.scaleBarcode", StringComparison.OrdinalIgnoreCase)
                ? BarcodeSymbology.Ean13
                : BarcodeSymbology.Auto;

        Checkpoint();
        // Default sizes: QR 80×80, other barcodes 180×48, image paths 40×18, and text 200 wide and
        // at least 22 high; for example, a 14 pt default font gives 22 and a 20 pt one gives 28.
        var newField = new DesignFieldViewModel(new DesignField
        {
            Key = key,
            Label = label,
            Kind = isBarcode ? DesignFieldKind.Barcode : (isImagePath ? DesignFieldKind.Image : DesignFieldKind.Text),
            Symbology = symbology,
            X = 12,
            Y = 12,
            Width = isBarcode
                ? (symbology == BarcodeSymbology.Qr ? 80 : 180)
                : (isImagePath ? 40 : 200),
            Height = isBarcode ? (symbology == BarcodeSymbology.Qr ? 80 : 48) : (isImagePath ? 18 : Math.Max(22, DefaultFontSize + 8)),
            FontSize = DefaultFontSize,
            FontFamily = DefaultFontFamily,
            Bold = DefaultBold,
            TextAlign = DefaultTextAlign,
            StrokeColor = DefaultStrokeColor,
            Responsive = !isBarcode && DesignDataKeys.PrefersResponsive(key),
            ZIndex = Fields.Count == 0 ? 0 : Fields.Max(f => f.ZIndex) + 1,
        }, sample);
        AttachFieldDirty(newField);
        Fields.Add(newField);
        SelectedField = newField;
        MarkDirty();
        Status = label + " veri alanı eklendi";
    }

    /// <summary>
    /// Adds an unbound text box at 10% of the canvas width and 15% of its height (at least 8 px
    /// each, snapped), then returns to the selection tool.
    /// </summary>
    private void InsertFreeText()
    {
        Checkpoint();
        // For example, a 200 px wide canvas gives max(8, 20) = 20 px, which a 1 mm grid snaps to
        // about 18.9 px.
        var x = Snap(Math.Max(8, CanvasWidth * 0.1));
        var y = Snap(Math.Max(8, CanvasHeight * 0.15));
        var field = new DesignFieldViewModel(new DesignField
        {
            Key = "",
            Label = "Serbest metin",
            StaticText = "Yeni metin",
            Kind = DesignFieldKind.Text,
            X = x,
            Y = y,
            Width = 180,
            Height = Math.Max(24, DefaultFontSize + 10),
            FontSize = DefaultFontSize,
            FontFamily = DefaultFontFamily,
            Bold = DefaultBold,
            TextAlign = DefaultTextAlign,
            StrokeColor = DefaultStrokeColor,
            ZIndex = Fields.Count == 0 ? 0 : Fields.Max(f => f.ZIndex) + 1,
        });
        AttachFieldDirty(field);
        Fields.Add(field);
        SelectedField = field;
        ActiveTool = DesignerDrawTool.Select;
        MarkDirty();
        Status = "Serbest metin eklendi — sağ panelden yazıyı ve fontu düzenleyin";
    }

    /// <summary>
    /// Binding needs a text or barcode field and some key to bind to: the parameter, the key the
    /// field already has, or any key of the current type.
    /// </summary>
    private bool CanBindSelected(object? p) =>
        SelectedField is { IsTextField: true } or { IsBarcodeField: true }
        && (p is DataKeyOption || SelectedBindingKey != null || AvailableKeys.Count > 0);

    private void BindSelectedField(object? keyOption)
    {
        if (SelectedField == null)
        {
            return;
        }

        // The key is taken from the parameter, then the field's current key, then the first
        // available key.
        var opt = keyOption as DataKeyOption ?? SelectedBindingKey ?? AvailableKeys.FirstOrDefault();
        if (opt == null)
        {
            return;
        }

        ApplyBinding(SelectedField, opt);
        Status = "Bağlandı: " + opt.Label;
    }

    /// <summary>
    /// Turns a bound field into free text and keeps its content; a label that is empty or just
    /// repeats the key is renamed to the free-text label.
    /// </summary>
    private void ClearSelectedBinding()
    {
        if (SelectedField == null || !SelectedField.IsDataBound)
        {
            return;
        }

        Checkpoint();
        SelectedField.IsDataBound = false;
        if (string.IsNullOrWhiteSpace(SelectedField.Label) || SelectedField.Label == SelectedField.Key)
        {
            SelectedField.Label = "Serbest metin";
        }

        OnPropertyChanged(nameof(SelectedBindingKey));
        MarkDirty();
        Status = "Veri bağlantısı kaldırıldı — serbest metin";
    }

    /// <summary>
    /// Only bound fields change; a field that is already free text is left as it is.
    /// </summary>
    private void SetFreeTextMode()
    {
        if (SelectedField == null)
        {
            return;
        }

        if (SelectedField.IsDataBound)
        {
            ClearSelectedBinding();
        }
    }

    /// <summary>
    /// Binds an unbound field to the first key of the current type, and reports in Status when the
    /// type has no keys.
    /// </summary>
    private void SetDataBoundMode()
    {
        if (SelectedField == null)
        {
            return;
        }

        if (!SelectedField.IsDataBound)
        {
            var first = AvailableKeys.FirstOrDefault();
            if (first == null)
            {
                Status = "Bağlanacak veri alanı yok";
                return;
            }
            ApplyBinding(SelectedField, first);
            Status = "Veritabanı alanı: " + first.Label;
        }
    }

    /// <summary>
    /// Rebinds a field to a data key. The static text is cleared, so the key's value takes over,
    /// and the kind follows the key: barcode keys become barcodes, image-path keys become images,
    /// and a barcode bound to a plain key turns back into text.
    /// </summary>
    private void ApplyBinding(DesignFieldViewModel field, DataKeyOption opt)
    {
        Checkpoint();
        var key = opt.Key;
        var label = opt.Label;
        SampleData.For(SelectedType).TryGetValue(key, out var sample);
        field.Key = key;
        field.Label = label;
        field.SampleValue = sample;
        field.StaticText = null;
        if (DesignDataKeys.IsBarcodeKey(key))
        {
            field.Kind = DesignFieldKind.Barcode;
            field.Symbology = string.Equals(key, "item.qr", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(key, "receipt.qr", StringComparison.OrdinalIgnoreCase)
                ? BarcodeSymbology.Qr
                : string.Equals(key, "item.scaleBarcode", StringComparison.OrdinalIgnoreCase)
                    ? BarcodeSymbology.Ean13
                    : BarcodeSymbology.Auto;
        }
        else if (DesignDataKeys.IsImagePathKey(key))
        {
            field.Kind = DesignFieldKind.Image;
            field.Symbology = BarcodeSymbology.Auto;
        }
        else if (field.Kind == DesignFieldKind.Barcode)
        {
            // A field that was a barcode but now gets a plain key becomes text; text and other
            // fields keep their kind.
            field.Kind = DesignFieldKind.Text;
            field.Symbology = BarcodeSymbology.Auto;
        }

        // Responsive is only ever switched on here; a key that does not prefer it leaves the
        // existing setting unchanged.
        if (DesignDataKeys.PrefersResponsive(key))
        {
            field.Responsive = true;
        }
        OnPropertyChanged(nameof(SelectedBindingKey));
        MarkDirty();
    }

    /// <summary>
    /// Puts the canvas into rectangle-drawing mode with a drag hint.
    /// </summary>
    private void AddRectangle()
    {
        ActiveTool = DesignerDrawTool.Rectangle;
        Status = "Dikdörtgen: canvas üzerinde sürükleyin";
    }

    /// <summary>
    /// Turns a canvas drag between two points into a new shape for the active tool and returns to
    /// selection. Null means nothing was created: a select or pan tool, a line drag that is too
    /// short, or a tool with no shape.
    /// </summary>
    public DesignFieldViewModel? CommitDrawnShape(double x1, double y1, double x2, double y2)
    {
        var tool = ActiveTool;
        if (tool == DesignerDrawTool.Select || tool == DesignerDrawTool.Pan)
        {
            return null;
        }

        var left = Math.Min(x1, x2);
        var top = Math.Min(y1, y2);
        var w = Math.Abs(x2 - x1);
        var h = Math.Abs(y2 - y1);
        // Lines keep the start point and a signed extent; for example, a drag from (50,40) to
        // (20,10) gives X 50, Y 40, width −30, height −30, while a rectangle over the same drag
        // gets X 20, Y 10, 30×30.
        if (tool == DesignerDrawTool.Line)
        {
            w = x2 - x1;
            h = y2 - y1;
            // A line shorter than 4 px on both axes is treated as a click and rejected.
            if ((Math.Abs(x2 - x1) < 4) && (Math.Abs(y2 - y1) < 4))
            {
                return null;
            }

            left = x1;
            top = y1;
        }
        else
        {
            // Clicks or drags under 6 px get a default size instead: 100×28 for text and 40×40 for
            // other shapes.
            if (w < 6)
            {
                w = tool == DesignerDrawTool.Text ? 100 : 40;
            }

            if (h < 6)
            {
                h = tool == DesignerDrawTool.Text ? 28 : 40;
            }
        }

        left = Snap(left);
        top = Snap(top);
        // Line extents are not snapped, so the line's direction and length stay as drawn.
        if (tool != DesignerDrawTool.Line)
        {
            w = Snap(w);
            h = Snap(h);
        }

        // The new shape goes on top of every existing field.
        var nextZ = Fields.Count == 0 ? 0 : Fields.Max(f => f.ZIndex) + 1;
        // The filled rectangle always gets a fill, using a fixed colour when no default fill is
        // set, while the ellipse stays unfilled in that case. A QR code is at least 60×60.
        DesignField? model = tool switch
        {
            DesignerDrawTool.FilledRectangle => new DesignField
            {
                Kind = DesignFieldKind.Rectangle,
                Label = "Dolgu",
                X = left,
                Y = top,
                Width = w,
                Height = h,
                StrokeThickness = DefaultStrokeThickness,
                StrokeColor = DefaultStrokeColor,
                FillColor = string.IsNullOrWhiteSpace(DefaultFillColor) ? "#000000" : DefaultFillColor,
                ZIndex = nextZ,
            },
            DesignerDrawTool.Rectangle => new DesignField
            {
                Kind = DesignFieldKind.Rectangle,
                Label = "Çerçeve",
                X = left,
                Y = top,
                Width = w,
                Height = h,
                StrokeThickness = DefaultStrokeThickness,
                StrokeColor = DefaultStrokeColor,
                ZIndex = nextZ,
            },
            DesignerDrawTool.Ellipse => new DesignField
            {
                Kind = DesignFieldKind.Ellipse,
                Label = "Elips",
                X = left,
                Y = top,
                Width = w,
                Height = h,
                StrokeThickness = DefaultStrokeThickness,
                StrokeColor = DefaultStrokeColor,
                FillColor = string.IsNullOrWhiteSpace(DefaultFillColor) ? null : DefaultFillColor,
                ZIndex = nextZ,
            },
            DesignerDrawTool.Line => new DesignField
            {
                Kind = DesignFieldKind.Line,
                Label = "Çizgi",
                X = left,
                Y = top,
                Width = w,
                Height = h,
                StrokeThickness = DefaultStrokeThickness,
                StrokeColor = DefaultStrokeColor,
                ZIndex = nextZ,
            },
            DesignerDrawTool.Text => new DesignField
            {
                Kind = DesignFieldKind.Text,
                Label = "Serbest metin",
                StaticText = "Yeni metin",
                X = left,
                Y = top,
                Width = w,
                Height = h,
                FontSize = DefaultFontSize,
                FontFamily = DefaultFontFamily,
                Bold = DefaultBold,
                TextAlign = DefaultTextAlign,
                StrokeColor = DefaultStrokeColor,
                ZIndex = nextZ,
            },
            DesignerDrawTool.QrCode => new DesignField
            {
                Kind = DesignFieldKind.Barcode,
                Label = "QR",
                StaticText = "https://shop.example",
                Symbology = BarcodeSymbology.Qr,
                X = left,
                Y = top,
                Width = Math.Max(w, 60),
                Height = Math.Max(h, 60),
                ZIndex = nextZ,
            },
            _ => null,
        };

        if (model == null)
        {
            return null;
        }

        // The checkpoint comes only after a model exists, so a rejected drag leaves no history
        // entry.
        Checkpoint();
        var vm = new DesignFieldViewModel(model);
        AttachFieldDirty(vm);
        Fields.Add(vm);
        SelectedField = vm;
        IsDirty = true;
        ActiveTool = DesignerDrawTool.Select;
        Status = vm.KindLabel + " eklendi — seçim moduna dönüldü";
        return vm;
    }

    /// <summary>
    /// Adds an image field for a chosen file at (8,8) with a size of 80×40; the field stores the
    /// file's path.
    /// </summary>
    private void AddImage()
    {
        var d = new OpenFileDialog { Filter = "Görsel|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm|*.*", Title = "Logo / görsel seç" };
        if (d.ShowDialog() != true)
        {
            return;
        }

        Checkpoint();
        var vm = new DesignFieldViewModel(new DesignField
        {
            Key = "",
            Label = "Görsel",
            Kind = DesignFieldKind.Image,
            ImagePath = d.FileName,
            X = 8,
            Y = 8,
            Width = 80,
            Height = 40,
        });
        AttachFieldDirty(vm);
        Fields.Add(vm);
        SelectedField = vm;
        ActiveTool = DesignerDrawTool.Select;
        MarkDirty();
        Status = "Görsel eklendi";
    }

    /// <summary>
    /// Removes the selected field and selects the first remaining one, or nothing when the canvas
    /// is empty.
    /// </summary>
    private void RemoveField()
    {
        if (SelectedField == null)
        {
            return;
        }

        Checkpoint();
        Fields.Remove(SelectedField);
        SelectedField = Fields.FirstOrDefault();
        IsDirty = true;
        Status = "Alan silindi";
    }

    /// <summary>
    /// Rebuilds the catalog list for the current type and reselects the given path or the current
    /// design. Loading is suppressed while this runs, so the selection change never reloads a file.
    /// </summary>
    private void RefreshDesignCatalog(string? selectPath = null)
    {
        DesignFolderService.EnsureStructure();
        var entries = DesignFolderService.List(SelectedType);
        var prefer = selectPath ?? CurrentDesignPath;
        _suppressCatalogLoad = true;
        try
        {
            CatalogItems.Clear();
            foreach (var (fileName, displayName, path) in entries)
            {
                CatalogItems.Add(new CatalogItem(fileName, displayName, path));
            }

            SelectedCatalogItem = prefer != null
                ? CatalogItems.FirstOrDefault(c => string.Equals(c.FullPath, prefer, StringComparison.OrdinalIgnoreCase))
                : null;
            // When neither path is listed, the first entry is selected, but it is not loaded.
            SelectedCatalogItem ??= CatalogItems.FirstOrDefault();
        }
        finally
        {
            _suppressCatalogLoad = false;
        }
    }

    /// <summary>
    /// Loads the selected catalog design. Nothing happens when it is already the current,
    /// unsaved-free design, and unsaved changes need a confirmation.
    /// </summary>
    private void LoadSelectedDesignCatalog()
    {
        if (SelectedCatalogItem == null)
        {
            return;
        }

        // Paths are compared without regard to case.
        if (string.Equals(SelectedCatalogItem.FullPath, CurrentDesignPath, StringComparison.OrdinalIgnoreCase) && !IsDirty)
        {
            return;
        }

        if (IsDirty && WpfMessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Seçili etiket yüklensin mi?",
                "BridaVex Etiket",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // On refusal, the catalog selection goes back to the current design's entry (or to
            // none) without triggering another load.
            _suppressCatalogLoad = true;
            try
            {
                SelectedCatalogItem = CurrentDesignPath == null
                    ? null
                    : CatalogItems.FirstOrDefault(c => string.Equals(c.FullPath, CurrentDesignPath, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _suppressCatalogLoad = false;
            }

            return;
        }

        LoadFromPath(SelectedCatalogItem.FullPath!);
    }

    /// <summary>
    /// Saves the current design to the shared template catalog and asks for a name first when only
    /// the placeholder or a blank name is set; an empty answer cancels.
    /// </summary>
    private async Task SaveToCatalogAsync()
    {
        try
        {
            var tpl = BuildTemplate();
            tpl.Name = TemplateDisplayName;
            if (string.IsNullOrWhiteSpace(tpl.Name) || tpl.Name == "Yeni etiket")
            {
                var n = Views.TextPromptWindow.Ask(
                    WpfApplication.Current?.MainWindow,
                    "BridaVex Etiket",
                    "Kataloğa kaydedilecek etiket adı:",
                    tpl.Name);
                if (string.IsNullOrWhiteSpace(n))
                {
                    return;
                }

                tpl.Name = n.Trim();
                TemplateDisplayName = tpl.Name;
            }

            await TemplateCatalogStore.SaveAsync(tpl);
            // After the await, the returned id and status are applied on the UI thread; the id is
            // stored so that the next catalog save reuses it.
            await RunOnUiAsync(() =>
            {
                _currentTemplateId = tpl.Id;
                Status = "Kataloğa kaydedildi: " + tpl.Name;
            });
        }
        catch (Exception ex)
        {
            await RunOnUiAsync(() => Status = "Katalog kayıt: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts an unsaved built-in default design for the current type after confirmation, clears
    /// the catalog selection without loading, and resets the history.
    /// </summary>
    private void NewTemplate()
    {
        if (IsDirty && WpfMessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Yeni şablon açılsın mı?",
                "BridaVex Etiket",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var tpl = BridaVex.Shared.Services.TemplateStorageService.CreateDefault(SelectedType);
        tpl.Id = "";
        tpl.Name = "Yeni etiket";
        _loading = true;
        try
        {
            PopulateDataKeys(SelectedType);
            ApplyLoadedTemplate(tpl, null);
            TemplateDisplayName = "Yeni etiket";
            CurrentDesignPath = null;
            IsDirty = true;
            Status = "Yeni etiket — Kaydet ile design/ klasörüne yazın";
            _suppressCatalogLoad = true;
            try
            {
                SelectedCatalogItem = null;
            }
            finally
            {
                _suppressCatalogLoad = false;
            }
        }
        finally
        {
            _loading = false;
        }

        _history.Clear();
        Checkpoint();
    }

    private void DeleteTemplate()
    {
        // The selected catalog entry is preferred over the open design's path, so the file deleted
        // may not be the open one.
        var path = SelectedCatalogItem?.FullPath ?? CurrentDesignPath;
        var title = SelectedCatalogItem?.Title ?? Path.GetFileName(path ?? "") ?? "Etiket";
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Status = "Silinecek dosya yok";
            return;
        }

        if (WpfMessageBox.Show($"'{title}' silinsin mi?\n\n{path}", "BridaVex Etiket",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        if (!DesignFolderService.Delete(path))
        {
            Status = "Dosya silinemedi";
            return;
        }

        // Deleting the open design opens the next design of the same type, or a clean built-in
        // default when the folder is now empty.
        if (string.Equals(CurrentDesignPath, path, StringComparison.OrdinalIgnoreCase))
        {
            CurrentDesignPath = null;
            // A default tuple has a null FullPath, so an empty listing falls through to the built-in
            // default.
            var next = DesignFolderService.List(SelectedType).FirstOrDefault();
            if (next.FullPath != null)
            {
                LoadFromPath(next.FullPath);
            }
            else
            {
                var tpl = BridaVex.Shared.Services.TemplateStorageService.CreateDefault(SelectedType);
                tpl.Id = "";
                tpl.Name = "Yeni etiket";
                _loading = true;
                try
                {
                    PopulateDataKeys(SelectedType);
                    ApplyLoadedTemplate(tpl, null);
                    TemplateDisplayName = "Yeni etiket";
                    IsDirty = false;
                }
                finally
                {
                    _loading = false;
                }

                _history.Clear();
                Checkpoint();
            }
        }

        Status = "Etiket silindi";
        RefreshDesignCatalog();
    }

    /// <summary>
    /// Renames the design through a prompt; a design with a file path is saved at once, while an
    /// unsaved design only becomes dirty under the new name.
    /// </summary>
    private void RenameTemplate()
    {
        if (SelectedCatalogItem == null)
        {
            return;
        }

        var name = Views.TextPromptWindow.Ask(
            WpfApplication.Current?.MainWindow,
            "BridaVex Etiket",
            "Etiket adı:",
            TemplateDisplayName);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        TemplateDisplayName = name.Trim();
        // SaveCurrent keeps the existing file path, so a rename changes the stored name but not
        // the file name.
        if (!string.IsNullOrEmpty(CurrentDesignPath))
        {
            SaveCurrent();
        }
    }

    /// <summary>
    /// Fetches a catalog template of the current type and loads it as an unsaved design without a
    /// file path.
    /// </summary>
    private async Task LoadFromCatalogAsync()
    {
        try
        {
            var list = await TemplateCatalogStore.ListAsync(SelectedType);
            if (list.Count == 0)
            {
                await RunOnUiAsync(() => Status = "Katalogda şablon yok — önce Kataloga kaydet");
                return;
            }

            // The first template is the default; when there are several, one whose name equals the
            // current display name, ignoring case, takes precedence.
            var (id, name, _) = list[0];
            if (list.Count > 1)
            {
                var match = list.FirstOrDefault(x =>
                    string.Equals(x.Name, TemplateDisplayName, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on tuples returns a default tuple with a null Id when nothing
                // matches, which keeps the first entry.
                if (match.Id != null)
                {
                    (id, name, _) = match;
                }
            }

            var tpl = await TemplateCatalogStore.LoadAsync(id!);
            if (tpl == null)
            {
                await RunOnUiAsync(() => Status = "Katalog şablonu bulunamadı");
                return;
            }

            await RunOnUiAsync(() =>
            {
                if (IsDirty && WpfMessageBox.Show(
                        "Kaydedilmemiş değişiklikler var. Katalogdaki etiket yüklensin mi?",
                        "BridaVex Etiket",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The template is forced to the current type, so a catalog entry saved under
                // another type opens with this type's keys.
                tpl.Type = SelectedType;
                PopulateDataKeys(SelectedType);
                ApplyLoadedTemplate(tpl, null);
                TemplateDisplayName = string.IsNullOrWhiteSpace(tpl.Name) ? name : tpl.Name;
                CurrentDesignPath = null;
                IsDirty = true;
                Status = "Katalogdan alındı: " + TemplateDisplayName;
                _history.Clear();
                Checkpoint();
            });
        }
        catch (Exception ex)
        {
            await RunOnUiAsync(() => Status = "Katalog yükleme: " + ex.Message);
        }
    }

    /// <summary>
    /// A fresh model on every read, built by BuildTemplate from the current canvas state.
    /// </summary>
    public DesignTemplate CurrentTemplate => BuildTemplate();

    /// <summary>Yazdırma canlı ürün verisiyle yapıldıysa önizleme de onu kullanır.</summary>
    public IReadOnlyDictionary<string, string> CurrentSampleData
        => _liveSample ?? SampleData.For(SelectedType);

    /// <summary>
    /// The six alignment targets used by Align: the left, centre and right edges horizontally, and
    /// the top, middle and bottom edges vertically.
    /// </summary>
    private enum AlignMode
    {
        Left,
        CenterH,
        Right,
        Top,
        CenterV,
        Bottom,
    }
}
