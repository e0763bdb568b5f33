/*
 * Shows a modal single-field text dialog with optional initial text and returns the trimmed text
 * when its button is pressed, or null when the window is closed otherwise. In read-only mode it
 * presents text for copying, with a "Done" button and the whole text selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxleTro.App;

internal static class TextEntryWindow
{
    public static string? Request(Window owner, string title, string label, string initial = "", bool readOnly = false)
    {
        var window = new Window { Owner = owner, Title = title, Width = 550, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(20) };
        var box = new TextBox { Text = initial, MaxLength = 4095, Padding = new Thickness(6), IsReadOnly = readOnly, TextWrapping = TextWrapping.Wrap, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var action = new Button { Content = readOnly ? "Done" : "Continue", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left };
        // No validation, so an empty entry still returns an empty string rather than null.
        action.Click += (_, _) => window.DialogResult = true;
        panel.Children.Add(new Label { Content = label, Target = box });
        panel.Children.Add(box);
        panel.Children.Add(action);
        window.Content = panel;
        // Selecting everything in read-only mode readies the shown text for copying.
        window.Loaded += (_, _) => { box.Focus(); if (readOnly) box.SelectAll(); };
        // Read-only dialogs also return the trimmed text when "Done" is pressed.
        return window.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
