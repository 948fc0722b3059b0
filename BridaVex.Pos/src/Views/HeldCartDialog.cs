/*
 * Builds the modal held-cart dialog in code. It has a hold button, a hint and a list of held
 * snapshots, and BuildDialog frames them with cancel and restore buttons. Prompt returns a result
 * with Hold set, a result with Restore set to the selected snapshot, or null when the dialog is
 * cancelled or closed. Styles and the background come from application resources, and missing ones
 * leave WPF defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaVex.Shared.Services;

namespace BridaVex.Pos.Views;

/// <summary>Bekleyen sepeti getir: yeni sepeti beklet + bekleyenler listesi.</summary>
public sealed class HeldCartDialogResult
{
    /// <summary>
    /// Prompt sets only one of these: either Hold is true or Restore holds the chosen snapshot.
    /// </summary>
    public bool Hold { get; init; }
    public HeldCartSnapshot? Restore { get; init; }
}

public static class HeldCartDialog
{
    /// <summary>
    /// held is enumerated and counted, so it must not be null. An empty list disables Geri al and
    /// shows the empty hint.
    /// </summary>
    public static HeldCartDialogResult? Prompt(
        Window owner,
        bool canHold,
        IReadOnlyList<HeldCartSnapshot> held)
    {
        var holdBtn = MakeButton("Bu sepeti beklet", primary: true);
        holdBtn.IsEnabled = canHold;
        holdBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        holdBtn.MinHeight = 40;
        holdBtn.Margin = new Thickness(0, 0, 0, 12);

        var list = new ListBox
        {
            FontSize = 15,
            MinHeight = 200,
            BorderThickness = new Thickness(1)
        };
        foreach (var s in held)
        {
            // Example: two lines with quantities 2 and 3 give a label ending "2 satır · 5 adet".
            var qty = s.Lines.Sum(l => l.Quantity);
            var label = $"{s.Name} · {s.SavedAt:dd.MM HH:mm} · {s.Lines.Count} satır · {qty:N0} adet";
            // Tag carries the snapshot so that Accept can read it back from the selected item.
            list.Items.Add(new ListBoxItem
            {
                Content = label,
                Tag = s,
                Padding = new Thickness(10, 8, 10, 8)
            });
        }

        if (list.Items.Count > 0)
        {
            // Preselecting the first entry lets Geri al or Enter restore it without a click.
            list.SelectedIndex = 0;
        }

        var hint = new TextBlock
        {
            Text = held.Count == 0
                ? "Bekleyen sepet yok."
                : "Listeden bir sepet seçip Geri al’a basın.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Opacity = 0.8
        };

        var body = new DockPanel();
        DockPanel.SetDock(holdBtn, Dock.Top);
        DockPanel.SetDock(hint, Dock.Top);
        body.Children.Add(holdBtn);
        body.Children.Add(hint);
        // Added last, so with the DockPanel's default last-child fill the list takes the remaining
        // height.
        body.Children.Add(list);

        var restoreBtn = MakeButton("Geri al", primary: true, isDefault: true);
        restoreBtn.IsEnabled = held.Count > 0;
        var cancelBtn = MakeButton("İptal", primary: false, isCancel: true);

        // Captured by the closures below. It stays null when the dialog is closed by İptal, Escape
        // or the title bar.
        HeldCartDialogResult? result = null;

        var win = BuildDialog(owner, "Bekleyen sepetler", 500, body, restoreBtn, cancelBtn, minHeight: 400);

        // Without a selected item this does nothing and the dialog stays open. Setting
        // DialogResult closes the modal window.
        void Accept()
        {
            if (list.SelectedItem is ListBoxItem { Tag: HeldCartSnapshot snap })
            {
                result = new HeldCartDialogResult { Restore = snap };
                win.DialogResult = true;
            }
        }

        holdBtn.Click += (_, _) =>
        {
            // Checked again even though the button is disabled when canHold is false.
            if (!canHold)
            {
                return;
            }

            result = new HeldCartDialogResult { Hold = true };
            win.DialogResult = true;
        };
        restoreBtn.Click += (_, _) => Accept();
        // A double-click anywhere in the list restores whatever item is currently selected.
        list.MouseDoubleClick += (_, _) => Accept();

        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// The footer is docked at the bottom and the content fills the rest. The window width is
    /// fixed, and the height follows the content but never goes below minHeight.
    /// </summary>
    private static Window BuildDialog(
        Window owner,
        string title,
        double width,
        UIElement bodyContent,
        Button ok,
        Button cancel,
        double minHeight)
    {
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Cancel is added first, so the OK button ends up rightmost.
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        var footer = new Border
        {
            Padding = new Thickness(16, 12, 16, 16),
            Child = buttons
        };
        TryApplyStyle(footer, "DialogFooter");

        var content = new Border
        {
            Padding = new Thickness(20, 20, 20, 12),
            Child = bodyContent
        };

        var dock = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(content);

        var win = new Window
        {
            Title = title,
            Content = dock,
            Width = width,
            MinWidth = Math.Min(width, 360),
            MinHeight = minHeight,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = owner
        };

        try
        {
            // If the brush is missing or the lookup fails, the window keeps its default
            // background.
            if (Application.Current?.TryFindResource("BrushSurface") is Brush b)
            {
                win.Background = b;
            }
        }
        catch
        {
            /* optional */
        }

        return win;
    }

    private static Button MakeButton(string content, bool primary, bool isDefault = false, bool isCancel = false)
    {
        var btn = new Button
        {
            Content = content,
            MinWidth = primary ? 110 : 100,
            Margin = primary ? new Thickness(0) : new Thickness(0, 0, 8, 0),
            IsDefault = isDefault,
            IsCancel = isCancel
        };
        TryApplyStyle(btn, primary ? "PrimaryButton" : "GhostButton");
        return btn;
    }

    /// <summary>
    /// Leaves the element's style unchanged when the key is missing or is not a Style. Exceptions
    /// are swallowed.
    /// </summary>
    private static void TryApplyStyle(FrameworkElement el, object key)
    {
        try
        {
            if (Application.Current?.TryFindResource(key) is Style s)
            {
                el.Style = s;
            }
        }
        catch
        {
            /* optional */
        }
    }
}
