/*
 * Renders the attendance home page from the shared AttendanceService: a greeting, the date,
 * check-in status, the day and workplace toggle buttons, today's time segments, the employer logo
 * and the active automatic rules. Any service property change rebuilds the whole page through
 * UpdateAll, with bursts of changes merged into one background dispatcher pass. A one-second timer
 * refreshes only the worked-time clock, and only while the control is visible. The rule list is
 * rebuilt from AppSettings whenever the tray icon or the settings page reports a change.
 */
using Teltalin.Core;
using Material.Icons;
using Material.Icons.WPF;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Teltalin.Views;

public partial class HomeView : UserControl, IPage
{
    private readonly AttendanceService _service = AttendanceService.Instance;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Path of the logo currently shown, so UpdateLogo reloads only when the path changes.
    /// </summary>
    private string? _logoPath;
    /// <summary>
    /// Set while an UpdateAll is queued, so several PropertyChanged events in a row cause a single
    /// rebuild.
    /// </summary>
    private bool _updateQueued;

    public HomeView()
    {
        InitializeComponent();
        DataContext = _service;
        ProjectCombo.ItemsSource = _service.Projects;
        _service.PropertyChanged += OnServiceChanged;
        TrayIcon.SettingsChanged += UpdateAutoRules;
        SettingsView.Changed += UpdateAutoRules;

        _tick.Tick += (_, _) => UpdateClock();
        // The clock ticks only while the page is visible and stops when it is hidden.
        IsVisibleChanged += (_, _) => { if (IsVisible) _tick.Start(); else _tick.Stop(); };

        UpdateAll();
    }

    public void OnShown()
    {
        UpdateAll();
        // The refresh is started without being awaited, and any changes it makes come back through
        // OnServiceChanged.
        _service.RefreshAsync();
    }

