/*
 * Shell that switches among print, designer and settings views inside one content host, creating
 * each view on first use and reusing it afterwards. Navigation buttons get an active style for the
 * current tab. Requests raised by the print view open the other tabs, and a settings save
 * refreshes the print view and the designer's printer profile options.
 */
using System.Windows;
using System.Windows.Controls;
using BridaVex.LabelDesigner.ViewModels;

namespace BridaVex.LabelDesigner.Views;

public partial class LabelShellView : UserControl
{
    private PrintView? _printView;
    private DesignerView? _designerView;
    private SettingsView? _settingsView;
    private NavTab _active = NavTab.Print;

    private enum NavTab { Print, Designer, Settings }

    public LabelShellView() : this(embedded: false) { }

    /// <summary>
    /// When embedded, the brand panel is collapsed; either way the print tab is shown first.
    /// </summary>
    public LabelShellView(bool embedded)
    {
        InitializeComponent();
        BrandPanel.Visibility = embedded ? Visibility.Collapsed : Visibility.Visible;
        ShowPrint();
    }

    private void NavPrint_Click(object sender, RoutedEventArgs e) => ShowPrint();
    private void NavDesigner_Click(object sender, RoutedEventArgs e) => ShowDesigner();
    private void NavSettings_Click(object sender, RoutedEventArgs e) => ShowSettings();

    /// <summary>
    /// FindResource throws if a style key cannot be found, so both nav styles must be defined.
    /// </summary>
    private void SetActiveNav(NavTab tab)
    {
        _active = tab;
        NavPrint.Style = tab == NavTab.Print
            ? (Style)FindResource("NavButtonActive")
            : (Style)FindResource("NavButton");
        NavDesigner.Style = tab == NavTab.Designer
            ? (Style)FindResource("NavButtonActive")
            : (Style)FindResource("NavButton");
        NavSettings.Style = tab == NavTab.Settings
            ? (Style)FindResource("NavButtonActive")
            : (Style)FindResource("NavButton");
    }


    private void ShowPrint()
    {
        _printView ??= new PrintView();
        // ShowPrint runs on every visit, so each handler is removed before being added to keep
        // exactly one subscription.
        _printView.OpenSettingsRequested -= PrintView_OpenSettingsRequested;
        _printView.OpenSettingsRequested += PrintView_OpenSettingsRequested;
        _printView.OpenDesignerRequested -= PrintView_OpenDesignerRequested;
        _printView.OpenDesignerRequested += PrintView_OpenDesignerRequested;
        MainContent.Content = _printView;
        SetActiveNav(NavTab.Print);
        // Refresh starts on each visit to the tab and is not awaited.
        _printView.RefreshAllAsync();
    }

    private void ShowDesigner()
    {
        try
        {
            // If construction throws, the field stays null and the next visit tries again.
            _designerView ??= new DesignerView();
            MainContent.Content = _designerView;
            SetActiveNav(NavTab.Designer);
        }
        catch (Exception ex)
        {
            // Uses the inner exception's message when there is one, since it usually holds the
            // underlying cause of a wrapped construction error.
            var msg = ex.InnerException?.Message ?? ex.Message;
            MessageBox.Show("Tasarım ekranı açılamadı:\n" + msg,
                "BridaVex Etiket", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowSettings()
    {
        if (_settingsView == null)
        {
            _settingsView = new SettingsView();
            // Subscribed only when the view is created, so repeat visits add no handlers.
            _settingsView.SettingsSaved += SettingsView_SettingsSaved;
        }
        MainContent.Content = _settingsView;
        SetActiveNav(NavTab.Settings);
    }

    private void PrintView_OpenSettingsRequested(object? sender, EventArgs e) => ShowSettings();
    private void PrintView_OpenDesignerRequested(object? sender, EventArgs e) => ShowDesigner();

    private void SettingsView_SettingsSaved(object? sender, EventArgs e)
    {
        _printView?.RefreshAllAsync();
        // The designer's options are refreshed only if that view has been created and has its view
        // model.
        if (_designerView?.DataContext is DesignerViewModel vm)
            vm.RefreshPrinterProfileOptions();
    }
}
