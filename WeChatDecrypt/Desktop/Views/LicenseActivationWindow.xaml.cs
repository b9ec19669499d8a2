/*
 * Shows the machine hash for copying and collects an activation code, which the caller reads from
 * EnteredCode after ShowDialog returns true.
 */
using System.Windows;

namespace WeChatDecrypt.Desktop.Views;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow(string machineHash)
    {
        InitializeComponent();
        HashTextBox.Text = machineHash;
    }

    public string EnteredCode { get; private set; } = string.Empty;

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(HashTextBox.Text);
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        // A null Text becomes empty, so EnteredCode is never null and carries no surrounding
        // whitespace.
        EnteredCode = CodeTextBox.Text?.Trim() ?? string.Empty;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
