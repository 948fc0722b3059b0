using System.Windows;
using BridaVex.Shared.Models;
using BridaVex.Shared.Views;

namespace BridaVex.Shared.Services;

public static class EditorDialogService
{
    /// <summary>Opens the party editor; true when it saved (a new party for null).</summary>
    public static Task<bool> ShowPartyEditorAsync(ApiClient api, PartyDto? party)
    {
        var window = new PartyEditorWindow(api, party) { Owner = Application.Current?.MainWindow };
        return Task.FromResult(window.ShowDialog() == true);
    }
}
