/*
 * Passes the typed licence code to the licence service. On failure the window shows the service's
 * error, or a fallback text, localised and stays open. On success a message box confirms the
 * activation and the dialog closes.
 */
using System.Windows;
using ZugferdApp.App.Services;

namespace ZugferdApp.App.Views;

/// <summary>Takes a licence code and hands it to <see cref="LicenseService.Activate"/>.</summary>
public partial class LicenseActivationWindow : Window
{
    private readonly AppServices _services;

    public LicenseActivationWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var result = _services.License.Activate(CodeTextBox.Text);
        if (!result.Success)
        {
            ResultText.Text = _services.Localization.Text(result.Error ?? "The licence code is invalid or has been changed.");
            return;
        }

        MessageBox.Show(this, _services.Localization.Text("The licence was activated successfully."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes a window opened with ShowDialog and hands true back to the
        // caller.
        DialogResult = true;
    }
}
