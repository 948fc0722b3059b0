using System.Windows;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.Views;

/// <summary>Creates a party, or updates the one given, through the API.</summary>
public partial class PartyEditorWindow : Window
{
    private readonly ApiClient _api;
    private readonly PartyDto? _party;

    public PartyEditorWindow(ApiClient api, PartyDto? party)
    {
        InitializeComponent();
        _api = api;
        _party = party;
        if (party == null)
            return;
        Title = "Cari kartı · " + party.Title;
        CodeBox.Text = party.Code;
        TitleBox.Text = party.Title;
        TaxNumberBox.Text = party.TaxNumber;
        PhoneBox.Text = party.Phone;
        EmailBox.Text = party.Email;
        AddressBox.Text = party.Address;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            StatusText.Text = "Ünvan gerekli.";
            return;
        }

        var dto = new PartyDto
        {
            Code = CodeBox.Text.Trim(),
            Title = TitleBox.Text.Trim(),
            TaxNumber = TaxNumberBox.Text.Trim(),
            Phone = PhoneBox.Text.Trim(),
            Email = EmailBox.Text.Trim(),
            Address = AddressBox.Text.Trim()
        };
        SaveButton.IsEnabled = false;
        try
        {
            if (_party == null)
                await _api.CreatePartyAsync(dto);
            else
                await _api.UpdatePartyAsync(_party.Id, dto);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            SaveButton.IsEnabled = true;
        }
    }
}
