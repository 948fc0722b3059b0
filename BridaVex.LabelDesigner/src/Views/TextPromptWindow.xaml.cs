/*
 * A modal single-line text prompt. Ask builds it with owner, title, prompt and initial text, and
 * returns the typed text only when OK set DialogResult true. When the window loads, the box gets
 * focus with its text selected, so typing replaces it.
 */
using System.Windows;

namespace BridaVex.LabelDesigner.Views;

public partial class TextPromptWindow : Window
{
    private TextPromptWindow(string title, string prompt, string? initial)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initial ?? "";
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>The text entered, or null when cancelled.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string? initial)
    {
        var window = new TextPromptWindow(title, prompt, initial) { Owner = owner };
        return window.ShowDialog() == true ? window.InputBox.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
