using Teltalin.Core;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Teltalin.Views;

/// <summary>Implemented by every page so it can load data each time it is shown.</summary>
public interface IPage
{
    void OnShown();
}

/// <summary>The kiosk window — thin navigation chrome with a sidebar, and a content area.</summary>
/// <remarks>
/// The window hides to the tray rather than closing, so the check-in icon is always reachable.
/// Pages build lazily on first navigation and stay alive across switches.
/// </remarks>
public partial class MainWindow : Window
{
    private readonly AttendanceService _service = AttendanceService.Instance;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    private HomeView? _home;
    private AttendanceView? _attendance;
    private AbsencesView? _absences;
    private SettingsView? _settings;
    private RegisterView? _register;
    private StatusView? _status;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _service;
        RestoreWindowBounds();

        _service.PropertyChanged += OnServiceChanged;
        // Polling every 30 seconds refreshes the indicator even when no property changes.
        _clock.Tick += (_, _) => UpdateConnection();
        _clock.Start();

        // This handler is never detached; it lives as long as the singleton service, which is fine
        // while the window itself is never closed.
        UpdateService.Instance.PropertyChanged += (_, _) =>
        {
            var update = UpdateService.Instance;
            UpdateBanner.Visibility = update.State == UpdateState.Ready ? Visibility.Visible : Visibility.Collapsed;
            UpdateBanner.Content = $"Aktualizovať na {update.AvailableText}";
        };

        UpdateOverlay();
        UpdateConnection();
        // This call is explicit because the XAML Checked event on NavHome fired before Page
        // existed and returned early.
        OnNavigate(NavHome, new RoutedEventArgs());   // open on the home page
    }

    private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AttendanceService.State):
                UpdateOverlay();
                UpdateConnection();
                break;
            case nameof(AttendanceService.LastSync):
                UpdateConnection();
                break;
            case nameof(AttendanceService.Employee):
                Initials.Text = InitialsOf(_service.Employee?.FullName);
                UpdateOverlay();
                break;
        }
    }

    // Navigation

    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent is still building the XAML, because NavHome
        // starts checked, and at that point Page is not yet assigned.
        if (Page is null) return;

        // Each page is built once and reused, so a page keeps its state when the user switches
        // away and back.
        Page.Content = sender == NavAttendance
            ? _attendance ??= new AttendanceView()
            : sender == NavAbsences
                ? _absences ??= new AbsencesView()
                : sender == NavSettings
                    ? _settings ??= new SettingsView()
                    : _home ??= new HomeView();
        (Page.Content as IPage)?.OnShown();
        UpdateOverlay();
    }

    public void NavigateToSettings() => NavSettings.IsChecked = true;

    private void OnUpdateBanner(object sender, RoutedEventArgs e) => NavigateToSettings();

    /// <summary>The register/status form shows only while it's blocking — Settings is never covered.</summary>
    private void UpdateOverlay()
    {
        // Overlay is null when this runs from a Checked event during InitializeComponent.
        if (Overlay is null) return;

        UserControl? blocking = null;
        // Settings stays reachable in every state, so the device can be reconfigured while
        // unregistered or offline.
        if (NavSettings.IsChecked != true)   // null (nothing checked yet) keeps going
        {
            blocking = _service.State switch
            {
                AppState.NotRegistered => _register ??= new RegisterView(),
                AppState.Starting => (_status ??= new StatusView()).Loading(),
                AppState.Offline when _service.Employee is null => (_status ??= new StatusView()).Offline(),
                _ => null
            };
        }

        Overlay.Content = blocking;
        Overlay.Visibility = blocking is null ? Visibility.Collapsed : Visibility.Visible;
        // Hidden rather than Collapsed keeps the page's layout while the overlay covers it.
        Page.Visibility = blocking is null ? Visibility.Visible : Visibility.Hidden;
    }

    // Connection indicator

    private void UpdateConnection()
    {
        // Every state not listed, including Offline, shows the warning colour and the offline
        // text.
        var (color, text) = _service.State switch
        {
            AppState.Ready => ("Brush.Success", _service.LastSync is { } sync ? $"Pripojené · {sync:H:mm}" : "Pripojené"),
            AppState.Starting => ("Brush.TextSubtle", "Pripája sa…"),
            AppState.NotRegistered => ("Brush.Warning", "Zariadenie nie je zaregistrované"),
            _ => ("Brush.Warning", "Bez spojenia so serverom"),
        };
        // A resource reference, not a direct brush, so the dot follows theme changes to these
        // keys.
        ConnectionDot.SetResourceReference(Shape.FillProperty, color);
        ConnectionText.Text = text;
    }

    private static string InitialsOf(string? name)
    {
        // Null, empty or whitespace names give no initials, so the badge stays empty.
        if (string.IsNullOrWhiteSpace(name)) return "";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "ján novák ml." gives "JN"; only the first two words count.
        return string.Concat(parts.Take(2).Select(p => char.ToUpper(p[0])));
    }

    /// <summary>The window hides to the tray rather than closing — the icon must stay reachable.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling the close keeps the process and tray icon alive; the window is only hidden.
        e.Cancel = true;
        SaveBounds();
        App.Current.HideMainWindow();
    }

    // Window bounds

    public void SaveBounds()
    {
        // Maximised or minimised bounds would restore as an oversized or off-screen normal window.
        if (WindowState != WindowState.Normal) return;
        var settings = AppSettings.Current;
        settings.WindowLeft = Left;
        settings.WindowTop = Top;
        settings.WindowWidth = Width;
        settings.WindowHeight = Height;
        settings.Save();
    }

    /// <summary>Reopens the window where it was left, if that still fits a monitor.</summary>
    /// <remarks>A monitor removed since the last run must not strand the window off screen.</remarks>
    private void RestoreWindowBounds()
    {
        var settings = AppSettings.Current;
        // All four values must be stored, otherwise the default centred placement is kept.
        if (settings.WindowWidth is not { } width || settings.WindowHeight is not { } height ||
            settings.WindowLeft is not { } left || settings.WindowTop is not { } top) return;

        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                              SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // A saved rectangle that no longer touches the virtual desktop falls back to centring.
        if (!screen.IntersectsWith(new Rect(left, top, width, height))) return;

        // Manual is needed, or CenterScreen would override the Left and Top set below.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        // Stored sizes below the minimum are raised, so 600×400 becomes 720×480.
        Width = Math.Max(width, MinWidth);
        Height = Math.Max(height, MinHeight);
    }
}
