/*
 * A dialog that offers two compliance profiles and fills in a default label size for the chosen
 * one. On OK it checks both sizes in millimetres before closing with DialogResult true. The caller
 * should read SelectedProfile, WidthMm and HeightMm only after a true result; otherwise they keep
 * their default values.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BridaVex.LabelDesigner.ViewModels;
using BridaVex.Shared.Compliance;
using BridaVex.Shared.Models;

namespace BridaVex.LabelDesigner.Views;

/// <summary>Asks for a compliance profile and a label size; the designer builds the template.</summary>
public partial class ComplianceWizardWindow : Window
{
    public ComplianceWizardWindow(DesignTemplateType current)
    {
        InitializeComponent();
        ProfileCombo.ItemsSource = new[] { ComplianceProfile.TradePrice, ComplianceProfile.AgriculturalFood }
            .Select(p => new LabeledOption<ComplianceProfile>(p, ComplianceRuleSet.DisplayName(p))).ToList();
        // Indices follow the array above: a Product template starts on AgriculturalFood (1), and
        // every other type starts on TradePrice (0).
        ProfileCombo.SelectedIndex = current == DesignTemplateType.Product ? 1 : 0;
    }

    public ComplianceProfile SelectedProfile { get; private set; }
    public double WidthMm { get; private set; }
    public double HeightMm { get; private set; }

    /// <summary>A food label needs room for ingredients and allergens, so it starts larger.</summary>
    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the moment when nothing is selected.
        if (ProfileCombo.SelectedItem is not LabeledOption<ComplianceProfile> option)
            return;
        var food = option.Value == ComplianceProfile.AgriculturalFood;
        WidthBox.Text = food ? "80" : "70";
        HeightBox.Text = food ? "60" : "40";
        SourceNoteText.Text = ComplianceRuleSet.SourceNote(option.Value);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // If the profile or either size is invalid, the dialog stays open with a warning and no
        // property is set.
        if (ProfileCombo.SelectedItem is not LabeledOption<ComplianceProfile> option
            || !TryMm(WidthBox.Text, out var width) || !TryMm(HeightBox.Text, out var height))
        {
            MessageBox.Show("Profil seçin ve geçerli bir boyut girin.", "BridaVex Etiket", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectedProfile = option.Value;
        WidthMm = width;
        HeightMm = height;
        DialogResult = true;
    }

    /// <summary>
    /// A comma counts as the decimal point: "12,5" reads as 12.5. Values must be above 0 and at
    /// most 500, so "0" or "600" fail.
    /// </summary>
    private static bool TryMm(string text, out double mm) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm is > 0 and <= 500;
}
