/*
 * Shows a placeholder panel in either a loading state with a spinning icon or an offline state
 * with a retry button. Loading and Offline return the same instance for chaining. The spin runs
 * only while the view is visible and the icon is the loading kind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Teltalin.Core;
using Material.Icons;

namespace Teltalin.Views;

public partial class StatusView : UserControl
{
    /// <summary>
    /// Rotates the icon 0 to 360 degrees every 1.2 seconds, repeating until removed.
    /// </summary>
    private readonly DoubleAnimation _spin = new(0, 360, TimeSpan.FromSeconds(1.2))
    {
        RepeatBehavior = RepeatBehavior.Forever,
    };

    public StatusView()
    {
        InitializeComponent();

        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                // Passing null removes the animation, so a hidden view stops spinning.
                Spin.BeginAnimation(RotateTransform.AngleProperty, null);
                return;
            }

            if (Icon.Kind is MaterialIconKind.Loading)
                Spin.BeginAnimation(RotateTransform.AngleProperty, _spin);
        };
    }

    public StatusView Loading()
    {
        Icon.Kind = MaterialIconKind.Loading;
        // When hidden, the spin is left to the IsVisibleChanged handler, which starts it once the
        // view appears.
        if (IsVisible) Spin.BeginAnimation(RotateTransform.AngleProperty, _spin);

        Title.Text = "Načítava sa…";
        Message.Text = "Pripájam sa k serveru Teltalin.";
        RetryButton.Visibility = Visibility.Collapsed;
        return this;
    }

    public StatusView Offline()
    {
        Icon.Kind = MaterialIconKind.CloudOffOutline;
        Spin.BeginAnimation(RotateTransform.AngleProperty, null);

        Title.Text = "Bez spojenia";
        Message.Text = "Server Teltalin je nedostupný. Skontrolujte pripojenie na internet - aplikácia to skúša znova automaticky.";
        RetryButton.Visibility = Visibility.Visible;
        return this;
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        RetryButton.IsEnabled = false;
        await AttendanceService.Instance.RefreshAsync();
        RetryButton.IsEnabled = true;
    }
}
