using System.Windows;
using System.Windows.Controls;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Pos.Views;

/// <summary>Picks the earlier sale that a return is loaded from.</summary>
public static class ReturnReceiptWindow
{
    /// <summary>Lists the latest sales (no returns, no cancelled ones); the picked one, or null.</summary>
    public static DocumentDto? Pick(Window? owner, ApiClient api)
    {
        var status = new TextBlock { Text = "Satışlar yükleniyor…", Margin = new Thickness(0, 0, 0, 6) };
        var list = new ListBox { Height = 360, FontSize = 14 };
        var body = new DockPanel();
        DockPanel.SetDock(status, Dock.Top);
        body.Children.Add(status);
        body.Children.Add(list);
        var win = PickListDialog.Build(owner, "Satıştan iade — fiş seçin", body);
        win.Width = 600;
        // Sales load in Loaded, so the dialog is already visible with its loading text. On an
        // error the list stays empty and the message is shown instead.
        win.Loaded += async (_, _) =>
        {
            try
            {
                // The 100 latest SALES documents are fetched and then filtered on the client, so
                // fewer than 100 may be listed.
                var sales = (await api.GetDocumentsAsync("SALES", 100)).Where(d => !d.IsReturn && d.WorkflowStatus != "CANCELLED").ToList();
                list.ItemsSource = sales.Select(d => new ListBoxItem
                {
                    Content = $"{d.DocumentNumber} · {d.CreatedAt:dd.MM.yyyy HH:mm} · {d.GrandTotal:N2} · {d.Party?.Title ?? "Perakende"}",
                    Tag = d
                }).ToList();
                status.Text = sales.Count == 0 ? "Satış yok" : "İade edilecek satışı seçin";
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
        // A double-click with nothing selected sets DialogResult to false. That still closes the
        // dialog, and Pick returns null.
        list.MouseDoubleClick += (_, _) => win.DialogResult = list.SelectedItem != null;
        // Each list item carries its DocumentDto in Tag, and that Tag is what the caller gets
        // back.
        return win.ShowDialog() == true ? (list.SelectedItem as ListBoxItem)?.Tag as DocumentDto : null;
    }
}
