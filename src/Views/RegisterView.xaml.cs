using Teltalin.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Teltalin.Views;

/// <summary>Registration code entry — shown until the device is linked to an employee.</summary>
public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
        DeviceTitle.Text = AttendanceService.Instance.DeviceTitle;
        Loaded += (_, _) => Code.Focus();
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits the same way as the button, so the same guards apply: not while the button
        // is disabled by a request in flight.
        if (e.Key == Key.Enter && RegisterButton.IsEnabled) OnRegister(sender, e);
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        var code = Code.Text.Trim();
        if (code.Length == 0)
        {
            ShowError("Zadajte registračný kód.");
            return;
        }

        // The button is disabled during the request to stop a second registration being sent with
        // the same code.
        RegisterButton.IsEnabled = false;
        Error.Visibility = Visibility.Collapsed;
        try
        {
            var (ok, message) = await AttendanceService.Instance.RegisterAsync(code);
            // The code is cleared on success only; on failure it is kept so it can be corrected.
            if (ok) Code.Clear();
            else ShowError(message ?? "Registrácia zlyhala.");
        }
        finally
        {
            // The button is re-enabled in finally, so it comes back even if RegisterAsync throws.
            RegisterButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
    }
}
