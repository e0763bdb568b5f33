/*
 * Shows a modal dialog asking for a backup passphrase and returns it only once it is between 12
 * and 128 characters; cancelling or closing the window gives null.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxleTro.App;

internal static class PassphraseWindow
{
    public static string? Request(Window owner, string title)
    {
        var window = new Window { Owner = owner, Title = title, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(20) };
        // MaxLength keeps typed input within 128, so in practice only the lower bound can fail.
        var box = new PasswordBox { MaxLength = 128, Padding = new Thickness(6) };
        var label = new Label { Content = "Backup passphrase", Target = box };
        var message = new TextBlock { Text = "Use 12 to 128 characters." };
        var action = new Button { Content = "Continue", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left };
        action.Click += (_, _) =>
        {
            // A short entry leaves the dialog open and replaces the hint with an error text.
            if (box.Password.Length is >= 12 and <= 128) window.DialogResult = true;
            else message.Text = "Enter a passphrase with at least 12 characters.";
        };
        panel.Children.Add(label);
        panel.Children.Add(box);
        panel.Children.Add(message);
        panel.Children.Add(action);
        window.Content = panel;
        window.Loaded += (_, _) => box.Focus();
        // The password is returned exactly as typed, without trimming.
        return window.ShowDialog() == true ? box.Password : null;
    }
}
