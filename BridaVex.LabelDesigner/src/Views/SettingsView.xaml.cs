/*
 * Edits the application settings: company details and a list of printer profiles, one of which is
 * the default. Values are loaded from AppSettingsStore each time the control loads and written
 * back on save. Profiles are held as mutable PrinterListItem rows in an observable collection that
 * backs the list. Selecting a row copies its values into the detail fields, and
 * PrinterDetail_Changed copies edits back into the selected row. Saving rebuilds profiles from the
 * rows, repairs the default id, keeps stored values this view does not edit, and raises
 * SettingsSaved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaVex.LabelDesigner.Services;

namespace BridaVex.LabelDesigner.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// True while LoadDetail or ClearDetail fill the fields, so change handlers firing during that
    /// fill do not write half-loaded values into the selected row.
    /// </summary>
    private bool _loadingDetail;
    private readonly System.Collections.ObjectModel.ObservableCollection<PrinterListItem> _printerItems = new();
    /// <summary>
    /// The default is tracked by id, apart from the rows, and compared case-insensitively.
    /// RemovePrinter_Click and ReadFields reset it to the first profile when it no longer matches
    /// any row.
    /// </summary>
    private string _defaultPrinterId = "";

    /// <summary>
    /// Raised only after AppSettingsStore.Save has returned in Save_Click.
    /// </summary>
    public event EventHandler? SettingsSaved;

    public SettingsView()
    {
        InitializeComponent();
        PrinterList.ItemsSource = _printerItems;
        // Runs on every Loaded event, so reattaching the control reloads from the store and drops
        // unsaved edits.
        Loaded += (_, _) => LoadFields();
    }

    private void LoadFields()
    {
        var s = AppSettingsStore.Load();
        PrintOptionsResolver.EnsureMigrated(s);

        ApiConfig.Reload();
        ApiUrlHint.Text = $"API: {ApiConfig.BaseUrl}";

        CompanyNameBox.Text = s.CompanyName ?? "";
        OperatorAddressBox.Text = s.OperatorAddress ?? "";
        BusinessRegNoBox.Text = s.BusinessRegNo ?? "";

        _defaultPrinterId = s.DefaultPrinterId ?? "";
        // Fills the device list with only the blank entry selected, before any profile is shown.
        PopulateDevices(null);

        _printerItems.Clear();
        foreach (var p in s.Printers)
            _printerItems.Add(PrinterListItem.From(p, _defaultPrinterId));

        // Prefers the default profile and falls back to the first row. Setting SelectedItem fires
        // PrinterList_SelectionChanged, which fills the detail fields.
        if (_printerItems.Count > 0)
            PrinterList.SelectedItem = _printerItems.FirstOrDefault(i => i.Id == _defaultPrinterId) ?? _printerItems[0];
        else
            ClearDetail();

        RefreshDefaultHints();
        SetStatus($"API: {ApiConfig.BaseUrl} · {_printerItems.Count} yazıcı profili", isNeutral: true);
    }

    private void PopulateDevices(string? selected)
    {
        DeviceCombo.Items.Clear();
        // The leading empty entry stands for no device and is the one picked at index 0 when
        // nothing is passed in.
        DeviceCombo.Items.Add(string.Empty);
        // If enumeration throws, the list keeps the blank entry plus any queues added before the
        // failure.
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            foreach (System.Printing.PrintQueue q in server.GetPrintQueues())
                DeviceCombo.Items.Add(q.FullName);
        }
        catch { /* ignore */ }

        if (!string.IsNullOrWhiteSpace(selected))
        {
            // A device stored in a profile but not currently listed is appended, so its name still
            // shows and is kept on save.
            if (!DeviceCombo.Items.Contains(selected))
                DeviceCombo.Items.Add(selected);
            DeviceCombo.Text = selected;
        }
        else
            DeviceCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Passes the current text so the user's choice survives re-enumeration.
    /// </summary>
    private void RefreshDevices_Click(object sender, RoutedEventArgs e) =>
        PopulateDevices(DeviceCombo.Text);

    private void PrinterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PrinterList.SelectedItem is not PrinterListItem item)
        {
            ClearDetail();
            return;
        }
        LoadDetail(item);
    }

    private void LoadDetail(PrinterListItem item)
    {
        _loadingDetail = true;
        try
        {
            ProfileNameBox.Text = item.Name;
            PopulateDevices(item.DeviceName);
            SelectOutputMode(item.OutputMode);
            // Stored values of zero or less are shown as 203 and 9100.
            PrintDpiBox.Text = item.PrintDpi > 0 ? item.PrintDpi.ToString() : "203";
            RawHostBox.Text = item.RawHost;
            RawPortBox.Text = item.RawPort > 0 ? item.RawPort.ToString() : "9100";
            PrinterDetailPanel.IsEnabled = true;
            RefreshDefaultHints();
        }
        finally
        {
            _loadingDetail = false;
        }
    }

    private void ClearDetail()
    {
        _loadingDetail = true;
        try
        {
            ProfileNameBox.Text = "";
            DeviceCombo.Text = "";
            PrintDpiBox.Text = "203";
            RawHostBox.Text = "";
            RawPortBox.Text = "9100";
            SelectOutputMode("png");
            PrinterDetailPanel.IsEnabled = false;
            DefaultHintText.Text = "";
        }
        finally
        {
            _loadingDetail = false;
        }
    }

    private void SelectOutputMode(string mode)
    {
        // Blank modes become png. A mode with no matching Tag selects the first entry at the end
        // of this method.
        mode = string.IsNullOrWhiteSpace(mode) ? "png" : mode.Trim().ToLowerInvariant();
        foreach (var entry in OutputModeCombo.Items)
        {
            if (entry is ComboBoxItem ci && string.Equals(ci.Tag as string, mode, StringComparison.OrdinalIgnoreCase))
            {
                OutputModeCombo.SelectedItem = ci;
                return;
            }
        }
        OutputModeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Copies every detail field into the selected row. DPI is accepted only from 72 to 600: "300"
    /// gives 300, while "1200" or "abc" gives 203. Any positive port is kept, otherwise 9100. The
    /// text boxes keep what was typed; only the row gets the fallback.
    /// </summary>
    private void PrinterDetail_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingDetail)
            return;
        if (PrinterList.SelectedItem is not PrinterListItem item)
            return;

        item.Name = ProfileNameBox.Text?.Trim() ?? "";
        item.DeviceName = DeviceCombo.Text?.Trim() ?? "";
        item.OutputMode =
            (OutputModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "png";
        item.PrintDpi = int.TryParse(PrintDpiBox.Text, out var dpi) && dpi is >= 72 and <= 600 ? dpi : 203;
        item.RawHost = RawHostBox.Text?.Trim() ?? "";
        item.RawPort = int.TryParse(RawPortBox.Text, out var port) && port > 0 ? port : 9100;
        item.RefreshDisplay(_defaultPrinterId);
        // PrinterListItem raises no change notifications, so the list is refreshed by hand to
        // redraw the changed label.
        PrinterList.Items.Refresh();
    }

    private void AddPrinter_Click(object sender, RoutedEventArgs e)
    {
        // The name number is count plus one, so it can repeat. With three rows, removing the first
        // and adding a new one gives a second name ending in 3.
        var n = _printerItems.Count + 1;
        var item = new PrinterListItem
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Name = $"Yazıcı {n}",
            DeviceName = "",
            OutputMode = "png",
            PrintDpi = 203,
            RawPort = 9100
        };
        // The first profile added to an empty list becomes the default.
        if (_printerItems.Count == 0)
            _defaultPrinterId = item.Id;
        item.RefreshDisplay(_defaultPrinterId);
        _printerItems.Add(item);
        PrinterList.SelectedItem = item;
        RefreshDefaultHints();
    }

    private void RemovePrinter_Click(object sender, RoutedEventArgs e)
    {
        if (PrinterList.SelectedItem is not PrinterListItem item)
            return;
        // At least one profile must remain, so removing the last one is refused with a message.
        if (_printerItems.Count <= 1)
        {
            MessageBox.Show(
                "En az bir yazıcı profili gerekli.",
                "Ayarlar",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var idx = _printerItems.IndexOf(item);
        _printerItems.Remove(item);
        // If the removed row was the default, the new first row takes over.
        if (string.Equals(_defaultPrinterId, item.Id, StringComparison.OrdinalIgnoreCase))
            _defaultPrinterId = _printerItems[0].Id;

        foreach (var p in _printerItems)
            p.RefreshDisplay(_defaultPrinterId);
        PrinterList.Items.Refresh();

        // Selects the row that moved into the removed slot, or the new last row. Removing index 2
        // of 3 leaves two rows, and Math.Clamp(2, 0, 1) selects index 1.
        PrinterList.SelectedItem = _printerItems[Math.Clamp(idx, 0, _printerItems.Count - 1)];
        RefreshDefaultHints();
    }

    private void SetDefaultPrinter_Click(object sender, RoutedEventArgs e)
    {
        if (PrinterList.SelectedItem is not PrinterListItem item)
            return;
        _defaultPrinterId = item.Id;
        foreach (var p in _printerItems)
            p.RefreshDisplay(_defaultPrinterId);
        PrinterList.Items.Refresh();
        RefreshDefaultHints();
    }

    private void RefreshDefaultHints()
    {
        if (PrinterList.SelectedItem is PrinterListItem item &&
            string.Equals(item.Id, _defaultPrinterId, StringComparison.OrdinalIgnoreCase))
        {
            DefaultHintText.Text = "Bu profil varsayılan yazıcıdır (şablonda seçim yoksa kullanılır).";
        }
        else
        {
            DefaultHintText.Text = "Şablona atanmamış yazdırmalar varsayılan profili kullanır.";
        }
    }

    private AppSettings ReadFields()
    {
        // Reuses the change handler to flush the current field values into the selected row, so
        // the latest edits are part of what is saved.
        PrinterDetail_Changed(this, new RoutedEventArgs());

        // Read only to carry over LastTemplateId and ApiBaseUrl, which this view does not edit.
        var existing = AppSettingsStore.Load();
        var profiles = _printerItems.Select(i => i.ToProfile()).ToList();
        // Reachable when the store held no printers and none were added. A profile with id
        // "default" is supplied and made the default.
        if (profiles.Count == 0)
        {
            profiles.Add(new PrinterProfile
            {
                Id = "default",
                Name = "Varsayılan yazıcı",
                OutputMode = "png",
                PrintDpi = 203
            });
            _defaultPrinterId = profiles[0].Id;
        }

        // A blank default id, or one matching no profile, falls back to the first profile.
        if (string.IsNullOrWhiteSpace(_defaultPrinterId) ||
            !profiles.Any(p => string.Equals(p.Id, _defaultPrinterId, StringComparison.OrdinalIgnoreCase)))
        {
            _defaultPrinterId = profiles[0].Id;
        }

        return new AppSettings
        {
            LastTemplateId = existing.LastTemplateId,
            ApiBaseUrl = existing.ApiBaseUrl,
            Printers = profiles,
            DefaultPrinterId = _defaultPrinterId,
            CompanyName = CompanyNameBox.Text?.Trim() ?? "",
            OperatorAddress = OperatorAddressBox.Text?.Trim() ?? "",
            BusinessRegNo = BusinessRegNoBox.Text?.Trim() ?? "",
        };
    }

    /// <summary>
    /// Reloads ApiConfig before pinging, so the test uses the current stored configuration.
    /// </summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        ApiConfig.Reload();
        SetStatus("Test ediliyor…", isNeutral: true);
        var (ok, msg) = await ProductService.PingAsync();
        SetStatus(ok ? "Bağlantı başarılı: " + msg : "Bağlantı hatası: " + msg, ok);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var s = ReadFields();
        AppSettingsStore.Save(s);
        SetStatus($"Ayarlar kaydedildi ({_printerItems.Count} yazıcı profili).", true);
        SettingsSaved?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Three styles are applied. isNeutral, or a null success, takes the neutral style even when
    /// success is set. Otherwise success picks one of two styles. FindResource throws if a named
    /// brush is not found.
    /// </summary>
    private void SetStatus(string message, bool? success = null, bool isNeutral = false)
    {
        StatusText.Text = message;
        if (isNeutral || success == null)
        {
            StatusBanner.Background = new SolidColorBrush(Color.FromRgb(0xF9, 0xFA, 0xFB));
            StatusBanner.BorderBrush = (Brush)FindResource("BrushEtiketLine");
            StatusText.Foreground = (Brush)FindResource("BrushEtiketMuted");
        }
        else if (success.Value)
        {
            StatusBanner.Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xFD, 0xF5));
            StatusBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(0x6E, 0xE7, 0xB7));
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69));
        }
        else
        {
            StatusBanner.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));
            StatusBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFC, 0xA5, 0xA5));
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
        }
    }

    /// <summary>
    /// Editable copy of one PrinterProfile. DisplayLabel holds the name plus a star for the default
    /// and stays stale until RefreshDisplay is called after Name or the default changes.
    /// </summary>
    private sealed class PrinterListItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string OutputMode { get; set; } = "png";
        public int PrintDpi { get; set; } = 203;
        public string RawHost { get; set; } = "";
        public int RawPort { get; set; } = 9100;
        public string DisplayLabel { get; set; } = "";

        public static PrinterListItem From(PrinterProfile p, string defaultId)
        {
            var item = new PrinterListItem
            {
                Id = p.Id,
                Name = p.Name,
                DeviceName = p.DeviceName,
                OutputMode = p.OutputMode,
                PrintDpi = p.PrintDpi,
                RawHost = p.RawHost,
                RawPort = p.RawPort,
            };
            item.RefreshDisplay(defaultId);
            return item;
        }

        public void RefreshDisplay(string defaultId)
        {
            // A row with a blank Name that is also the default gets the label "Adsız ★".
            var star = string.Equals(Id, defaultId, StringComparison.OrdinalIgnoreCase) ? " ★" : "";
            DisplayLabel = (string.IsNullOrWhiteSpace(Name) ? "Adsız" : Name) + star;
        }

        /// <summary>
        /// Applies the same fallbacks again, so blank names and modes, non-positive DPI or port,
        /// and null strings are replaced before a profile is saved.
        /// </summary>
        public PrinterProfile ToProfile() => new()
        {
            Id = Id,
            Name = string.IsNullOrWhiteSpace(Name) ? "Yazıcı" : Name,
            DeviceName = DeviceName ?? "",
            OutputMode = string.IsNullOrWhiteSpace(OutputMode) ? "png" : OutputMode,
            PrintDpi = PrintDpi > 0 ? PrintDpi : 203,
            RawHost = RawHost ?? "",
            RawPort = RawPort > 0 ? RawPort : 9100,
        };
    }
}