    private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to LastSync alone does not rebuild the page.
        if (e.PropertyName == nameof(AttendanceService.LastSync)) return;
        if (_updateQueued) return;
        _updateQueued = true;
        // The flag is cleared before UpdateAll runs, so a change raised during the rebuild queues
        // one more pass.
        Dispatcher.BeginInvoke(new Action(() => { _updateQueued = false; UpdateAll(); }), DispatcherPriority.Background);
    }

    private void UpdateAll()
    {
        var employee = _service.Employee;
        // Takes the first word of the full name, so "Jana Nová" greets "Jana". With no employee
        // the greeting has no name.
        var first = employee?.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var hour = DateTime.Now.Hour;
        // Before 10:00 it is morning, from 10:00 to 17:59 it is day, and from 18:00 on it is
        // evening. For example, 9:59 gives morning and 18:00 gives evening.
        var part = hour < 10 ? "Dobré ráno" : hour < 18 ? "Dobrý deň" : "Dobrý večer";
        Greeting.Text = first == null ? part : $"{part}, {first}";
        Today.Text = Formats.Capitalize(DateTime.Now.ToString("dddd d. MMMM yyyy", Formats.Sk));

        UpdateLogo();

        var inside = _service.IsCheckedIn;
        StatusText.Text = inside
            ? (_service.CheckedInSince is { } since ? $"V práci od {since:H:mm}" : "V práci")
            : "Mimo práce";
        // A resource reference keeps the dot's fill in step if the brush resource is replaced
        // later.
        StatusDot.SetResourceReference(Shape.FillProperty, inside ? "Brand.Green" : "Brand.Gray");
        ToggleButton.Content = inside ? "Odchod" : "Príchod";
        Ui.SetIcon(ToggleButton, inside ? MaterialIconKind.LogoutVariant : MaterialIconKind.LoginVariant);
        ToggleButton.SetResourceReference(BackgroundProperty, inside ? "Brand.Pink" : "Brand.Green");
        // The workplace button takes this same enabled state further down.
        ToggleButton.IsEnabled = !_service.IsBusy && _service.State == AppState.Ready;

        // The project picker needs three things: projects enabled for the employee, a current
        // check-in, and at least one project.
        ProjectPanel.Visibility = employee is { ProjectsEnabled: true } && inside && _service.Projects.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        var workplaceEnabled = employee is { WorkplacesEnabled: true };
        WorkplaceButton.Visibility = workplaceEnabled ? Visibility.Visible : Visibility.Collapsed;
        WorkplaceButton.Content = _service.IsCheckedInWorkplace ? "Odchod z pracoviska" : "Príchod na pracovisko";
        WorkplaceButton.IsEnabled = ToggleButton.IsEnabled;
        WorkplacePanel.Visibility = workplaceEnabled && _service.IsCheckedInWorkplace
            ? Visibility.Visible : Visibility.Collapsed;
        WorkplaceText.Text = "Ste prihlásený na pracovisku";

        // Segments of today.
        var rows = _service.TodaySegments.Where(s => s.From != null).Select(s =>
        {
            // Segments with no start are skipped, and the times are shown in local time.
            var from = s.From!.Value.ToLocalTime();
            var to = s.To?.ToLocalTime();
            // An open segment is measured up to now. For example, a start at 8:00 with no end,
            // seen at 10:30, shows "8:00 – teraz" and 2 h 30 min. A negative span is shown as
            // zero.
            var duration = (to ?? DateTime.Now) - from;
            return new SegmentRow(
                $"{from:H:mm} – {(to == null ? "teraz" : to.Value.ToString("H:mm"))}",
                $"{Formats.Hm(duration < TimeSpan.Zero ? TimeSpan.Zero : duration)} h",
                s.AutoCheckOut == true);
        }).ToList();

        // SegmentRow is a record, so rows compare by value and the list is only swapped when some
        // row differs.
        if (Segments.ItemsSource is not List<SegmentRow> old || !old.SequenceEqual(rows))
        {
            Segments.ItemsSource = rows;
        }
        NoSegments.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateClock();
        UpdateAutoRules();
    }

    private void UpdateClock()
    {
        WorkedClock.Text = Formats.Hms(_service.WorkedToday);
    }

    private void UpdateLogo()
    {
        var path = _service.Employer?.LogoPath;
        // An unchanged path, null included, keeps the current image.
        if (path == _logoPath) return;
        _logoPath = path;

        CompanyLogo.Source = null;
        // The old image is cleared first. Blank paths and SVG files show no logo, since
        // BitmapImage cannot decode SVG.
        if (string.IsNullOrWhiteSpace(path) || path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(_service.Api.LogoUrl(path));
            // OnLoad reads the whole image when it loads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // A failed download blanks the logo, but _logoPath keeps the path, so the same path is
            // not tried again.
            bitmap.DownloadFailed += (_, _) => CompanyLogo.Source = null;
            CompanyLogo.Source = bitmap;
        }
        catch
        {
            // A bad URI or a failed setup leaves the logo empty.
            CompanyLogo.Source = null;
        }
    }

    private void UpdateAutoRules()
    {
        var s = AppSettings.Current;
        AutoRules.Children.Clear();

        // Each rule is shown only if its setting is on. A lock grace of 5 gives "Odchod pri
        // zamknutí (po 5 min)".
        var rules = new List<(bool Active, string Text, MaterialIconKind Icon)>
        {
            (s.AutoCheckInOnLogon, "Príchod po prihlásení do Windows", MaterialIconKind.LoginVariant),
            (s.AutoCheckInOnResume, "Príchod po prebudení zo spánku", MaterialIconKind.WeatherSunset),
            (s.AutoCheckInOnUnlock, "Príchod po odomknutí PC", MaterialIconKind.LockOpenVariant),
            (s.AutoCheckOutOnSleep, "Odchod pri uspaní", MaterialIconKind.WeatherNight),
            (s.AutoCheckOutOnShutdown,"Odchod pri vypnutí / odhlásení", MaterialIconKind.PowerOff),
            (s.AutoCheckOutOnLock, s.LockGraceMinutes > 0 ? $"Odchod pri zamknutí (po {s.LockGraceMinutes} min)" : "Odchod pri zamknutí PC", MaterialIconKind.LockOutline),
        }.Where(r => r.Active).ToList();

        // With no active rules, one hint paragraph is shown instead.
        if (rules.Count == 0)
        {
            AutoRules.Children.Add(new TextBlock
            {
                Text = "Vypnutá. Teltalin vie zaznamenať príchod po zapnutí PC a odchod pri jeho uspaní či vypnutí.",
                Style = (Style)FindResource("HintText"),
                FontSize = 13
            });
            return;
        }

        foreach (var (_, text, icon) in rules)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            var symbol = new MaterialIcon { Kind = icon, Width = 16, Height = 16 };
            symbol.SetResourceReference(Control.ForegroundProperty, "Brush.Success");
            row.Children.Add(symbol);
            row.Children.Add(new TextBlock { Text = text, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            AutoRules.Children.Add(row);
        }

        // The workdays note appears only if at least one automatic check-in is on.
        if (s.AnyAutoCheckIn && s.AutoOnlyOnWorkdays)
        {
            AutoRules.Children.Add(new TextBlock
            {
                Text = "Automatický príchod len v pracovné dni.",
                Style = (Style)FindResource("HintText"),
                Margin = new Thickness(26, 4, 0, 0)
            });
        }
    }

    private async void OnToggle(object sender, RoutedEventArgs e)
    {
        await Toggle("day");
    }

    private async void OnToggleWorkplace(object sender, RoutedEventArgs e)
    {
        await Toggle("workplace");
    }

    private async Task Toggle(string type)
    {
        // The note text is sent with the toggle and cleared only on success. A failure with a null
        // error shows no dialog.
        var (ok, error) = await _service.ToggleAsync(type, Note.Text);
        if (ok)
        {
            Note.Clear();
        }
        else if (error != null)
        {
            Dialog.Show(Window.GetWindow(this), "Akcia sa nepodarila", error, NotifyKind.Error);
        }
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.NavigateToSettings();
    }

    /// <summary>
    /// Value equality of this record drives the row comparison in UpdateAll.
    /// </summary>
    private sealed record SegmentRow(string Range, string Duration, bool IsForgotten);
}
